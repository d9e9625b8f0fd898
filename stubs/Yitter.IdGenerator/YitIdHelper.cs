// Stand-in for the Yitter.IdGenerator package (not served): the process-wide generator.
namespace Yitter.IdGenerator
{
    /// <summary>
    /// Holds the process's id generator; SetIdGenerator sets it, NextId takes an id from it.
    /// </summary>
    public static class YitIdHelper
    {
        public static SnowflakeIdGenerator IdGenInstance { get; private set; }

        public static void SetIdGenerator(IdGeneratorOptions options)
        {
            IdGenInstance = new SnowflakeIdGenerator(options);
        }

        public static long NextId()
        {
            return IdGenInstance.NextId();
        }
    }
}
