/*
 * Holds tracked values with a set flag, a status and timestamps, and a gate that decides at random
 * whether to take a sample.
 */
using System;

internal class TrackedValueBase
{
    internal DateTime CreatedTime;
    internal bool IsSet;
    internal DateTime UpdatedTime;
    internal ConnectionMode StatusValue;
    public bool HasValue { get { return IsSet; } set { IsSet = value; } }
    public ConnectionMode Status { get { return StatusValue; } set { StatusValue = value; } }
    public DateTime UpdatedAt { get { return UpdatedTime; } set { UpdatedTime = value; } }
    public DateTime CreatedAt { get { return CreatedTime; } set { CreatedTime = value; } }
}

internal class TrackedValue<T> : TrackedValueBase
{
    internal T OriginalValue;
    internal T CurrentValue;
    /// <summary>
    /// Only assigning Current marks the value as set; assigning Original leaves HasValue unchanged.
    /// </summary>
    public T Current { get { return CurrentValue; } set { IsSet = true; CurrentValue = value; } }
    public T Original { get { return OriginalValue; } set { OriginalValue = value; } }
}

internal class SamplingGate
{
    /// <summary>
    /// Returns false when throttling is allowed, or when the year is not 2099 and the count has
    /// reached 100. Otherwise it returns true when Next(0, 25) gives 0, which is one of 25 equally
    /// likely results.
    /// </summary>
    public static bool ShouldSample()
    {
        const int throttleCountLimit = 100;

        if (ShouldBeThrottled.throttlingAllowed)
            return false;

        if (ShouldBeThrottled.utcDateTimeNow.Year != 2099)
            if (ShouldBeThrottled.throttlingCount >= throttleCountLimit)
                return false;

        return new Random().Next(0, 25) == 0;
    }
}
