// Stand-in for the Yitter.IdGenerator package (not served): the generator's settings.
namespace Yitter.IdGenerator
{
    /// <summary>
    /// Settings of one id generator: its worker id and how many low bits count ids within one
    /// millisecond.
    /// </summary>
    public class IdGeneratorOptions
    {
        public IdGeneratorOptions(ushort workerId)
        {
            WorkerId = workerId;
        }

        public ushort WorkerId { get; set; }

        public byte SeqBitLength { get; set; } = 6;
    }
}
