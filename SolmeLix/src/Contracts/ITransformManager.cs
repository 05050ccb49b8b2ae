using SolmeLix.Channels;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using System.Collections.Generic;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Owns the transform graph. Removal cascades downward only, so an upper transform can remain
    /// attached to one that was removed.
    /// </summary>
    public interface ITransformManager
    {
        /// <summary>
        /// Add a transform to this collection. The transform and all entities
        /// are checked against those already in the collection to ensure that
        /// the same object is not added twice. Channels and Sensors are not
        /// added but are connected to the transform.
        /// </summary>
        /// <param name="transform">The transform to be added</param>
        void AddTransform(Transform transform);

        /// <summary>
        /// Remove the given transform and all lower transforms from
        /// this collection. Note this will not remove upper transforms
        /// that are connected to these transforms.
        /// </summary>
        /// <param name="transform">The transform to be removed</param>
        void RemoveTransform(Transform transform);

        /// <summary>
        /// The transform is passed in explicitly, so the channel is wired to that exact object
        /// rather than one looked up by identity.
        /// </summary>
        void AddInputChannel(Transform t, Channel channel);

        void AddOutputChannel(Transform t, Channel channel);

        /// <summary>
        /// Exposed as a mutable List, so edits made through it bypass the duplicate checks in
        /// AddTransform.
        /// </summary>
        List<Transform> TransformList { get; }

        /// <summary>
        /// The result is read-only, and one channel may trace back to several sensor Guids.
        /// </summary>
        IReadOnlyList<Guid> GetParentSensorGuids(Guid channelGuid);
    }
}
