using System;
using SolmeLix.Utils;

namespace SolmeLix.EvrelixDevices
{
    /// <summary>
    /// Licence gate for device sources; every entry point checks the licence and key again.
    /// </summary>
    public class DeviceSource : IDeviceSource
    {
        public string License { get; set; }
        public string Key { get; set; }

        /// <summary>
        /// Create DeviceSource object with license and key. The license and key are created
        /// by Evrelix and are associated with the compatible version of FW and API, only use
        /// license keys provided by Evrelix.
        ///
        /// Note: Construction will fail if the license and key do not validate
        /// </summary>
        /// <param name="key">License key from Evrelix used to access the API</param>
        /// <param name="license">License file from Evrelix used to access the API</param>
        public DeviceSource(string key, string license)
        {
            Key = key;
            License = license;

            // A failed licence check throws, so no instance exists without a valid licence.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
                throw new Exceptions.PipelineException("Error, product not licensed.");
        }

        /// <summary>  Set the output stream for debug information - stream implementation created by user </summary>
        /// <param name="debugOptions">debug system implemented by user to receive API debug data</param>
        public void SetDebugOutputStream(Action<string, object[]> debugOptions)
        {
            // Sets a static trace sink, so it affects every instance.
            SolmeLix.Utils.ApiTrace.TraceImplementation = debugOptions;
        }

        /// <summary>
        /// Constructs the Evrelix Device instance for the appropriate sensor type.  Must be called before scan for sensors attempts.
        /// </summary>
        /// <param name="type">Wired or Wireless</param>
        /// <param name="uniquePipelineIdentifier"> use EvrelixPipelineName field, will be used to verify license assiciated with the class</param>
        /// <returns>evrelix device object that can read data from the system</returns>
        public virtual IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier)
        {
            // Checks the licence first, then always throws, because this base class builds no
            // source; subclasses override it.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
                throw new Exceptions.PipelineException("Error, product not licensed.");

            throw new Exception("Data source not implemented.");
        }

        /// <summary>
        /// Constructs the Evrelix Device instance for the appropriate sensor types.  Must be called before scan for sensors attempts.
        /// </summary>
        /// <param name="types">Array of available connection types to use, primarily for iOS where both USB and Bluetooth LE is available</param>
        /// <param name="uniquePipelineIdentifier"> use EvrelixPipelineName field, will be used to verify license assiciated with the class</param>
        /// <returns>evrelix device object that can read data from the system</returns>
        public virtual IEvrelixDevice GetDataSource(SourceType[] types, string uniquePipelineIdentifier)
        {
            // Same as the single-type overload: after the licence check it always throws.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
                throw new Exceptions.PipelineException("Error, product not licensed.");

            throw new Exception("Data source not implemented.");
        }
    }
}
