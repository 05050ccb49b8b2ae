namespace SolmeLix.Components
{
    /// <summary>
    /// Properties a component reports about itself, as opposed to the settings it is given.
    /// </summary>
    public class ComponentProperties
    {
    }

    /// <summary>
    /// What a Trigno RF sensor reports: identity, firmware, battery and usage counters.
    /// </summary>
    public class TrignoProperties : ComponentProperties
    {
        internal int mSid;
        internal int mType;
        internal string mFw = "";
        internal float mBatteryPercent;
        internal float mBatteryVoltage;
        internal int mDroppedFrames;
        internal bool mOutOfRangeOrOff;
        internal bool mSelfTestPassed = true;
        internal int mStickerNumber;
        internal int mActivationCount;
        internal int mCumulativeChargeTime;
        internal int mPowerOnCount;
        internal int mPowerOnTimeSeconds;

        public int Sid => mSid;
        public int Type => mType;
        public string Fw => mFw;
        public float BatteryPercent => mBatteryPercent;
    }

    /// <summary>
    /// What a Trigno Link sensor reports.
    /// </summary>
    public class TrignoLinkProperties : ComponentProperties
    {
        /// <summary>
        /// The ANT battery status field (values 1 to 5).
        /// </summary>
        public enum AntBatteryStatus
        {
            Unknown,
            New,
            Good,
            Ok,
            Low,
            Critical
        }

        internal AntBatteryStatus mBatteryStatus;
        internal bool mMemoryLock;

        public bool MemoryLock => mMemoryLock;
    }

    /// <summary>
    /// What a Bluetooth LE sensor reports.
    /// </summary>
    public class TrignoBtProperties : ComponentProperties
    {
    }

    /// <summary>
    /// What a simulated sensor reports.
    /// </summary>
    public class SimulatedProperties : ComponentProperties
    {
    }
}
