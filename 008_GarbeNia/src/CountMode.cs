using GarbeNia;

#if !MINI
using System.Diagnostics.CodeAnalysis;
#endif

internal enum CountMode {
    Default,
}
