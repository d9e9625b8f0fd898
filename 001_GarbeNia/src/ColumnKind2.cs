/// <summary>
/// Where the value of one column is read from for the current entity (see
/// BulkPropertyResolver.ResolvePropertyState, which picks it, and ReadPropertyValue, which reads it).
/// </summary>
internal enum ColumnKind2
{
    /// <summary>Leaves the value null.</summary>
    None,
    /// <summary>The property's CLR value on the entity.</summary>
    ClrValue,
    /// <summary>The value the change tracker's entry holds once set to Added.</summary>
    EntryValue,
    OwnedEntryValue,
    /// <summary>The principal's key, through the navigation.</summary>
    KeyValue,
    /// <summary>The entity's own value, else the principal's key.</summary>
    NavigationValue,
    IfHeaderInsert,
    Shadow,
    ShadowValue,
    SelectedValue,
    SelectedValueOrClr,
    /// <summary>The entity's value, else the value generator's next value.</summary>
    UpdateValues,
    /// <summary>A default that is never null.</summary>
    ShadowDate,
    AppliedClrValue,
    IsNull,
    /// <summary>Read through a named accessor (a member not on this entity type).</summary>
    PropertyValue,
    CustomValue,
    PathValueIfKey,
    PathValueOrClr,
    TrackedValueIfKey,
    TrackedValueOrClr,
    /// <summary>The value the tracked entry holds for a shadow property.</summary>
    ShadowResolved,
    OwnedFullProperty,
}
