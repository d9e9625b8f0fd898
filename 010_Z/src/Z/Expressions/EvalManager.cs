using Microsoft.Extensions.Caching.Memory;

namespace Z.Expressions
{
    /// <summary>
    /// The default context and the cache of compiled delegates shared by every context that does
    /// not use its own local cache.
    /// </summary>
    public static class EvalManager
    {
        /// <summary>The context Eval and EvalLinq use, and that every new EvalContext copies.</summary>
        public static EvalContext DefaultContext => EvalContext.DefaultContext;

        public static MemoryCache Cache { get; } = new MemoryCache(new MemoryCacheOptions());
    }
}
