/// <summary>
/// Holds an original and a current value of T; assigning CurrentValue also marks the value as set,
/// while assigning OriginalValue does not.
/// </summary>
internal class TrackedValue<T> : TrackedValueBase
{
    internal T originalValue;
    internal T currentValue;

    public T CurrentValue
    {
        get { return currentValue; }
        set
        {
            isSet = true;
            currentValue = value;
        }
    }

    public T OriginalValue
    {
        get { return originalValue; }
        set { originalValue = value; }
    }
}
