using SolmeLix.Channels;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Input and output channels are lists, so a transform can have many of each. The summaries
    /// explain how the first constructed channel is reused when the transform is not rebuilt on
    /// reconnect.
    /// </summary>
    public interface ITransform
    {
        /// <summary>
        /// Any of the Channels which this transform uses as input are considered backing fields.
        /// If the Transform is not rebuilt every time the device is connected(to account for a change in number of Channels reported by the DataSource), 
        /// then the first Channel this Transform object was constructed with is simply continued to be used as the input/backing field Channel, and will 
        /// always will remain a substitution for any dynamicly allocated Channel(i.e. a Channel which didn't exist in the version of the DataSource this Transform object
        /// was constructed with).
        /// </summary>
        List<SolmeLix.Channels.Channel> InputChannels { get; }

        /// <summary>
        /// Any Channels which this transform uses as an output are considered backing fields.
        /// If the Transform is not rebuilt every time the device is connected(to account for a change in number of Channels reported by the DataSource), 
        /// then the fist Channel this Transform  object was constructed with is simply continued to be used as the input/backing field Channel, and will 
        /// always will remain a substitution for any dynamicly allocated Channel(i.e. a Channel which didn't exist in the version of the DataSource this Transform object
        /// was constructed with).
        /// </summary>
        List<SolmeLix.Channels.Channel> OutputChannels { get; }
    }
}
