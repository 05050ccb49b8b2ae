using SolmeLix.Channels;
using SolmeLix.Configurations.Component;
using SolmeLix.DataConverters;
using SolmeLix.Events;
using SolmeLix.SignalFlow;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Simulated;
using SolmeLix.Utils.Trigno;


namespace SolmeLix.DataSources
{
}
