/*
 * Per-entry bookkeeping: creation time, last access time, an owner reference and a dirty flag,
 * each exposed through a property over an internal field, plus a generic subclass holding an
 * original and a current value.
 */
using System;

internal class EntryMetadata
{
    internal DateTime CreatedAt;
    internal bool DirtyFlag;
    internal DateTime AccessedAt;
    internal EntryOwner OwnerRef;

    public bool IsDirty
    {
        get => this.DirtyFlag;
        set => this.DirtyFlag = value;
    }

    public EntryOwner Owner
    {
        get => this.OwnerRef;
        set => this.OwnerRef = value;
    }

    public DateTime LastAccessed
    {
        get => this.AccessedAt;
        set => this.AccessedAt = value;
    }

    public DateTime Created
    {
        get => this.CreatedAt;
        set => this.CreatedAt = value;
    }
}

internal class ValueEntry<T> : EntryMetadata
{
    internal T OriginalStore;
    internal T CurrentStore;

    public T CurrentValue
    {
        get => this.CurrentStore;
        set
        {
            // Any assignment marks the entry dirty, even one that stores an equal value; setting
            // OriginalValue leaves the flag as it is.
            this.DirtyFlag = true;
            this.CurrentStore = value;
        }
    }

    public T OriginalValue
    {
        get => this.OriginalStore;
        set => this.OriginalStore = value;
    }
}
