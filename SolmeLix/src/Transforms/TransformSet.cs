/*
 * Pairs a starting channel group with an ordered chain of transforms for TransformConnector to
 * wire together; the single-item constructors wrap their argument in a one-element list.
 */
using SolmeLix.Channels;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Transforms
{
    /// <summary>
    /// Encapsulate set of Transforms to build a single transform chain.
    /// </summary>
    public class TransformSet
    {
        /// <summary>
        /// Inputs to the first transform in the path.
        /// </summary>
        public List<Channel> mChannelGroup;
        public List<Transform> mTransformPath;

        public TransformSet(List<Channel> c, List<Transform> t)
        {
            mChannelGroup = c;
            mTransformPath = t;
        }

        public TransformSet(List<Channel> c, Transform t)
        {
            mChannelGroup = c;
            mTransformPath = new List<Transform> { t };
        }

        public TransformSet(Channel c, List<Transform> t)
        {
            mChannelGroup = new List<Channel> { c };
            mTransformPath = t;
        }

        public TransformSet(Channel c, Transform t)
        {
            mChannelGroup = new List<Channel> { c };
            mTransformPath = new List<Transform> { t };
        }

        public List<Channel> GetFinalOutputChannels()
        {
            // Last throws on an empty path; otherwise it returns a new list of the final
            // transform's outputs.
            return mTransformPath.Last().OutputChannels;
        }
    }
}
