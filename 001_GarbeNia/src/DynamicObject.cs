using System;

#if EFCORE
internal class EntryMetadata
{
    internal DateTime updatedAt;
    internal bool isChanged;
    internal DateTime createdAt;
    internal DynamicObject policy;
    public bool IsChanged { get { return isChanged; } set { isChanged = value; } }
    public DynamicObject Policy { get { return policy; } set { policy = value; } }
    public DateTime CreatedAt { get { return createdAt; } set { createdAt = value; } }
    public DateTime UpdatedAt { get { return updatedAt; } set { updatedAt = value; } }
}

// <summary>
// Cache Item.
// </summary>
internal class ValueEntry<T> : EntryMetadata
{
    internal T currentValue;
    internal T originalValue;
    public T CurrentValue { get { return currentValue; } set { isChanged = true; currentValue = value; } }
    public T OriginalValue { get { return originalValue; } set { originalValue = value; } }
}
#endif
