namespace SelnoRen.Plus;

/// <summary>
/// An enum representing the kind of destination use
/// for a bulk operation.
/// </summary>
public enum DestinationType
{
    /// <summary>
    /// An invalid destination name has been used for this bulk operation.	
    /// </summary>
    None = 0,

    /// <summary>
    /// The specified destination name will be use for this bulk operation.
    /// </summary>
    DestinationName = 1,

    /// <summary>
    /// The the specified destination value selector will be use to get the
    /// destination name used for this bulk operation.
    /// </summary>
    Selector = 2,

    /// <summary>
    /// The destination name based on the source destination name (source type) will be use for this
    /// bulk operation.
    /// </summary>
    SourceName = 3,
}
