/*
 * Keeps five trigger settings per instance (start and stop input, start and stop output, and sync
 * output), set through SetTrigger and SetSyncOutput. The base-type ConfigurePipeline checks them
 * for channel clashes, prints them, and maps them to input, output and sync trigger objects in the
 * pipeline's input configuration. The other overloads ignore the stored settings and build
 * triggers from two booleans. Every overload then sets frame throughput, applies the input
 * configuration, sets up transforms through a TransformConnector bound to the same pipeline,
 * applies the output configuration and sets RunTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aero.PipeLine;
using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Configurations;
using SolmeLix.Configurations.DataSource;
using SolmeLix.Contracts;
using SolmeLix.Exceptions;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;
namespace Aero.PipeLine {
    public class DataLine {
        private readonly Pipeline RFPipeline;
        /// <summary>
        /// Built once in the constructor over the same pipeline, so every ConfigurePipeline
        /// overload sets up its transforms against RFPipeline.
        /// </summary>
        private readonly TransformConnector transformManager;

        /// <summary>
        /// A field that was never set holds default(TriggerConfig): disabled, voltage flag false
        /// (shown as 3.3V), falling edge, channel 0 and frequency 0.
        /// </summary>
        private readonly struct TriggerConfig
        {
            internal readonly bool IsEnabled;
            internal readonly bool Is5V;
            internal readonly bool IsRising;
            internal readonly byte Channel;
            internal readonly uint Frequency;

            internal TriggerConfig(bool isEnabled, bool is5V, bool isRising, byte channel1Indexed)
            {
                IsEnabled = isEnabled;
                IsRising = isRising;
                // Stores the channel 0-indexed, so channel 1 becomes 0 and channel 4 becomes 3. In
                // the default unchecked context, a channel of 0 wraps to 255 instead of throwing.
                Channel = (byte)(channel1Indexed - 1);
                Is5V = is5V;
                Frequency = 0;
            }

            /// <summary>
            /// Sync-output form: the edge is fixed to falling and a frequency is stored instead.
            /// GetTriggerState prints that frequency in place of an edge.
            /// </summary>
            internal TriggerConfig(bool isEnabled, bool is5V, uint frequency, byte channel1Indexed)
            {
                IsEnabled = isEnabled;
                IsRising = false;
                Channel = (byte)(channel1Indexed - 1);
                Is5V = is5V;
                Frequency = frequency;
            }
        }
        /// <summary>
        /// Each Set call replaces one of these whole, and the values persist across
        /// ConfigurePipeline calls until they are set again.
        /// </summary>
        private TriggerConfig startInputTriggerConfig;
        private TriggerConfig startOutputTriggerConfig;
        private TriggerConfig stopInputTriggerConfig;
        private TriggerConfig stopOutputTriggerConfig;
        private TriggerConfig syncOutputConfig;

        public DataLine(Pipeline RFPipeline) {
            this.RFPipeline = RFPipeline;
            transformManager = new TransformConnector(RFPipeline);
        }

        public void SetTrigger(bool isEnabled, byte channel, bool is5Volts, bool isRisingEdge, byte triggerType)
        {
            // The range check applies only when enabling, so a disabled trigger accepts any
            // channel. For example, channel 5 enabled throws, while channel 5 disabled is stored
            // as Channel 4. The check runs before the type switch, so a bad channel is reported
            // even when the type is also bad.
            if ((channel == 0 || (channel > 4)) && isEnabled)
            {
                Console.WriteLine($"Aero ERROR: Invalid channel number provided. Must be in the range [1,4]. Channel number provided: {channel}");
                throw new PipelineException();
            }
            TriggerConfig triggerConfig = new TriggerConfig(isEnabled, is5Volts, isRisingEdge, channel);
            // Types 0 to 3 pick which stored trigger is replaced; the sync output is not reachable
            // here.
            switch (triggerType)
            {
                case 0:
                    startInputTriggerConfig = triggerConfig;
                    break;
                case 1:
                    stopInputTriggerConfig = triggerConfig;
                    break;
                case 2:
                    startOutputTriggerConfig = triggerConfig;
                    break;
                case 3:
                    stopOutputTriggerConfig = triggerConfig;
                    break;
                default:
                    Console.WriteLine($"Aero ERROR: Invalid trigger type provided. Trigger Type provided: {triggerType}.\n " +
                        $"Accepted trigger types are: 0 = Start Input, 1 = Stop Input, 2 = Start Output, 3 = Stop Output.\n" +
                        $"Sync Outputs must be set with the SetSyncOutput method.");
                    throw new PipelineException();
            }
        }

        /// <summary>
        /// No range check here. Channel 0, or an enabled sync at a frequency other than 37, 74 or
        /// 148, only fails later, in GetSyncOutput when a Centro pipeline is configured.
        /// </summary>
        public void SetSyncOutput(bool isEnabled, byte channel, bool is5Volts, uint frequency)
        {
            // The frequency is kept exactly as given; it is turned into a divider and source flag
            // only in GetSyncOutput.
            syncOutputConfig = new TriggerConfig(isEnabled, is5Volts, frequency, channel);
        }

        /// <summary>
        /// This pipeline for Trigno Centro/Base station RF receivers
        /// </summary>
        /// <param name="selectedTransforms"></param>
        /// <param name="baseType"></param>
        /// <param name="frameThroughput"></param>
        public OutputConfig ConfigurePipeline(List<TransformSet> selectedTransforms, TRIGNO_TYPE baseType,
                                             int frameThroughput = 2)
        {
            // Runs before any pipeline state changes, so a channel clash throws without touching
            // frame throughput or any configuration.
            VerifyTriggerChannelOverlap();
            PipelineController.Instance.SetFrameThroughput(frameThroughput);
            // CreateInputConfig can still throw here, on an unknown base type or an enabled sync
            // frequency that GetSyncOutput does not map, after frame throughput has already been
            // set.
            RFPipeline.ApplyInputConfigurations(CreateInputConfig(baseType));
            OutputConfig config = transformManager.SetupTransforms(selectedTransforms);
            RFPipeline.ApplyOutputConfigurations(config);
            RFPipeline.RunTime = double.MaxValue;
            return config;
        }

        /// <summary>
        /// Ignores every stored TriggerConfig: triggers come only from the two flags, on fixed
        /// channels 0 and 1 with the voltage flag false.
        /// </summary>
        public OutputConfig ConfigurePipeline(List<TransformSet> selectedTransforms, bool startTrigger = false, bool stopTrigger = false,
                                              int frameThroughput = 2, bool isCentro = false)
        {

            TrignoDsConfig config = new TrignoDsConfig();
            if (isCentro)
            {
                TriggerChannelSettings startChannelSettings = new TriggerChannelSettings(false, 0);
                TriggerChannelSettings stopChannelSettings = new TriggerChannelSettings(false, 1);
                InputTrigger.InputTriggerType type;
                // Worked cases: both flags give A_START_RISING_B_STOP_RISING on channels 0 and 1,
                // and neither gives DISABLED. Start only gives A_START_STOP_RISING on channel 0.
                // Stop only gives the same type with the start settings moved to channel 1, so the
                // single-channel type uses the stop channel.
                if (startTrigger && stopTrigger)
                {
                    type = InputTrigger.InputTriggerType.A_START_RISING_B_STOP_RISING;
                }
                else if (!startTrigger && !stopTrigger)
                {
                    type = InputTrigger.InputTriggerType.DISABLED;
                }
                else
                {
                    type = InputTrigger.InputTriggerType.A_START_STOP_RISING;
                    if (stopTrigger)
                        startChannelSettings = new TriggerChannelSettings(false, 1);
                }

                InputTrigger inputTrigger = new InputTrigger(type, startChannelSettings, stopChannelSettings);

                // A source flag of false and divider 1 are the values GetSyncOutput produces for
                // 74; they sit on 0-indexed channel 3.
                BeaconSync beacon = new BeaconSync(false, 1, new TriggerChannelSettings(false, 3));

                // Both output triggers are default-constructed here, unlike the base-type
                // overload, which maps them from stored settings.
                config.SetCentroTrigger(inputTrigger, new OutputTrigger(), new OutputTrigger(), false, false, beacon);

                config.Trigger.SetStart(startTrigger);
                config.Trigger.SetStop(stopTrigger);
                config.Trigger.SetOutput(true);
            }
            else
            {
                // When isCentro is false, only the two flags reach SetLegacyTrigger.
                config.SetLegacyTrigger(startTrigger, stopTrigger, true);
            }

            PipelineController.Instance.SetFrameThroughput(frameThroughput);
            RFPipeline.ApplyInputConfigurations(config);
            OutputConfig outputConfig = transformManager.SetupTransforms(selectedTransforms);
            RFPipeline.ApplyOutputConfigurations(outputConfig);
            RFPipeline.RunTime = double.MaxValue;
            return outputConfig;
        }

        public OutputConfig ConfigurePipeline(bool startTrigger = false, bool stopTrigger = false,
                                              int frameThroughput = 2)
        {
            // Passes an empty transform list and isCentro false, so this overload always takes the
            // SetLegacyTrigger path.
            return ConfigurePipeline(new List<TransformSet>(), startTrigger, stopTrigger, frameThroughput, false);
        }

        /// <summary>
        /// This version of the pipeline configuration is obsolete. 
        /// </summary>
        /// <param name="selectedTransforms"></param>
        /// <param name="startTrigger"></param>
        /// <param name="stopTrigger"></param>
        /// <param name="frameThroughput"></param>
        [Obsolete("This method is deprecated, switched to ConfigurePipeline(List<TransformSet> selectedTransforms).")]
        public Dictionary<Channel, string> ConfigurePipeline(Dictionary<Transform, List<Component>> selectedTransforms,
                                                             bool startTrigger = false, bool stopTrigger = false,
                                                             int frameThroughput = 2)
        {
            var inputConfiguration = new TrignoDsConfig();
            // Arms the triggers through ArmTrigger rather than the SetLegacyTrigger or
            // SetCentroTrigger calls used by the other overloads.
            inputConfiguration.ArmTrigger(startTrigger, stopTrigger);
            PipelineController.Instance.SetFrameThroughput(frameThroughput);
            RFPipeline.ApplyInputConfigurations(inputConfiguration);

            List<TransformSet> transformSets = new List<TransformSet>();
            // Flattens each transform's components into one TransformSet. For example, a transform
            // mapped to components with 3 and 2 channels yields one set of 5 channels, in
            // component order.
            foreach (KeyValuePair<Transform, List<Component>> dicPair in selectedTransforms)
            {
                List<Channel> selectedChannels = dicPair.Value.SelectMany(c => c.Chans).ToList();
                transformSets.Add(new TransformSet(selectedChannels, dicPair.Key));
            }

            OutputConfig outputConfig = transformManager.SetupTransforms(transformSets);
            Dictionary<Channel, string> chanDic = new Dictionary<Channel, string>();
            RFPipeline.ApplyOutputConfigurations(outputConfig);
            RFPipeline.RunTime = double.MaxValue;
            return chanDic;
        }

        private DataSourceConfig CreateInputConfig(TRIGNO_TYPE baseType)
        {
            TrignoDsConfig config = new TrignoDsConfig();
            switch (baseType)
            {
                case TRIGNO_TYPE.CENTRO:
                    // Set configuration
                    var startOutput = GetOutputTrigger(startOutputTriggerConfig, -1);
                    // The stop output gets a pulse duration of 10000, while the start output keeps
                    // -1, GetOutputTrigger's default.
                    var stopOutput = GetOutputTrigger(stopOutputTriggerConfig, 10000);
                    // A disabled sync output is sent as a disabled beacon; only an enabled one needs
                    // a frequency GetSyncOutput maps (37, 74 or 148).
                    config.SetCentroTrigger(GetInputTrigger(), startOutput, stopOutput, false, false, syncOutputConfig.IsEnabled ? GetSyncOutput() : new BeaconSync());
                    // Only the enabled flags of the input triggers reach SetStart and SetStop;
                    // their edges and channels travel inside the InputTrigger built by
                    // GetInputTrigger.
                    config.Trigger.SetStart(startInputTriggerConfig.IsEnabled);
                    config.Trigger.SetStop(stopInputTriggerConfig.IsEnabled);
                    config.Trigger.SetOutput(true);
                    return config;
                // Output settings, sync settings, and input edges and channels are all dropped
                // here, although VerifyTriggerChannelOverlap has already checked them for clashes.
                case TRIGNO_TYPE.BASESTATION:
                    Console.WriteLine("Aero WARNING - Advanced trigger configurations are not applicable to the Trigno Base Station receiver. " +
                        "Advanced trigger configurations simplified. Only start and stop input triggers are supported");
                    config.SetLegacyTrigger(startInputTriggerConfig.IsEnabled, stopInputTriggerConfig.IsEnabled, true);
                    return config;
                case TRIGNO_TYPE.LITE:
                    //this shouldn't be triggered as the trigger options should not be configurable
                    Console.WriteLine("Aero WARNING - Trigger configurations are not applicable to the Trigno Lite receiver. Advanced trigger configurations ignored.");
                    // Triggers are forced off whatever was stored.
                    config.SetLegacyTrigger(false, false, true);
                    return config;
                default:
                    Console.WriteLine($"Aero Error: unknown base type: {baseType}");
                    throw new PipelineException();
            }
        }

        /// <summary>
        /// Both inputs off gives DISABLED. Both on chooses a type by whether they share a channel
        /// and by their two edges. Exactly one on falls through to the last two branches.
        /// </summary>
        private InputTrigger.InputTriggerType GetInputTriggerType()
        {
            if (!startInputTriggerConfig.IsEnabled && !stopInputTriggerConfig.IsEnabled)
            {
                return InputTrigger.InputTriggerType.DISABLED;
            }
            else if (startInputTriggerConfig.IsEnabled && stopInputTriggerConfig.IsEnabled && startInputTriggerConfig.Channel == stopInputTriggerConfig.Channel)
            {
                if (startInputTriggerConfig.IsRising)
                {
                    if (stopInputTriggerConfig.IsRising)
                    {
                        return InputTrigger.InputTriggerType.A_START_STOP_RISING;
                    }
                    else
                    {
                        return InputTrigger.InputTriggerType.WINDOW_POSITIVE_LOGIC;
                    }
                }
                else
                {
                    if (stopInputTriggerConfig.IsRising)
                    {
                        return InputTrigger.InputTriggerType.WINDOW_NEGATIVE_LOGIC;
                    }
                    else
                    {
                        return InputTrigger.InputTriggerType.A_START_STOP_FALLING;
                    }
                }
            }
            else if (startInputTriggerConfig.IsEnabled && stopInputTriggerConfig.IsEnabled && startInputTriggerConfig.Channel != stopInputTriggerConfig.Channel)
            {
                if (startInputTriggerConfig.IsRising)
                {
                    if (stopInputTriggerConfig.IsRising)
                    {
                        return InputTrigger.InputTriggerType.A_START_RISING_B_STOP_RISING;
                    }
                    else
                    {
                        return InputTrigger.InputTriggerType.A_START_RISING_B_STOP_FALLING;
                    }
                }
                else
                {
                    if (stopInputTriggerConfig.IsRising)
                    {
                        return InputTrigger.InputTriggerType.A_START_FALLING_B_STOP_RISING;
                    }
                    else
                    {
                        return InputTrigger.InputTriggerType.A_START_FALLING_B_STOP_FALLING;
                    }
                }
            }
            else if ((startInputTriggerConfig.IsEnabled && startInputTriggerConfig.IsRising) || (stopInputTriggerConfig.IsEnabled && stopInputTriggerConfig.IsRising))
            {
                return InputTrigger.InputTriggerType.A_START_STOP_RISING;
            }
            else
            {
                return InputTrigger.InputTriggerType.A_START_STOP_FALLING;
            }
        }

        private InputTrigger GetInputTrigger()
        {
            // Settings for a disabled trigger are still passed with whatever it stores, which is
            // channel 0 and voltage flag false if it was never set.
            var startChannelSettings = new TriggerChannelSettings(startInputTriggerConfig.Is5V, startInputTriggerConfig.Channel);
            var stopChannelSettings = new TriggerChannelSettings(stopInputTriggerConfig.Is5V, stopInputTriggerConfig.Channel);
            return new InputTrigger(GetInputTriggerType(), startChannelSettings, stopChannelSettings);
        }

        private OutputTrigger GetOutputTrigger(TriggerConfig trigger, int pulseDuration = -1)
        {
            OutputTrigger.OutputTriggerType outputTriggerType;
            // A disabled output keeps its channel settings and pulse duration; only its type
            // becomes DISABLED.
            if (!trigger.IsEnabled)
            {
                outputTriggerType = OutputTrigger.OutputTriggerType.DISABLED;
            }
            else
            {
                outputTriggerType = trigger.IsRising ? 
                    OutputTrigger.OutputTriggerType.RISING_EDGE : 
                    OutputTrigger.OutputTriggerType.FALLING_EDGE;
            }
            var outputChannelSettings = new TriggerChannelSettings(trigger.Is5V, trigger.Channel);
            return new OutputTrigger(outputTriggerType, outputChannelSettings, pulseDuration);
        }

        private void VerifyTriggerChannelOverlap()
        {
            // Prints the full trigger state first, which the error message below points back to.
            Console.Write(GetTriggerState());
            // Distinct lets the start and stop inputs share one channel; every other pair of
            // enabled triggers must differ.
            var inputChannels = new[] { startInputTriggerConfig, stopInputTriggerConfig }.
                    Where(t => t.IsEnabled).Select(t => t.Channel).Distinct();
            var outputChannels = new[] { startOutputTriggerConfig }.Where(t => t.IsEnabled).Select(t => t.Channel);
            var dataStopChannels = new[] { stopOutputTriggerConfig }.Where(t => t.IsEnabled).Select(t => t.Channel);
            var syncChannels = new[] { syncOutputConfig }.Where(t => t.IsEnabled).Select(t => t.Channel);
            // Disabled triggers are filtered out, so their channels never clash. Example: a start
            // input on channel 2 and a sync on channel 2 both yield 1, that group counts 2, and
            // the call throws. Start and stop inputs both on channel 2 collapse to one entry and
            // pass.
            if (inputChannels.Concat(outputChannels).Concat(dataStopChannels).Concat(syncChannels).GroupBy(x => x).Any(g => g.Count() > 1))
            {
                Console.WriteLine($"Aero ERROR - Configured Triggers with invalid channel numbers! See current trigger configuration above:");
                throw new PipelineException();
            }
        }

        private string GetTriggerState()
        {
            string getVoltage(bool is5V)
            {
                return is5V ? "5V" : "3.3V";
            }
            string getEdge(bool isRising)
            {
                return isRising ? "Rising" : "Falling";
            }
            string getState(bool isEnabled)
            {
                return isEnabled ? "Enabled" : "Disabled";
            }
            StringBuilder str = new StringBuilder();
            // labels and configs are matched by index, so their orders must change together.
            var labels = new[] { "Start Input Trigger", "Start Output Trigger", "Stop Input Trigger", "Stop Output Trigger" };
            var configs = new[] { startInputTriggerConfig, startOutputTriggerConfig, stopInputTriggerConfig, stopOutputTriggerConfig };
            str.AppendLine($"Trigger Settings configured:");
            for (int i = 0; i < configs.Length; i++)
            {
                if (configs[i].IsEnabled)
                    str.AppendLine($"{labels[i]}: state:{getState(configs[i].IsEnabled)}, voltage:{getVoltage(configs[i].Is5V)},  edge: {getEdge(configs[i].IsRising)}, channel: {configs[i].Channel+1}");
                else
                    str.AppendLine($"{labels[i]}: state:{getState(configs[i].IsEnabled)}");
            }
            // The sync output is printed on its own line because it has a frequency where the
            // others have an edge.
            if(syncOutputConfig.IsEnabled)
                str.AppendLine($"Sync Output: state:{getState(syncOutputConfig.IsEnabled)}, voltage: {getVoltage(syncOutputConfig.Is5V)}, frequency: {syncOutputConfig.Frequency}, channel: {syncOutputConfig.Channel+1}");
            else
                str.AppendLine($"Sync Output: state:{getState(syncOutputConfig.IsEnabled)}");
            return str.ToString();
        }

        private BeaconSync GetSyncOutput()
        {
            byte divider;
            bool is2MSsrc;
            // 37 and 148 share divider 2 and differ only in the source flag; 74 uses divider 1
            // without it. Any other value throws, but CreateInputConfig calls this only when the
            // sync is enabled.
            switch (syncOutputConfig.Frequency)
            {
                case 37:
                    divider = 2;
                    is2MSsrc = false;
                    break;
                case 74:
                    divider = 1;
                    is2MSsrc = false;
                    break;
                case 148:
                    divider = 2;
                    is2MSsrc = true;
                    break;
                default:
                    Console.WriteLine($"Aero ERROR: Unsupported Sync Output frequency provided: {syncOutputConfig.Frequency}. Valid arguments are 37, 74, or 148 (Hz).");
                    throw new PipelineException();
            }
            // IsEnabled is copied from the stored config, so it reflects the state passed to
            // SetSyncOutput.
            return new BeaconSync(is2MSsrc, divider, new TriggerChannelSettings(syncOutputConfig.Is5V, syncOutputConfig.Channel))
            { IsEnabled = syncOutputConfig.IsEnabled };
        }
    }
}
