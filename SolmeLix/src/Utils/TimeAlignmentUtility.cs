using System;
using System.Collections.Concurrent;
using SolmeLix.EvrelixDevices;
using static SolmeLix.Utils.Trigno.TrignoConstants;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Puts the frames of every source on the one Trigno frame clock (13.5 ms frames, offsets in
    /// microseconds) and holds the trigger state of the current run. Reset clears it after a run.
    /// </summary>
    internal class TimeAlignmentUtility
    {
        /// <summary>
        /// A trigger point: the frame it fell in and its offset into that frame in microseconds.
        /// </summary>
        internal class TriggerPoint
        {
            public bool TriggerInitialized;
            public uint TriggerFrame;
            public ushort TriggerOffset;
        }

        /// <summary>
        /// Per-stream state: the last raw 16-bit counter, the wraps seen so far, and the anchor of
        /// streams that are timed by the sensor's own clock or re-framed.
        /// </summary>
        private class StreamState
        {
            public int LastRaw = -1;
            public int Wraps;
            public long AnchorTime = -1;
            public int AnchorSensorTime;
            public uint LastFrame;
        }

        public static TimeAlignmentUtility Instance { get; private set; } = new TimeAlignmentUtility();

        public bool AWAIT_START_TRIGGER;
        public bool AWAIT_STOP_TRIGGER;
        public bool START_TRIGGER_ENABLE;
        public bool STOP_TRIGGER_ENABLE;
        public bool SOFT_TRIGGERING_ACTIVE;

        public TriggerPoint StartTrigger { get; } = new TriggerPoint();
        public TriggerPoint StopTrigger { get; } = new TriggerPoint();

        /// <summary>
        /// Frames from the start trigger to the stop trigger; the frame numbered so is the stop
        /// frame.
        /// </summary>
        public uint LengthTriggeredTimeInFrames;

        private readonly ConcurrentDictionary<Guid, StreamState> mStreams = new ConcurrentDictionary<Guid, StreamState>();

        public void RegisterStartTrigger(uint frame, ushort offset)
        {
            StartTrigger.TriggerFrame = frame;
            StartTrigger.TriggerOffset = offset;
            StartTrigger.TriggerInitialized = true;
        }

        public void RegisterStopTrigger(uint frame, ushort offset)
        {
            StopTrigger.TriggerFrame = frame;
            StopTrigger.TriggerOffset = offset;
            StopTrigger.TriggerInitialized = true;
            LengthTriggeredTimeInFrames = StartTrigger.TriggerInitialized ? frame - StartTrigger.TriggerFrame : frame;
        }

        /// <summary>
        /// A simulated recording starts at frame 0 and stops at lastFrame, with the given offsets.
        /// </summary>
        public static void RegisterSimulatedTimestamps(int lastFrame, ushort startOffset, ushort stopOffset)
        {
            Instance.RegisterStartTrigger(0, startOffset);
            Instance.RegisterStopTrigger((uint)lastFrame, stopOffset);
        }

        public static void Reset()
        {
            Instance = new TimeAlignmentUtility();
        }

        /// <summary>
        /// Aligns a frame stamped with a 16-bit frame counter and an offset into that frame. The
        /// counter is unwrapped per stream and the sensor delay (seconds) is taken off. With
        /// fromStartTrigger set, the time is counted from the registered start trigger. Returns
        /// false for a frame that falls before the start of the count.
        /// </summary>
        public static bool AlignFrame(SourceType source, Guid id, int rawFrame, ushort rawOffset, ref uint frame, ref ushort offset, double sensorDelay, bool fromStartTrigger)
        {
            var state = Instance.mStreams.GetOrAdd(id, _ => new StreamState());
            return Instance.SetFrame(Instance.Unwrap(state, rawFrame) * FRAME_MICROSECONDS + rawOffset, sensorDelay, fromStartTrigger, ref frame, ref offset);
        }

        /// <summary>
        /// Aligns a sample that carries the sensor's own timestamp (milliseconds): the first sample
        /// of the stream is anchored to the receiver's frame stamp, later ones follow the sensor
        /// clock from there.
        /// </summary>
        public static bool AlignFrame(Guid id, int sensorTime, int rawFrame, ushort rawOffset, ref uint frame, ref ushort offset, double sensorDelay)
        {
            var state = Instance.mStreams.GetOrAdd(id, _ => new StreamState());
            var received = Instance.Unwrap(state, rawFrame) * FRAME_MICROSECONDS + rawOffset;
            if (state.AnchorTime < 0)
            {
                state.AnchorTime = received;
                state.AnchorSensorTime = sensorTime;
            }
            return Instance.SetFrame(state.AnchorTime + (long)(sensorTime - state.AnchorSensorTime) * 1000, sensorDelay, false, ref frame, ref offset);
        }

        /// <summary>
        /// Aligns frames that are cut from a stream at one frame each: the first is placed by the
        /// receiver's stamp, each later one in the frame after the last.
        /// </summary>
        public static void AlignFrame(Guid id, int rawFrame, ushort rawOffset, ref uint frame, ref ushort offset, double sensorDelay)
        {
            var state = Instance.mStreams.GetOrAdd(id, _ => new StreamState());
            if (state.AnchorTime < 0)
            {
                state.AnchorTime = Instance.Unwrap(state, rawFrame) * FRAME_MICROSECONDS + rawOffset;
                Instance.SetFrame(state.AnchorTime, sensorDelay, false, ref frame, ref offset);
            }
            else
            {
                frame = state.LastFrame + 1;
            }
            state.LastFrame = frame;
        }

        /// <summary>
        /// A drop of more than half the counter range is a wrap; a rise of more than half is a
        /// late frame from before the last wrap.
        /// </summary>
        private long Unwrap(StreamState state, int raw)
        {
            if (state.LastRaw >= 0 && raw < state.LastRaw - 0x8000)
            {
                state.Wraps++;
            }
            else if (state.LastRaw >= 0 && raw > state.LastRaw + 0x8000)
            {
                return ((long)state.Wraps - 1 << 16) + raw;
            }
            else if (raw < state.LastRaw)
            {
                return ((long)state.Wraps << 16) + raw;
            }
            state.LastRaw = raw;
            return ((long)state.Wraps << 16) + raw;
        }

        private bool SetFrame(long time, double sensorDelay, bool fromStartTrigger, ref uint frame, ref ushort offset)
        {
            time -= (long)Math.Round(sensorDelay * 1e6);
            if (fromStartTrigger && StartTrigger.TriggerInitialized)
            {
                time -= (long)StartTrigger.TriggerFrame * FRAME_MICROSECONDS + StartTrigger.TriggerOffset;
            }
            if (time < 0)
            {
                return false;
            }
            frame = (uint)(time / FRAME_MICROSECONDS);
            offset = (ushort)(time % FRAME_MICROSECONDS);
            return true;
        }
    }
}
