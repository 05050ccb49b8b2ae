using System;

namespace SolmeLix.EvrelixDevices
{
    /// <summary>
    /// API generic source of Evrelix device configurations.  Switches between USB and Bluetooth communication mechanisms
    /// </summary>
    public class DeviceSourcePortable : DeviceSource
    {
        /// <summary>
        /// Create DeviceSource object with license and key. The license and key are created
        /// by Evrelix and are associated with the compatible version of FW and API, only use
        /// license keys provided by Evrelix.
        ///
        /// Note: Construction will fail if the license and key do not validate
        /// </summary>
        /// <param name="key">License key from Evrelix used to access the API</param>
        /// <param name="license">License file from Evrelix used to access the API</param>
        public DeviceSourcePortable(string key, string license) : base(key, license)
        {
        }

        /// <summary>
        /// Constructs the Evrelix Device instance for the appropriate sensor type.  Must be called before scan for sensors attempts.
        /// </summary>
        /// <param name="type">Wired or Wireless</param>
        /// <param name="uniquePipelineIdentifier"> use EvrelixPipelineName field, will be used to verify license assiciated with the class</param>
        /// <returns>evrelix device object that can read data from the system</returns>
        public override IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier = "Evrelix Pipeline")
        {
            // Re-checks the licence, so changing License or Key after construction is still
            // caught.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
                throw new Exceptions.PipelineException("Error, product not licensed.");

            IEvrelixDevice device = new EvrelixDevice(new []{type}, uniquePipelineIdentifier)
            {
                // Copies the licence and key onto the device for its own checks.
                Key = Key,
                License = License
            };
            return device;
        }

        /// <summary>
        /// Constructs the Evrelix Device instance for the appropriate sensor types.  Must be called before scan for sensors attempts.
        /// </summary>
        /// <param name="types">Array of available connection types to use, primarily for iOS where both USB and Bluetooth LE is available</param>
        /// <param name="uniquePipelineIdentifier"> use EvrelixPipelineName field, will be used to verify license assiciated with the class</param>
        /// <returns>IEvrelixDevice object that can read data from the system</returns>
        public override IEvrelixDevice GetDataSource(SourceType[] types, string uniquePipelineIdentifier = "Evrelix Pipeline")
        {
            // The device keeps the types in the order given; a Bluetooth entry sets its adapter
            // template.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
                throw new Exceptions.PipelineException("Error, product not licensed.");

            IEvrelixDevice device = new EvrelixDevice(types, uniquePipelineIdentifier)
            {
                Key = Key,
                License = License
            };

            return device;
        }
    }
}
