/// <summary>
/// Shared is zero, so default(ValueCategory) and uninitialised fields mean Shared.
/// </summary>
internal enum ValueCategory
{
    Shared = 0,
    Exclusive = 1
}

namespace GarbeNia
{

         public enum AuditModeType
        {
            /// <summary>
            /// The inclue all mode will audit every actions for all fields.
            /// </summary>
            IncludeAll = 0,
            /// <summary>
            /// The exclude all mode will not audit any actions for all fields.
            /// </summary>
            ExcludeAll = 1
        }
}
