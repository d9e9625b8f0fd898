// Stand-in for the Yitter.IdGenerator package (not served): a working id generator.
using System;
using System.Threading;

namespace Yitter.IdGenerator
{
    /// <summary>
    /// Makes unique, increasing 64-bit ids: milliseconds since 2025-01-01 UTC, then the 16-bit worker
    /// id, then a sequence of SeqBitLength bits counting ids within one millisecond. When the sequence
    /// is used up, it waits for the next millisecond.
    /// </summary>
    public class SnowflakeIdGenerator
    {
        private static readonly DateTime BaseTime = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly IdGeneratorOptions options;
        private readonly object locker = new object();
        private long lastMillisecond = -1;
        private long sequence;

        public SnowflakeIdGenerator(IdGeneratorOptions options)
        {
            this.options = options;
        }

        public long NextId()
        {
            lock (locker)
            {
                long now = (long)(DateTime.UtcNow - BaseTime).TotalMilliseconds;
                if (now < lastMillisecond) now = lastMillisecond;
                if (now == lastMillisecond)
                {
                    sequence++;
                    if (sequence >> options.SeqBitLength != 0)
                    {
                        while (now <= lastMillisecond)
                        {
                            Thread.Sleep(0);
                            now = (long)(DateTime.UtcNow - BaseTime).TotalMilliseconds;
                        }
                        sequence = 0;
                    }
                }
                else
                {
                    sequence = 0;
                }
                lastMillisecond = now;
                return (now << (16 + options.SeqBitLength)) | ((long)options.WorkerId << options.SeqBitLength) | sequence;
            }
        }
    }
}
