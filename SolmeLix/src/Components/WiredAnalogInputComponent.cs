using System;
using System.Collections.Generic;
using SolmeLix.Channels;
using SolmeLix.Channels.Trigno;
using SolmeLix.Components.TrignoRf;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
using SolmeLix.Utils.TrignoCentro;

namespace SolmeLix.Components
{
    /// <summary>
    /// The wired analog inputs of a Centro as one component among its RF sensors, with one
    /// ChannelWiredAnalog per active input. It has no radio slots (type AIM). A frame holds each
    /// channel's samples in turn, 16 bits each, most significant byte first.
    /// </summary>
    public class WiredAnalogInputComponent : SensorTrignoRf
    {
        private const int SampleBits = 16;

        internal WiredAnalogInputSettings Settings;

        internal WiredAnalogInputComponent(Guid id, WiredAnalogInputSettings settings) : base(id, "Wired Analog Inputs", TrignoSensorType.AIM)
        {
            State = SelectionState.Available;
            Settings = settings;
            LoadConfiguration();
        }

        internal override void LoadConfiguration()
        {
            Chans = new List<Channel>();
            mBoundary = new List<ByteBoundary>();

            // The settings' byte value is the channel count; the channels share 48 kHz.
            var channelCount = (byte)Settings.mChannelSettings;
            var samplesPerFrame = channelCount == 0 ? 0 : (int)Math.Round(48000.0 / channelCount * 0.0135);
            var currbit = 0;
            for (var i = 0; i < channelCount; i++)
            {
                Chans.Add(new ChannelWiredAnalog(new Channel.ChannelMetaData(Id, 0, false, false, false), samplesPerFrame, SampleBits - 1, Settings.mInputGain[i], Settings.mOutputGain[i])
                {
                    Name = $"Analog {i + 1}",
                    InternalName = $"Analog {i + 1}",
                    Type = ChannelTypes.ANALOG
                });

                for (var s = 0; s < samplesPerFrame; s++, currbit += SampleBits)
                    mBoundary.Add(new ByteBoundary(currbit / 8, 0, (currbit + SampleBits - 1) / 8, 7, SampleBits, SampleBits, 0, i));
            }
        }
    }
}
