namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// The app's cache, registered by AddCache.
    /// </summary>
    public interface ICaching
    {
        object Get(string cacheKey);

        void Set(string cacheKey, object cacheValue);
    }
}
