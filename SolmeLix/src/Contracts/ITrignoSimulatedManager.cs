using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Configurations.Component;
using SolmeLix.Transforms;

namespace SolmeLix.Contracts
{
    /// <summary>
    /// Simulated base station. Events are stored by frame number, and frames can be concatenated.
    /// </summary>
    public interface ITrignoSimulatedManager : IManager
    {
        List<SensorSim> Components { get; }

        /// <summary>
        /// There are two AddComponent overloads. A variable typed as SensorSim binds to this one; a
        /// variable typed as Component binds to the overload below.
        /// </summary>
        void AddComponent(SensorSim sensor);

        /// <summary>
        /// Adds components that implement ITrignoSimulated to a 'simulated' base station independent of the hardware virtual addressing scheme found in systems such as Trigno RF, Trigno LINKwhere 
        /// sensors are mounted onto dongles connected to an existing hardware system.
        /// Simulated sensors do not cannot implement ongoing communication to such a hardware system and must simulate sensor to dongle communcation.
        ///
        /// NOTE: This is not equivalent to the concept of a channel in the virtual addressing scheme whereby a physcial sensor maintains communication 
        /// an additional sensor which maps to a pairing in the underlined virtual addressing scheme.
        ///
        /// CAVEAT: Attempting to use this call with a component which is implemented via ITrignoRfComponent will result in an InvalidOperationCall exception *
        /// be thrown due to the presumption these would be added to a Trigno RF system which has both a hardware and virtual addressing scheme.
        /// </summary>
        /// <param name="sensor">The sensor to add.</param>
        void AddComponent(Components.Component sensor);

        void RemoveComponent(SensorSim sensor);

        /// <summary>
        /// The frame number is a uint, so a negative frame cannot be passed. Removal takes the same
        /// frame and event pair.
        /// </summary>
        void AddStaticEvent(uint frameNumber, EventData eventData);

        void RemoveStaticEvent(uint frameNumber, EventData eventData);

        /// <summary>
        /// The sensor is optional; null is passed when no component is given.
        /// </summary>
        bool AddSimulatedChannel(SimChanConfig config, SensorSim comp = null);

        void SetFrameConcatenation(int frames);
    }
}
