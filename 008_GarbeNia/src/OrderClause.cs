/// <summary>
/// Pairs an OrderTarget with a descending flag; the Descending and Target properties only read and
/// write the two internal backing fields, adding no checks.
/// </summary>
internal class OrderClause
{
    internal bool DescendingFlag;
    
    internal OrderTarget TargetValue;
    
    public bool Descending
    {
        get
        {
            return DescendingFlag;
        }
        set
        {
            DescendingFlag = value;
        }
    }
    
    public OrderTarget Target
    {
        get
        {
            return TargetValue;
        }
        set
        {
            TargetValue = value;
        }
    }
}
