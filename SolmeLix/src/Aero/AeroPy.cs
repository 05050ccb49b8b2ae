/*
 * Wraps one AeroBase instance in a public facade derived from DynamicObject, forwarding most calls
 * and adding guards on base validation and pipeline state. The pipeline state is read as a string
 * and compared with "Off", "Connected", "Armed" and "Running". Pairing and sample mode changes
 * drop an Armed pipeline back to Connected before running, Start needs Armed and Stop needs
 * Running. Every Configure overload rebuilds the transform list from the channels of sensorList,
 * which only the obsolete AddSensortoList and ClearSensorList change. Problems are reported by
 * printing to the console; nothing is thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SolmeLix;
using SolmeLix.Channels;
using SolmeLix.Components;
using SolmeLix.Components.Simulated;
using SolmeLix.Components.TrignoRf;
using SolmeLix.EvrelixDevices;
using SolmeLix.Pipelines;
using SolmeLix.Transforms;
using SolmeLix.Utils;
using SolmeLix.Utils.Trigno;

using Aero.TrignoComms;

namespace Aero
{
    /// <summary>
    /// Holds no device state itself; all device and pipeline state lives in the AeroBase created in
    /// the constructor, and each public member reads or drives it.
    /// </summary>
    public class AeroPy : System.Dynamic.DynamicObject
    {
        /// <summary>
        /// Created once per instance and never replaced, so every call on this object acts on the
        /// same base, sensors and pipeline.
        /// </summary>
        private readonly AeroBase baseClass;
        /// <summary>
        /// Replaced with a new list by every Configure overload and by StreamData; it stays empty
        /// when the chosen transform is raw data.
        /// </summary>
        private List<TransformSet> selectedTransforms;
        /// <summary>
        /// Its channels become the channel list of a non-raw transform set; while it is empty that
        /// set covers no channels.
        /// </summary>
        private readonly List<Component> sensorList;

        public AeroPy()
        {
            baseClass = new AeroBase();
            sensorList = new List<Component>();
        }

        #region previous api 1 functionality ported to new api

        /// <summary>
        /// PairSensor, SelectAllSensors, SelectSensor and Start check baseClass.isValidated before
        /// acting and only print an error when it is false.
        /// </summary>
        public void ValidateBase(string key, string license)
        {
            baseClass.ValidateBase(key, license);
        }

        #endregion previous api 1 functionality ported to new api

        #region Base Commands

        public string GetTrignoReceiverType()
        {
            try
            {
                // Any exception from the base, as well as the throw in the default branch, lands
                // in the catch, so callers always get a string and never an exception.
                TRIGNO_TYPE type = this.baseClass.GetTrignoReceiverType();
                switch (type)
                {
                    case TRIGNO_TYPE.CENTRO: return "Trigno Centro";
                    case TRIGNO_TYPE.BASESTATION: return "Trigno Base Station";
                    case TRIGNO_TYPE.LITE: return "Trigno Lite";
                    // Throwing here sends unmapped receiver types to the same fallback text as a
                    // failed query.
                    default: throw new Exception();
                }
            }
            catch (Exception)
            {
                return "unknown station type or no station connected";
            }
        }

        public bool IsLinkConnected()
        {
            return this.baseClass.IsLinkConnected();
        }

        public Task ScanSensors()
        {
            // Takes no arguments and calls the base's lower-case scanSensorsAsync, a different
            // method from the one the overload below uses.
            return this.baseClass.scanSensorsAsync();
        }

        public Task ScanSensors(bool scanLinkViaANT, string[]? trignoLinkDevicesToScanFor = null)
        {
            // The device name list defaults to null and is passed to the base unchanged.
            return this.baseClass.ScanSensorsAsync(scanLinkViaANT, trignoLinkDevicesToScanFor);
        }

        public SensorTrignoRf[] GetScannedSensorsFound()
        {
            if (this.IsLinkConnected())
            {
                // Only a warning: the call still goes on and returns the RF sensors alone.
                Console.WriteLine("Aero Warning: Trigno Link detected. GetScannedSensorsFound() does not support Link Sensors. Use GetSensors() to include LinkSensors");
            }

            return this.baseClass.GetTrignoRfSensors();
        }

        public string[] GetLinkDeviceNames(bool useANT)
        {
            return this.baseClass.GetLinkDeviceNames(useANT);
        }

        public Component[] GetSensors()
        {
            return this.baseClass.GetSensors();
        }

        /// <summary>
        /// Returns null instead of a Task when the base is not validated or the state is neither
        /// Off, Connected nor Armed (for example Running), so a caller that awaits the result must
        /// check for null. GetPipelineState is called again for each comparison and reads the
        /// current state every time.
        /// </summary>
        public Task<bool> PairSensor()
        {
            Task<bool>? task = null;

            if (baseClass.isValidated)
            {
                if(String.Equals(this.GetPipelineState(), "Off") || String.Equals(this.GetPipelineState(), "Connected"))
                {
                    task = baseClass.pairSensors();
                }
                else if(String.Equals(this.GetPipelineState(),"Armed"))
                {
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the pair)");
                    // The state was just seen as Armed, so the state check inside ResetPipeline
                    // passes and the reset goes ahead before pairing starts.
                    this.ResetPipeline();
                    task = baseClass.pairSensors();
                }
            }
            else
            {
                BaseNotValidated();
            }

            return task;
        }
        
        /// <summary>
        /// Follows the same state rules and null result as PairSensor(), but passes the pair number
        /// to the base and prints a message before pairing from Off or Connected.
        /// </summary>
        public Task<bool> PairSensor(int pairnumber)
        {
            Task<bool>? task = null;

            if (baseClass.isValidated)
            {
                if (String.Equals(this.GetPipelineState(), "Off") || String.Equals(this.GetPipelineState(), "Connected"))
                {
                    Console.WriteLine("Aero Calling Pair Operation...");
                    task = baseClass.pairSensors(pairnumber);
                }
                else if (String.Equals(this.GetPipelineState(), "Armed"))
                {
                    Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the pair)");
                    this.ResetPipeline();
                    task = baseClass.pairSensors(pairnumber);
                }
            }
            else
            {
                BaseNotValidated();
            }

            return task;
        }

        public bool CheckPairStatus()
        {
            // Reads the base's pairing flag directly; CancelPair uses it to decide whether to
            // cancel.
            return baseClass.pairing;
        }

        /// <summary>
        /// It is async void, so callers get no Task and the method returns to them at the await;
        /// when the pairing flag is false it does nothing.
        /// </summary>
        public async void CancelPair()
        {
            if (CheckPairStatus() == true)
            {
                await baseClass.cancelPair();
            }
        }

        public int GetSensorPairNumber(int sensorNum)
        {
            return baseClass.GetSensorPairNumber(sensorNum);
        }

        /// <summary>
        /// Gives false without touching the base when the base is not validated, and otherwise
        /// returns the base's own result.
        /// </summary>
        public bool SelectAllSensors()
        {
            if (baseClass.isValidated)
            {
                return baseClass.SelectAllSensors();
            }
            else
            {
                BaseNotValidated();
                return false;
            }
        }

        public void SelectSensor(int sensorNum)
        {
            if (baseClass.isValidated)
            {
                baseClass.selectSensor(sensorNum);
            }
            else
            {
                BaseNotValidated();
            }
        }

        public SensorTrignoRf GetSensorObject(int sensorNo)
        {
            return baseClass.ListSensorObj(sensorNo);
        }

        public Dictionary<string,string>[] GetSensorChannelInfo(int sensorNo)
        {
            return baseClass.GetSensorChannelInfo(sensorNo);
        }

        public string GetCurrentSensorMode(int sensorNo)
        {
            return baseClass.GetCurrentSensorMode(sensorNo);
        }

        public List<string> GetAllSampleModes()
        {
            return baseClass.getSampleMode();
        }

        /// <summary>
        /// Unlike pairing, this does not check validation. In any state other than Off, Connected
        /// or Armed (such as Running) it does nothing and prints nothing.
        /// </summary>
        public void SetSampleMode(int componentNum, string sampleMode)
        {
            if (String.Equals(this.GetPipelineState(), "Off") || String.Equals(this.GetPipelineState(), "Connected"))
            {
                baseClass.setSampleMode(componentNum,sampleMode);
            }
            else if (String.Equals(this.GetPipelineState(), "Armed"))
            {
                Console.WriteLine("Aero Warning: Pipeline state transitioning from Armed to Connected (to initiate the mode change)");
                this.ResetPipeline();
                baseClass.setSampleMode(componentNum, sampleMode);
            }
        }

        public string[] GetSensorNames()
        {
            return baseClass.ListSensors();
        }

        public string[] AvailableSensorModes(int sensorSelected)
        {
            return (baseClass.ListSensorModes(sensorSelected));
        }


        public void SetTrigger(bool isEnabled, byte channel, bool is5Volts, bool isRisingEdge, byte triggerType)
        {
            baseClass.SetTrigger(isEnabled, channel, is5Volts, isRisingEdge, triggerType);
        }

        public void SetSyncOutput(bool isEnabled, byte channel, bool is5Volts, uint frequency)
        {
            baseClass.SetSyncOutput(isEnabled, channel, is5Volts, frequency);
        }

        public void Configure()
        {
            // Uses raw data with a frame throughput of 2, which leaves the transform set list
            // empty.
            Configure(CreateTransform("raw"), 2);
        }

        public void Configure(Transform newTransform, int frameThroughput)
        {
            selectedTransforms = new List<TransformSet>();
            // A raw-data transform adds no set, so the base gets an empty list. Any other
            // transform, such as WindowedRMS, is applied to every channel of every component in
            // sensorList.
            if (newTransform is not TransformRawData)
            {
                selectedTransforms.Add(new TransformSet(sensorList.SelectMany(c => c.Chans).ToList(), newTransform));
            }
            baseClass.Configure(selectedTransforms, frameThroughput);
        }
          
        /// <summary>
        /// Builds an index for every scanned sensor: with 3 scanned sensors idx is [0, 1, 2]. It
        /// then configures them all with raw data, a throughput of 2 and the given trigger flags.
        /// </summary>
        public void Configure(bool startTrigger = false, bool stopTrigger = false)
        {
            Console.WriteLine("Aero - Configure (Start Trigger = " + startTrigger + "; Stop Trigger = " + stopTrigger + ")");
            selectedTransforms = new List<TransformSet>();
            Transform newTransform = CreateTransform("raw");
            List<int> idx = new List<int>();
            for (int i = 0; i < baseClass.GetScannedSensorCount(); i++)
            {
                idx.Add(i);
            }
            Configure(idx, newTransform, 2, startTrigger, stopTrigger);
        }

        /// <summary>
        /// Builds the transform list the same way as the two-argument overload, but also passes the
        /// chosen sensor indices and the start and stop trigger flags to the base.
        /// </summary>
        public void Configure(List<int> index, Transform newTransform, int frameThroughput, bool startTrigger = false, bool stopTrigger = false)
        {
            selectedTransforms = new List<TransformSet>();
            if (newTransform is not TransformRawData)
            {
                selectedTransforms.Add(new TransformSet(sensorList.SelectMany(c => c.Chans).ToList(), newTransform));
            }
            baseClass.Configure(index, selectedTransforms, frameThroughput, startTrigger, stopTrigger);
        }

        public bool IsPipelineConfigured()
        {
            return baseClass.pipelineConfigured;
        }

        /// <summary>
        /// Collection starts only when the base is validated and the pipeline is Armed; in any
        /// other state it only prints a warning. ytdata is passed to the base.
        /// </summary>
        public void Start(bool ytdata=false)
        {
            if (baseClass.isValidated)
            {
                if (String.Equals(this.GetPipelineState(), "Armed")) {
                    baseClass.Start(ytdata);
                }
                else
                {
                    Console.WriteLine("Aero Warning: SolmeLix pipeline cannot run start command from " + this.GetPipelineState() + " state. Pipeline must be in the Armed state to start collection.");
                }
            }
            else
            {
                BaseNotValidated();
            }
        }

        /// <summary>
        /// Passes false to the base's StopData and only when Running; the obsolete StopData()
        /// passes true and skips the state check.
        /// </summary>
        public void Stop()
        {
            if (String.Equals(this.GetPipelineState(), "Running")) { 
                baseClass.StopData(false);
            }
            else
            {
                Console.WriteLine("Aero Warning: SolmeLix pipeline cannot run stop command from " + this.GetPipelineState() + " state. Pipeline must be in the Running state to stop collection.");
            }
        }

        /// <summary>
        /// Works only from Armed and is also used by PairSensor and SetSampleMode to get back to
        /// Connected; from any other state it only prints a warning.
        /// </summary>
        public void ResetPipeline()
        {
            if (String.Equals(this.GetPipelineState(), "Armed"))
            {
                baseClass.ResetPipeline();
            }
            else
            {
                Console.WriteLine("Aero Warning: SolmeLix pipeline cannot reset pipeline from " + this.GetPipelineState() + " state. Pipeline must be in the Armed state to reset to the connected state.");
            }
        }

        public bool CheckDataQueue()
        {
            return baseClass.CheckDataQueue();
        }

        public bool CheckYTDataQueue()
        {
            return baseClass.CheckYTDataQueue();
        }

        public Dictionary<Guid, List<double>> PollData()
        {
            // Keyed by Guid; PollDataByString returns the same kind of result keyed by string.
            return baseClass.PollData();
        }
        public Dictionary<string, List<double>> PollDataByString()
        {
            return baseClass.PollDataByString();
        }

        public Dictionary<Guid, List<(double TimeValue, double DataValue)>> PollYTData()
        {
            // Each entry is a list of (TimeValue, DataValue) tuples rather than bare values; the
            // ByString variant below keys them by string.
            return baseClass.PollYTData();
        }

        public Dictionary<string, List<(double TimeValue, double DataValue)>> PollYTDataByString()
        {
            return baseClass.PollYTDataByString();
        }

        public void SetAnalogInputChannel(byte channelIndex, string channelName, byte inputRange)
        {
            // Passes the channel index, name and input range byte to the base;
            // ApplyAnalogInputSettings is a separate call.
            baseClass.SetAnalogInputChannel(channelIndex, channelName, inputRange);
        }

        public void SetAnalogInputConfig(byte numChannels, bool isMicEnabled)
        {
            baseClass.SetAnalogInputConfig(numChannels, isMicEnabled);
        }

        public void ApplyAnalogInputSettings()
        {
            baseClass.ApplyAnalogInputSettings();
        }

        public string GetAnalogInputSettings()
        {
            return baseClass.GetAnalogInputSettings();
        }

        #endregion Base Commands

        #region System State
        
        /// <summary>
        /// Returns the name of the Pipeline.ProcessState value, so the string comparisons across
        /// this class depend on those member names, such as "Armed" and "Running".
        /// </summary>
        public string GetPipelineState()
        {
            return baseClass.GetPipelineState().ToString();
        }

        public bool IsReadyToStartStream()
        {
            Pipeline.ProcessState ps = baseClass.GetPipelineState();
            // Needs at least one scanned RF sensor and a Connected or Armed state. With zero
            // sensors it returns false whatever the state, and a Running pipeline also gives
            // false.
            return baseClass.GetTrignoRfSensors().Length > 0 && (ps == Pipeline.ProcessState.Connected || ps == Pipeline.ProcessState.Armed);
        }

        public bool IsWaitingForStartTrigger()
        {
            // Reads the base's flag directly; there is no matching setter in this class.
            return baseClass.waitingForStartTrigger;
        }

        public bool IsWaitingForStopTrigger()
        {
            return baseClass.waitingForStopTrigger;
        }

        public int GetFrameCount()
        {
            return baseClass.FrameCount;
        }

        public int GetTotalPackets()
        {
            return baseClass.GetTotalPackets();
        }

        #endregion System State

        #region Various Helper Functions

        private void BaseNotValidated()
        {
            // The only effect of a failed validation check is this console line; the guarded call
            // then does nothing or returns false or null.
            Console.WriteLine("Aero Error: Base not validated; Make sure your key/ license strings are correct");
        }

        public Transform CreateTransform(string type)
        {
            // Lower-casing makes the match case-insensitive, so "RMS" gives WindowedRMS. A null
            // type throws NullReferenceException here.
            type = type.ToLowerInvariant();
            Transform transform;
            switch (type)
            {
                case "raw": transform = new TransformRawData(); break;
                case "rms": transform = new WindowedRMS(); break;
                // Any unknown name falls back to raw data, so a misspelled type leaves the
                // transform set list empty after Configure.
                default: transform = new TransformRawData(); break;
            }
            return transform;
        }

        public string GetAPIUnitsEnumString(int i)
        {
            // Casts the int straight to Units; a value with no matching member gives its number as
            // a string, such as "99".
            return ((Units)i).ToString();
        }

        public string GetAPIChannelTypeEnumString(int i)
        {
            // Uses the same cast and ToString as above, applied to the ChannelTypes enum.
            return ((ChannelTypes)i).ToString();
        }

        #endregion Various Helper Functions

        #region API1 Stubs
        //Old Simulation API commands
        [Obsolete]
        public void StopDataSim()
        {
        }

        [Obsolete]
        public void AddSimComponent(SensorSim component)
        {
        }

        [Obsolete]
        public void StreamSim()
        {
        }

        [Obsolete]
        public List<List<double>> GetSimData()
        {
            // Always returns null, so callers must not iterate the result.
            return null;
        }

        [Obsolete]
        public bool CheckStreamStatus()
        {
            // Always returns false, whatever the stream is doing.
            return false;
        }

        [Obsolete]
        public List<string> GetSimFrequencies()
        {
            return null;
        }

        // Misspelled predecessor of AvailableSensorModes; kept for compatibility
        [Obsolete]
        public string[] AvailibleSensorModes(int sensorSelected)
        {
            Console.WriteLine("Warning: AeroPy.AvailibleSensorModes(int sensorSelected) method is deprecated; Use the AeroPy.AvailableSensorModes(int sensorSelected) method");
            // Prints the deprecation warning and then gives the same result as
            // AvailableSensorModes.
            return baseClass.ListSensorModes(sensorSelected);
        }

        // Renamed ConnectSensors to SelectAllSensors; and tagged with it Obsolete
        [Obsolete]
        public bool ConnectSensors()
        {
            Console.WriteLine("Warning: AeroPy.ConnectSensors method is deprecated; Use the AeroPy.SelectAllSensors() method");
            // Unlike SelectAllSensors, this skips the validation check and calls the base
            // directly.
            return baseClass.SelectAllSensors();
        }

        // Renamed SelectSensors to SelectSensor 
        [Obsolete]
        public void SelectSensors(int sensorNum)
        {
            Console.WriteLine("Warning: AeroPy.SelectSensors method is deprecated; Use the AeroPy.SelectSensor(int sensorNum) method");
            // Unlike SelectSensor, this skips the validation check.
            baseClass.selectSensor(sensorNum);
        }

        // Mixed configure-and-start method; separate Configure and Start steps are preferred.
        [Obsolete]
        public void StreamData(List<int> index, Transform newTransform, int frameThroughput)
        {
            // Configures the chosen sensors without triggers and then calls Start(false), which
            // only starts collection if the pipeline is Armed at that point.
            Console.WriteLine("Warning: AeroPy.StreamData() method is deprecated; Use the AeroPy.ConfigureIO() + AeroPy.Start() methods instead");
            selectedTransforms = new List<TransformSet>();
            if (newTransform is not TransformRawData)
            {
                selectedTransforms.Add(new TransformSet(sensorList.SelectMany(c => c.Chans).ToList(), newTransform));
            }
            
            baseClass.Configure(index, selectedTransforms, frameThroughput, false, false);
            Start(false);
        }

        // Renamed "StopData" to "Stop" to be more consistent with the API structure
        [Obsolete]
        public void StopData()
        {
            Console.WriteLine("Warning: AeroPy.StopData() method is deprecated; Use the AeroPy.Stop() method instead");
            // Passes true to the base and runs whatever the pipeline state is, unlike Stop.
            baseClass.StopData(true);
        }

        // These two methods are unsupported in the current API version; they only print a warning.
        [Obsolete]
        public void StreamOn(int[] sensorOn)
        {
            // Prints the warning and ignores sensorOn; nothing is sent to the base.
            Console.WriteLine("Warning: AeroPy.StreamOn() method is deprecated");
        }

        [Obsolete]
        public void StreamOff(int[] sensorOff)
        {
            // Prints the warning and ignores sensorOff.
            Console.WriteLine("Warning: AeroPy.StreamOff() method is deprecated");
        }

        // Exists for some legacy support; stubbed here with a warning
        [Obsolete]
        public void InitSensors()
        {
            Console.WriteLine("Warning: AeroPy.InitSensors() method is deprecated");
        }

        [Obsolete]
        public void SetDataLog(bool dataSave)
        {
            // Still forwarded to the base, so data logging set here takes effect even though the
            // method is marked obsolete.
            baseClass.setDataLog(dataSave);
        }

        [Obsolete]
        public bool GetDataLog()
        {
            return (baseClass.getDataLog());
        }

        [Obsolete]
        public void SetOutputDir(string outputDir)
        {
            // Forwards the directory string unchanged; no check is made here.
            baseClass.setOutputDir(outputDir);
        }

        [Obsolete]
        public string GetOutputDir()
        {
            return baseClass.getOutputDir();
        }

        [Obsolete]
        public void ValidateBase(string key, string license, string dataType)
        {
            //dataType was dropped in API 2.0; it just is ignored; validation is now all or none.
            baseClass.ValidateBase(key,license);
        }

        [Obsolete]
        public void AddSensortoList(SensorTrignoRf SelectedSensor)
        {
            // The only way to add to sensorList, and so the only way a non-raw transform gets any
            // channels.
            sensorList.Add(SelectedSensor);
        }

        [Obsolete]
        public void ClearSensorList()
        {
            // After this, non-raw transforms built by Configure cover no channels until sensors
            // are added again.
            sensorList.Clear();
        }

        #endregion API1 Stubs
    }
}
