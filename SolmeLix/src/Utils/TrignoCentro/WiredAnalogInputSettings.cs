/*
 * Holds the wired analog input configuration, a channel count with its sample rate plus
 * per-channel input mux, input gain and output gain, and sends it to or reads it from the Centro.
 * Both directions share one payload. Byte 0 is the channel setting, whose numeric value equals the
 * number of active channels. It is followed by one mux, input gain and output gain triple per
 * channel at bytes 3*i+1 to 3*i+3. GetWiredAnalogChannelConfiguration writes into the arrays of
 * the object passed in.
 */
using SolmeLix.Utils.Trigno;


namespace SolmeLix.Utils.TrignoCentro
{
    public class WiredAnalogInputSettings
    {
        /// <summary>
        /// The value doubles as the channel count, and both loops use it to decide how many triples
        /// to handle; DISABLED (0) handles none.
        /// </summary>
        public enum NumberOfChannelsAndSampleRate : byte
        {
            // table indicates: channel count, sample rate, total sample rate [rate * count ]
            DISABLED = 0,               	    
            FIRST_CHANNEL_48kHz  = 1,   // 1,    48kHz,   48kHz
            FIRST_TWO_CHANNELS_24kHz = 2,    //  2,    24kHz,   48kHz
            FIRST_FOUR_CHANNELS_12kHz = 4,   //  4,    12kHz,   48kHz
            ALL_SIX_CHANNELS_6kHz = 6,		    //  6,     6KHz,   36kHz
        }

        public enum InputMux : byte
        {
            CHANNEL_1 = 0,
            CHANNEL_2,
            SHORT_NONINVERTING_AND_INVERTING_INPUTS_TOGETHER_ON_FEM,
            FEMs_INTERNAL_TEST_MULTIPLIER_AVss_BY_DEFAULT,
            SHORT_ADC_INPUTS_INTERNALLY,
            SHORT_ADC_INPUTS_INTERNALLY_AND_CONNECT_TO_ANIP
        }

        /// <summary>
        /// Codes run from V1_16 = 0 to V128 = 11 in declaration order, so V1 is code 4.
        /// </summary>
        public enum InputGain : byte
        {
            V1_16,
            V1_8,
            V1_4,
            V1_2,
            V1,
            V2,
            V4,
            V8,
            V16,
            V32,
            V64,
            V128
            
        }

        /// <summary>
        /// Zero and V2 are the names AeroBase gives to codes 0 (V1) and 2 (V1_25).
        /// </summary>
        public enum OutputGain : byte
        {
            V1 = 0,
            V1_375,
            V1_25,
            Zero = V1,
            V2 = V1_25
        }

        /// <summary>
        /// The three arrays are indexed by channel and need at least as many entries as the channel
        /// setting's value; six covers every setting.
        /// </summary>
        internal NumberOfChannelsAndSampleRate mChannelSettings;
        internal InputMux[] mInputMux;
        internal InputGain[] mInputGain;
        internal OutputGain[] mOutputGain;

        internal bool Enabled { get { return mChannelSettings != NumberOfChannelsAndSampleRate.DISABLED; } }

        /// <summary>
        /// Defaults: disabled, every mux CHANNEL_1, every input gain V1 and every output gain code
        /// 0.
        /// </summary>
        public WiredAnalogInputSettings()
        {
            mChannelSettings = NumberOfChannelsAndSampleRate.DISABLED;
            mInputMux = new InputMux[6];
            mInputGain = new InputGain[6] { InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1, InputGain.V1 };
            mOutputGain = new OutputGain[6];
        }
        /// <summary>
        /// Keeps the caller's arrays by reference, without copying them or checking their lengths.
        /// </summary>
        public WiredAnalogInputSettings(NumberOfChannelsAndSampleRate channelSettings, InputMux[] inputMux, InputGain[] inputGain, OutputGain[] outputGain)
        {
            mChannelSettings = channelSettings;
            mInputMux = inputMux;
            mInputGain = inputGain;
            mOutputGain = outputGain;
        }

        /// <summary>
        /// Builds a payload of the length TrignoTypes reports for this packet. With
        /// FIRST_FOUR_CHANNELS_12kHz (4) it fills bytes 1-12 and leaves the rest zero. Returns true
        /// only when the one-byte reply is SUCCESS.
        /// </summary>
        internal static bool SetWiredAnalogChannelConfiguration(ref BaseComms comm, WiredAnalogInputSettings wiredAnalogInputs)
        {
            PACKET_TYPE pktID = PACKET_TYPE.SET_WIRED_ANALOG_CHANNEL_CONFIGURATION;
            int receiveLength;
            int dataLength = TrignoTypes.GetLengthOfType(TRIGNO_TYPE.CENTRO, pktID);
            byte[] data = new byte[dataLength];
            data[0] = (byte)wiredAnalogInputs.mChannelSettings;
            for (int i = 0; i < data[0]; i++)
            {
                data[3 * i + 1] = (byte)wiredAnalogInputs.mInputMux[i];
                data[3 * i + 2] = (byte)wiredAnalogInputs.mInputGain[i];
                data[3 * i + 3] = (byte)wiredAnalogInputs.mOutputGain[i];
            }
            switch (comm.SendCommandWithReplyCentro(pktID, ref data, 1, out receiveLength, false))
            {
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    // Example response: { ACKNOWLEDGMENT_CODE.SUCCESS }
                    if (data[0] == (byte)ACKNOWLEDGMENT_CODE.SUCCESS)
                    {
                        return true;
                    }
                    else
                    {
                        ApiTrace.Message("Response Error: {0} | Source: {1}", (ACKNOWLEDGMENT_CODE)data[0], pktID.ToString());
                        return false;
                    }
                default:
                    ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], pktID.ToString());
                    return false;
            }
        }
        /// <summary>
        /// Sends an empty request allowing 19 reply bytes, enough for the count byte plus six
        /// triples (1 + 6*3). On success it overwrites the object's channel setting and the first
        /// count entries of its existing arrays, which must already be long enough. The reply is
        /// not checked for an acknowledgment code.
        /// </summary>
        internal static bool GetWiredAnalogChannelConfiguration(ref BaseComms comm, ref WiredAnalogInputSettings wiredAnalogInputs)
        {
            PACKET_TYPE pktID = PACKET_TYPE.GET_WIRED_ANALOG_CHANNEL_CONFIGURATION;
            int dataLength = 0;
            int receiveLength;
            byte[] data = new byte[dataLength];
            switch (comm.SendCommandWithReplyCentro(pktID, ref data, 19, out receiveLength, false))
            {                
                case BaseComms.SEND_COMMAND_RESULT.SUCCESS:
                    wiredAnalogInputs.mChannelSettings = (NumberOfChannelsAndSampleRate)data[0];
                    for (int i = 0; i < data[0];i++)
                    {
                        wiredAnalogInputs.mInputMux[i] = (InputMux)data[3 * i + 1];
                        wiredAnalogInputs.mInputGain[i] = (InputGain)data[3 * i + 2];
                        wiredAnalogInputs.mOutputGain[i] = (OutputGain)data[3 * i + 3];
                    }
                    return true;
                default:
                    ApiTrace.Message("{0} | Source: {1}", TrignoUtils.ErrorMessage[(int)TrignoUtils.ErrorCode.UnableToSendCommand], pktID.ToString());
                    return false;
            }
        }

    }
}
