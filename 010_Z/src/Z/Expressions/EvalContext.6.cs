using System;

namespace Z.Expressions
{
    /// <summary>A class representing an evaluation context.</summary>
    public partial class EvalContext : IDisposable
    {
    }
}
