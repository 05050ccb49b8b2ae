using System;
using System.Collections.Generic;

using SolmeLix.Channels;
using SolmeLix.Channels.Link;
using SolmeLix.Frames;
using SolmeLix.Utils;

namespace SolmeLix.Components.TrignoLink
{
	/// <summary>
	/// Driver for the mask-mounted VO2 sensor. Decodes frames by type word and payload length into
	/// calibration, breath marker, held ventilation/gas and ambient channels.
	/// </summary>
	public class SensorTrignoLinkVO2 : SensorTrignoLinkBT
	{
		#region State

		private uint InhaleFrameNumber;
		private int InhaleFrameOffset;
		private bool CalibrationComplete;

        #endregion

        #region User Settings

        public float Weight
        {
            get { return (float)UserDefinedFields["Weight"]; }
            set { UserDefinedFields["Weight"] = value; }
        }

        public CALIBRATION_VOLUME CalibrationVolume
        {
            get { return (CALIBRATION_VOLUME)UserDefinedFields["Calibration Volume"]; }
            set { UserDefinedFields["Calibration Volume"] = value; }
        }

        public MASK_SIZE MaskSize
        {
            get { return (MASK_SIZE)UserDefinedFields["Mask Size"]; }
            set { UserDefinedFields["Mask Size"] = value; }
        }

        public VENT_SIZE VentSize
        {
            get { return (VENT_SIZE)UserDefinedFields["Vent Size"]; }
            set { UserDefinedFields["Vent Size"] = value; }
        }

    public enum CALIBRATION_VOLUME : byte
    {
        _1_LITER,
        _2_LITER,
        _3_LITER,
        _4_LITER,
        _5_LITER,
        _6_LITER,
        _7_LITER,
        _8_LITER,
        _9_LITER,
        _10_LITER,
    }

    public enum MASK_SIZE : byte
    {
        PETITE,
        EXTRA_SMALL,
        SMALL,
        MEDIUM,
        LARGE
    }

    public enum VENT_SIZE : byte
    {
        Small,
        MEDIUM,
        LARGE,
        Extra_Large,
        RESTING
    }

    public override byte LinkMode
        {
            get
            {
                // Packs mask size into bits 4-6 and vent size into bits 0-2, e.g. MEDIUM (3) and
                // RESTING (4) give 0x34.
                return (byte)((((byte)UserDefinedFields["Mask Size"] & 0b111) << 4) + ((byte)UserDefinedFields["Vent Size"] & 0b111));
            }

            set
            {
                // Unpacks the same layout the getter builds. Stored as byte, not as the enum, so
                // the enum-cast getters expect the boxed enum type.
                UserDefinedFields["Mask Size"] = (byte)((value & 0b01110000) >> 4);
                UserDefinedFields["Vent Size"] = (byte)(value & 0b00000111);
            }
        }

        #endregion

        #region Internal Helpers

        /// <summary>
        /// Slots 0-2 come from 6-byte frames and 3-4 from 8-byte frames. All five are replayed on
        /// channels 2-6 when a 10-byte frame arrives.
        /// </summary>
        private float[] HeldVentilatoryAndGasExchangeData = new float[5];

		#endregion

		#region Constructor

		internal SensorTrignoLinkVO2
			(Guid id, byte type, ulong MAC_Address, int deviceIndex, byte rssi)
			: base(id, type, MAC_Address, deviceIndex, rssi)
		{
			UserDefinedFields.Add("Calibration Volume", CALIBRATION_VOLUME._3_LITER);
			UserDefinedFields.Add("Mask Size", MASK_SIZE.MEDIUM);
			UserDefinedFields.Add("Vent Size", VENT_SIZE.RESTING);
			UserDefinedFields.Add("Weight", 62f);
		}

		#endregion

		#region Overrided Functions

		internal override void LoadConfiguration()
		{
			// Channel order is fixed. ParseFrames writes by index, so channels 2-6 must stay in
			// the same order as HeldVentilatoryAndGasExchangeData.
			Chans = new List<Channel>();

			//0
			Chans.Add(new ChannelLink(ChannelTypes.Progress, Units.Percentage, "Calibration Progress", true, -1, 1, ChannelTiming.Variable));

			//1
			Chans.Add(new ChannelLink(ChannelTypes.BreathState, Units.Cycle, "Breathing Cycle", true, -1, 1, ChannelTiming.Variable));

			//2
			Chans.Add(new ChannelLink(ChannelTypes.RF, Units.BrPM, "Resp. Rate", true, -1, 1, ChannelTiming.Variable));

			//3
			Chans.Add(new ChannelLink(ChannelTypes.Tv, Units.L, "Tidal Vol.", true, -1, 1, ChannelTiming.Variable));

			//4
			Chans.Add(new ChannelLink(ChannelTypes.Ve, Units.L_min, "Ventilation", true, -1, 1, ChannelTiming.Variable));

			//5
			Chans.Add(new ChannelLink(ChannelTypes.FeO2, Units.Percentage, "FeO2", true, -1, 1, ChannelTiming.Variable));

			//6
			Chans.Add(new ChannelLink(ChannelTypes.VO2, Units.mL_kg_min, "VO2 Absolute", true, -1, 1, ChannelTiming.Variable));
            
			//7
            Chans.Add(new ChannelLink(ChannelTypes.Pressure, Units.UNKNOWN, "Ambient Pressure", true, -1, 1, ChannelTiming.Variable));

			//8
            Chans.Add(new ChannelLink(ChannelTypes.Temperature, Units.UNKNOWN, "Flow Sensor Temperature", true, -1, 1, ChannelTiming.Variable));

			//9
            Chans.Add(new ChannelLink(ChannelTypes.Humidity, Units.UNKNOWN, "Oxygen Sensor Humidity", true, -1, 1, ChannelTiming.Variable));
		}

		internal override void ParseFrames(FwFrame f)
		{
			var frameData = ((TrignoFrame)f).GetFrameData();
			if (frameData.Length == 0)
				return;
			// The first word is read as a type for every frame, including the 6-, 8- and 10-byte
			// data frames. A data frame whose first word is 5 or 15 is therefore taken as a type
			// frame.
			var frameType = BitConverter.ToUInt16(frameData, 0);

			//Load Cell sample during calibration
			if (frameType == 5)
			{
				ushort LoadCell_Value = BitConverter.ToUInt16(frameData, 2);

				//Load Cell
				Chans[0].AddSample(LoadCell_Value, false, true);
			}

			//Nitrogen Marker / Held Data
			if (frameType == 15)
			{
				//Nitrogen
				ushort BreathingState = BitConverter.ToUInt16(frameData, 2);

				// State 2 is always forwarded. Other states are forwarded only until the first
				// 6-byte frame sets CalibrationComplete.
				if (BreathingState == 2)
				{
					//Nitrogen Marker
					Chans[1].AddSample(BreathingState, false, true);
				}

				//Held Data
				else if (!CalibrationComplete)
				{
					Chans[1].AddSample(BreathingState, false, true);
				}

				//Last Breath Data was updated		
				else
				{
					//Save off the current time stamp to be added at the end of the last breath packet
					InhaleFrameNumber = f.FrameNumber;
					// Kept so the next 10-byte frame can be restamped with this frame's time.
					InhaleFrameOffset = ((TrignoFrame)f).StartTime;
				}
			}

			//Held Ventilation and gas exchange data
			else if (frameData.Length == 6)
			{
				// Once set, this is never cleared in the shown code.
				CalibrationComplete = true;
				HeldVentilatoryAndGasExchangeData[0] = BitConverter.ToUInt16(frameData, 0) * 0.01f;
				HeldVentilatoryAndGasExchangeData[1] = BitConverter.ToUInt16(frameData, 2) * 0.01f;
				HeldVentilatoryAndGasExchangeData[2] = BitConverter.ToUInt16(frameData, 4) * 0.01f;
			}

			//Held Gas Exchange data that is converted here
			else if (frameData.Length == 8)
			{
				var ve = BitConverter.ToUInt16(frameData, 0) * 0.01f;

				// Raw value × 1/6 divided by body weight, e.g. raw 4200 at 62 kg gives 700 / 62 ≈
				// 11.29. A weight of zero yields infinity.
				var VO2perKg = BitConverter.ToUInt16(frameData, 4) * 0.16666667f / (float)UserDefinedFields["Weight"]; //unit conversion from SL to ml / (kg * min)

				//Don't update if both signals are invalid
				if (ve != 22 && VO2perKg != 22)
				{
					HeldVentilatoryAndGasExchangeData[3] = ve;
					HeldVentilatoryAndGasExchangeData[4] = VO2perKg;
				}
			}

			//Real time processed values
			else if (frameData.Length == 10)
			{
				//Use the info saved off from the packet that announced a held value was updated 
				//since that packet has the exact same time stamp as the rest of the signals are supposed to have
				f.FrameNumber = InhaleFrameNumber;
				((TrignoFrame)f).StartTime = InhaleFrameOffset;

				//Received breathing cycle complete message, this is the time of Exhale, so send a mark for Inhale start
				var inhaleMark = 0;
				// A 10-byte frame arrives at exhale, so a 0 marker is written at the restamped
				// inhale time.
				Chans[1].AddSample(inhaleMark, false, true);

				//The Held Values 
				for (int i = 0; i < 5; i++)
				{
					// The held values are re-emitted on every 10-byte frame, even if they have not
					// changed since the last one.
					Chans[2 + i].AddSample(HeldVentilatoryAndGasExchangeData[i], false, true);
				}

				//Real Time values
				Chans[7].AddSample(BitConverter.ToUInt16(frameData, 0) * .01f, false, true);
				Chans[8].AddSample(BitConverter.ToUInt16(frameData, 2) * .01f, false, true);
				Chans[9].AddSample(BitConverter.ToUInt16(frameData, 4) * .01f, false, true);
			}
			// Runs for every non-empty frame. For 10-byte frames it uses the restamped inhale
			// start time.
			AddTimeOffsets(((TrignoFrame)f).StartTime);
		}

		#endregion
	}
}
