/*
 * Binds parameters through the provider-specific value setter installed when the binder is
 * constructed.
 */
#nullable enable

using System.Data.Common;

internal class ParameterBinder2 : ParameterBinderBase
{
    public ParameterBinder2() => ValueSetter = ProviderParameterSetters.SetDevartMySqlType;
}
