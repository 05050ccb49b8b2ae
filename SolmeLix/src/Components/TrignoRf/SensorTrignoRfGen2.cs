using System;

namespace SolmeLix.Components.TrignoRf
{
    /// <summary>
    /// Second-generation RF sensors; DataSource.MaxSampleRate takes their channels' native rates.
    /// </summary>
    public class SensorTrignoRfGen2 : SensorTrignoRf
    {
        internal SensorTrignoRfGen2(Guid id, string friendlyName, int type) : base(id, friendlyName, type)
        {
        }
    }
}
