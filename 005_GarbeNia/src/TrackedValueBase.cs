/*
 * Holds the state that tracked values share: a set flag, metadata, and creation and update
 * timestamps, each behind a get/set property with no checks.
 */
using System;

internal class TrackedValueBase
{
    internal DateTime createdAt;
    /// <summary>
    /// TrackedValue&lt;T&gt; raises this flag when CurrentValue is assigned; it is never cleared
    /// except through IsSet.
    /// </summary>
    internal bool isSet;
    internal DateTime updatedAt;
    internal TrackedValueMetadata metadata;

    public bool IsSet
    {
        get { return isSet; }
        set { isSet = value; }
    }

    public TrackedValueMetadata Metadata
    {
        get { return metadata; }
        set { metadata = value; }
    }

    public DateTime UpdatedAt
    {
        get { return updatedAt; }
        set { updatedAt = value; }
    }

    public DateTime CreatedAt
    {
        get { return createdAt; }
        set { createdAt = value; }
    }
}
