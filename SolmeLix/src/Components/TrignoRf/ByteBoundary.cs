namespace SolmeLix.Components.TrignoRf
{
    /// <summary>
    /// Where one sample lies in a frame: its first and last byte, the bit offsets in them (bit 0
    /// is the most significant bit), its width, the width it is scaled to and the channel it
    /// belongs to.
    /// </summary>
    internal class ByteBoundary
    {
        internal int BeginIndex;
        internal int BeginOffset;
        internal int EndIndex;
        internal int EndOffset;
        internal int SampleSize;
        internal int NativeSize;
        internal int SignMask;
        internal int ChannelIndex;

        internal ByteBoundary(int beginIndex, int beginOffset, int endIndex, int endOffset, int sampleSize, int nativeSize, int signMask, int channelIndex)
        {
            BeginIndex = beginIndex;
            BeginOffset = beginOffset;
            EndIndex = endIndex;
            EndOffset = endOffset;
            SampleSize = sampleSize;
            NativeSize = nativeSize;
            SignMask = signMask;
            ChannelIndex = channelIndex;
        }
    }
}
