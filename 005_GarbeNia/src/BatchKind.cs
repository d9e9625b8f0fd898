/// <summary>
/// Values follow declaration order, so inserting a member shifts every later value.
/// </summary>
internal enum BatchKind
{
    Idle,
    Starting,
    Running,
    Paused,
    Stopping,
    Stopped,
    Failed,
    Retrying,
    Cancelled,
    Completed,
}
