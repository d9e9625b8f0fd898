namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// The Redis helper that AddCache registers; nothing in this code base calls a member of it.
    /// </summary>
    public interface IRedisHelper
    {
    }
}
