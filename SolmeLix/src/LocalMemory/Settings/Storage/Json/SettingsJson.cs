using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Settings.Storage.Models;
using System;

namespace SolmeLix.LocalMemory.Settings.Storage.Json
{
    // Converter for reading any version of BaseMemorySettings
    internal class BaseMemorySettingsJsonConverter : VersionedJsonReadConverter<BaseMemorySettingsModel>
    {
        /// <summary>
        /// Every version that is still readable needs a case here; a file with any other version
        /// number throws.
        /// </summary>
        protected override VersionedJsonModel<BaseMemorySettingsModel> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new BaseMemorySettingsV1();
                case 2:
                    return new BaseMemorySettingsV2();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }

    // V1 of BaseMemorySettings
    internal class BaseMemorySettingsV1 : VersionedJsonModel<BaseMemorySettingsModel>
    {
        /// <summary>
        /// This number has to match the case in the converter that creates this class.
        /// </summary>
        private static readonly int VERSION = 1;

        public BaseMemorySettingsV1()
            : base(VERSION)
        {

        }
        /// <param name="isBaseMemoryEnabled">Flag indicating if isBaseMemoryEnabled is enabled</param>
        public BaseMemorySettingsV1(bool isBaseMemoryEnabled)
            : this()
        {
            this.IsBaseMemoryEnabled = isBaseMemoryEnabled;
        }

        /// <summary>
        /// Flag indicating if isBaseMemoryEnabled is enabled
        /// </summary>
        public bool IsBaseMemoryEnabled { get; set; }

        /// <summary>
        /// A V1 file never had a read-only flag, so the upgrade sets it to false and then goes
        /// through V2. A chained upgrade keeps only one conversion to the latest model.
        /// </summary>
        internal override BaseMemorySettingsModel ConvertToLatestModelVersion()
        {
            return new BaseMemorySettingsV2(IsBaseMemoryEnabled, false).ConvertToLatestModelVersion();
        }
    }

    // V2 of BaseMemorySettings
    internal class BaseMemorySettingsV2 : VersionedJsonModel<BaseMemorySettingsModel>
    {
        /// <summary>
        /// This number has to match the case in the converter that creates this class.
        /// </summary>
        private static readonly int VERSION = 2;

        public BaseMemorySettingsV2()
            : base(VERSION)
        {

        }
        /// <param name="isBaseMemoryEnabled">Flag indicating if isBaseMemoryEnabled is enabled</param>
        /// <param name="isBaseMemoryReadOnly">Flag indicating if isBaseMemoryReadOnly is enabled</param>
        public BaseMemorySettingsV2(bool isBaseMemoryEnabled, bool isBaseMemoryReadOnly)
            : this()
        {
            this.IsBaseMemoryEnabled = isBaseMemoryEnabled;
            this.IsBaseMemoryReadOnly = isBaseMemoryReadOnly;
        }

        /// <summary>
        /// Flag indicating if isBaseMemoryEnabled is enabled
        /// </summary>
        public bool IsBaseMemoryEnabled { get; set; }

        /// <summary>
        /// Flag indicating if isBaseMemoryReadOnly is enabled
        /// </summary>
        public bool IsBaseMemoryReadOnly { get; set; }

        /// <summary>
        /// V2 is the latest version here, so its conversion is the last step of every upgrade
        /// chain.
        /// </summary>
        internal override BaseMemorySettingsModel ConvertToLatestModelVersion()
        {
            return new BaseMemorySettingsModel(IsBaseMemoryEnabled, IsBaseMemoryReadOnly);
        }
    }
}
