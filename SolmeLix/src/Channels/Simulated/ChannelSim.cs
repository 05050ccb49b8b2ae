/*
 * Simulated channels whose samples come from a SignalGenerator owned by each channel. Each
 * waveform property stores its value locally and writes it through to that generator, so the
 * generator must exist before any property is set. Frame interval comes from the simulated data
 * source, and samples pass through GetScaledSample unchanged.
 */
using System.Collections.Generic;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;

namespace SolmeLix.Channels.Simulated
{
    class NamespaceDoc
    {
    }

    /// <summary>
    /// Built on the ChannelTransform constructor that takes metadata, unit and timing, so none of
    /// the copy-from-channel logic runs.
    /// </summary>
    public class ChannelSim : Transform.ChannelTransform
    {
        internal SignalGenerator SignalGenerator;
        private SignalType pSignalType;
        private float pFrequency;
        private float pPhase;
        private float pAmplitude;
        private float pOffset;
        private bool pInvert;
        private List<object> pConstantValue;
        /// <summary>
        /// Per-frame data as an index plus a list of values; stored here only and not passed to the
        /// generator.
        /// </summary>
        private (ushort index, List<double> doubles)[] pData;
        public double InternalGain = 0;
        public double InternalOffset = 0;
        public double ExternalOffset = 0;
        public SignalType SignalType
        {
            get { return pSignalType; }
            // Every setter below keeps the local field and the generator in step, so reading a
            // property reports what the generator uses.
            set { pSignalType = value; SignalGenerator.SignalType = pSignalType; }
        }

        public float Frequency
        {
            get { return pFrequency; }
            set { pFrequency = value; SignalGenerator.Frequency = Frequency; }
        }

        public float Phase
        {
            get { return pPhase; }
            set { pPhase = value; SignalGenerator.Phase = pPhase; }
        }
        public float Amplitude
        {
            get { return pAmplitude; }
            // Zero is ignored: the previous amplitude stays and the generator is not updated.
            set { if (value != 0) { pAmplitude = value; SignalGenerator.Amplitude = pAmplitude; } }
        }
        public float Offset
        {
            get { return pOffset; }
            set { pOffset = value; SignalGenerator.Offset = pOffset; }
        }
        public bool Invert
        {
            get { return pInvert; }
            set { pInvert = value; SignalGenerator.Invert = Invert; }
        }

        public List<object> ConstantValue
        {
            get { return pConstantValue; }
            set { pConstantValue = value; SignalGenerator.Constants = pConstantValue; }
        }
        public (ushort index, List<double> doubles)[] DataFrames
        {
            get { return pData; }
            set { pData = value; }
        }
        public override double SampleRate { get; }
        public int SensorId { get; }

        public ChannelSim(int sensorId, int SamplesPerFrame, Units Unit,
            ChannelTiming channelTiming,
            SignalType SignalType, float Frequency = 0, float Offset = 0,
            float Phase = 0, float Amplitude = 0,
            bool Invert = false, List<object> ConstantValue = null) : base(new ChannelMetaData() { }, Unit, channelTiming)

        {
            SensorId = sensorId;
            this.SamplesPerFrame = SamplesPerFrame;
            // Every simulated channel takes its frame interval from the shared
            // SimulatedDataSource.mInterval scaled by 1/1000.
            this.FrameInterval = (DataSources.SimulatedDataSource.mInterval / 1000.0);
            // Example: 100 samples per frame with a frame interval of 0.05 give 2000.
            SampleRate = SamplesPerFrame / FrameInterval;

            this.Unit = Unit;

            // The generator is created before the property assignments because each setter writes
            // to it.
            SignalGenerator = new SignalGenerator();
            this.SignalType = SignalType;
            this.Frequency = Frequency;
            this.Offset = Offset;
            this.Phase = Phase;
            // With the default Amplitude of 0 this assignment is skipped by the setter, leaving
            // the amplitude at 0 locally and unset on the generator.
            this.Amplitude = Amplitude;
            this.Invert = Invert;
            this.ConstantValue = ConstantValue;
        }

        /// <summary>
        /// Only the signal type is pushed to the generator here; the sample rate is taken as given
        /// instead of being derived from the frame layout.
        /// </summary>
        public ChannelSim(int sensorId, int SamplesPerFrame, Units Unit, ChannelTiming channelTiming,
            SignalType SignalType, double ChannelSampleRate) :
            base(new ChannelMetaData() { }, Unit, channelTiming)
        {
            SensorId = sensorId;
            this.SamplesPerFrame = SamplesPerFrame;
            this.FrameInterval = (DataSources.SimulatedDataSource.mInterval / 1000.0);

            SignalGenerator = new SignalGenerator();
            this.Unit = Unit;
            this.SignalType = SignalType;
            SampleRate = ChannelSampleRate;
        }

        public override double GetScaledSample(double sample)
        {
            return sample;
        }

        public List<object> GetConstants()
        {
            // Reads the constants back from the generator rather than the local field.
            return SignalGenerator.Constants;
        }
    }


}
