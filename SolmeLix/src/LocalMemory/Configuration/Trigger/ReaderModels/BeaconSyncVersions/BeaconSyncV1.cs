/*
 * Reader model for version 1 of the beacon sync settings. Frequency and trigger edge are not
 * stored; they are derived from Division, PeriodModifier and PhaseShift, which JSON fills and
 * ConvertToLatestModelVersion passes to BeaconSync along with IsEnabled.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.BeaconSyncVersions;

internal class BeaconSyncV1 : VersionedJsonModel<BeaconSync>
{
    private const int VERSION = 1;

    public enum BEACON_SYNC_FREQUENCY
    {
        _37Hz = 0,
        _74Hz = 1,
        _148Hz = 2,
        Invalid = 3,
    }

    public enum BEACON_TRIGGER_EDGE
    {
        Rising = 0,
        Falling = 1,
        Invalid = 2,
    }

    /// <summary>
    /// Frequency is set before TriggerEdge because the edge setter reads Frequency to pick the
    /// phase shift.
    /// </summary>
    public BeaconSyncV1(BEACON_SYNC_FREQUENCY syncFreq, BEACON_TRIGGER_EDGE edgeType = BEACON_TRIGGER_EDGE.Rising)
        : base(VERSION)
    {
        Frequency = syncFreq;
        TriggerEdge = edgeType;
    }

    /// <summary>
    /// Lets BeaconSyncJsonConverter create an empty model that the serializer then populates from
    /// JSON.
    /// </summary>
    public BeaconSyncV1()
        : base(VERSION)
    { }

    public TriggerChannelSettings ChannelSettings { get; set; }

    public bool IsEnabled { get; set; }

    public bool Division { get; set; }
    public int PeriodModifier { get; set; }
    public int PhaseShift { get; set; }

    public BEACON_SYNC_FREQUENCY Frequency
    {
        get
        {
            // PeriodModifier 2 with Division gives 148Hz, 2 without it gives 37Hz, 0 gives 74Hz
            // whatever Division is, and anything else gives Invalid.
            if (PeriodModifier == 2)
            {
                return Division
                    ? BEACON_SYNC_FREQUENCY._148Hz
                    : BEACON_SYNC_FREQUENCY._37Hz;
            }

            return PeriodModifier == 0
                ? BEACON_SYNC_FREQUENCY._74Hz
                : BEACON_SYNC_FREQUENCY.Invalid;
        }
        set
        {
            // Setting Invalid matches no case and leaves Division and PeriodModifier unchanged.
            switch (value)
            {
                case BEACON_SYNC_FREQUENCY._37Hz:
                    Division = false;
                    PeriodModifier = 2;
                    break;
                case BEACON_SYNC_FREQUENCY._74Hz:
                    Division = false;
                    PeriodModifier = 0;
                    break;
                case BEACON_SYNC_FREQUENCY._148Hz:
                    Division = true;
                    PeriodModifier = 2;
                    break;
            }
        }
    }

    public BEACON_TRIGGER_EDGE TriggerEdge
    {
        get
        {
            if (PhaseShift == 0)
            {
                return BEACON_TRIGGER_EDGE.Rising;
            }

            // A non-zero PhaseShift reads as Falling only when it matches the current frequency,
            // for example 6750 with PeriodModifier 0; any other pair reads Invalid.
            return Frequency switch
            {
                BEACON_SYNC_FREQUENCY._37Hz when PhaseShift == 13500 => BEACON_TRIGGER_EDGE.Falling,
                BEACON_SYNC_FREQUENCY._74Hz when PhaseShift == 6750 => BEACON_TRIGGER_EDGE.Falling,
                BEACON_SYNC_FREQUENCY._148Hz when PhaseShift == 3375 => BEACON_TRIGGER_EDGE.Falling,
                _ => BEACON_TRIGGER_EDGE.Invalid,
            };
        }
        set
        {
            if (value == BEACON_TRIGGER_EDGE.Rising)
            {
                PhaseShift = 0;
            }
            else if (value == BEACON_TRIGGER_EDGE.Falling)
            {
                // A later Frequency change does not update PhaseShift, so a falling edge then
                // reads Invalid until the edge is set again; with an Invalid frequency, or an
                // Invalid edge value, the shift is left unchanged.
                switch (Frequency)
                {
                    case BEACON_SYNC_FREQUENCY._37Hz:
                        PhaseShift = 13500;
                        break;
                    case BEACON_SYNC_FREQUENCY._74Hz:
                        PhaseShift = 6750;
                        break;
                    case BEACON_SYNC_FREQUENCY._148Hz:
                        PhaseShift = 3375;
                        break;
                }
            }
        }
    }

    internal override BeaconSync ConvertToLatestModelVersion() =>
        new BeaconSync(Division, PeriodModifier, ChannelSettings, PhaseShift) { IsEnabled = IsEnabled };
}
