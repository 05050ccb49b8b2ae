/*
 * Declares two internal state enums: EXCLUSIVE_STATE, whose NONE is pinned at zero so a
 * default-initialised field reads as NONE, and SensorState, running from Normal through NeedCheck
 * and UnderCheck to Unavailable.
 */
using SolmeLix.Channels;
using SolmeLix.Utils;

using SerialPort = RJCP.IO.Ports.SerialPort;
using SolmeLix.Utils.TrignoBt;
using SolmeLix.Components.TrignoLink;
using SolmeLix.Utils.TrignoLink;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;

namespace SolmeLix.DataSources
{
    internal enum EXCLUSIVE_STATE
    {
        NONE = 0,
        INFORMATION,
        SCANNING,
        STREAMING,
        IDENTIFY
    };

    internal enum SensorState
    {
        Normal,
        NeedCheck,
        UnderCheck,
        Unavailable
    }
}
