using System.Collections.Generic;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;

namespace SolmeLix.Configurations.Component
{
    /// <summary>
    /// What one simulated channel is built from. The defaults give a 10 Hz sine at the Trigno EMG
    /// rate (26 samples per 13.5 ms frame). An SHPF channel takes its samples, frame width, unit
    /// and name from channel ShpfChannel of the file at ShpfPath.
    /// </summary>
    public class SimChanConfig
    {
        public string Name;
        public SignalType SignalType = SignalType.Sine;
        public int SamplesPerFrame = 26;
        public Units Unit = Units.VOLTS;
        public ChannelTiming ChannelTiming = ChannelTiming.Fixed;
        public float Frequency = 10;
        public float Offset;
        public float Phase;
        public float Amplitude = 1;
        public bool Invert;
        public List<object> ConstantValue;
        public string ShpfPath;
        public int ShpfChannel;
    }
}
