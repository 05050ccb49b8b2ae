/*
 * Holds fixed firmware version tables for Link, Centro and Lite hardware, plus helpers that parse
 * hex "major-minor" strings to compare versions. Each nested group has one method returning every
 * known version and one returning only the newest, both building a fresh list on each call around
 * shared static readonly instances. CheckOutOfDateFirmware compares two pipe-separated version
 * strings part by part, and CheckAnalogOutCompatible inspects the fifth part of such a string.
 */
namespace SolmeLix.DataSources
{
    public static class FirmwareVersions
    {
        /// <summary>
        /// Has no members; it only gives the three version types below a common base type.
        /// </summary>
        public class FirmwareVersion
        {
            
        }

        public class LinkFirmwareVersions
        {
            public class LinkFirmwareVersion : FirmwareVersion
            {
                /// <summary>
                /// Held in "major-minor" form, such as "02-18", and returned unchanged by ToString.
                /// </summary>
                public string version;

                public override string ToString()
                {
                    return version;
                }
            }

            /// <summary>
            /// Lists versions oldest first; the list is new on each call, so callers may change it
            /// without affecting the table, though its entries are the shared static instances.
            /// </summary>
            public static System.Collections.Generic.List<LinkFirmwareVersion> GetLinkFirmwareVersions()
            {
                var LinkFirmwareVersions = new System.Collections.Generic.List<LinkFirmwareVersion>()
                {
                    LinkFwVersion2_11,
                    LinkFwVersion2_16,
                    LinkFwVersion2_17,
                    LinkFwVersion2_18
                };

                return LinkFirmwareVersions;
            }

            /// <summary>
            /// Holds only the newest entry of the full list above.
            /// </summary>
            public static System.Collections.Generic.List<LinkFirmwareVersion> GetAvailableLinkFirmwareVersions()
            {
                var LinkFirmwareVersions = new System.Collections.Generic.List<LinkFirmwareVersion>()
                {
                    LinkFwVersion2_18
                };

                return LinkFirmwareVersions;
            }

            /// <summary>
            /// Static field initializers run before these fields are first read, so the lists built
            /// above never contain null even though the fields are declared after the methods.
            /// </summary>
            private static readonly LinkFirmwareVersion LinkFwVersion2_11 = new LinkFirmwareVersion
            {
                version = "02-11"
            };

            private static readonly LinkFirmwareVersion LinkFwVersion2_16 = new LinkFirmwareVersion
            {
                version = "02-16"
            };

            private static readonly LinkFirmwareVersion LinkFwVersion2_17 = new LinkFirmwareVersion
            {
                version = "02-17"
            };

            private static readonly LinkFirmwareVersion LinkFwVersion2_18 = new LinkFirmwareVersion
            {
                version = "02-18"
            };
        }

        public class CentroFirmwareVersions
        {
            public class CentroFirmwareVersionSet : FirmwareVersion
            {
                /// <summary>
                /// Each of the three parts is a separate "major-minor" string; ToString returns
                /// only SOM.
                /// </summary>
                public string SOM;
                public string Radio;
                public string DAIO;

                public override string ToString()
                {
                    return SOM;
                }
            }


            public static System.Collections.Generic.List<CentroFirmwareVersionSet> GetCentroFirmwareVersionSets()
            {
                var CentroFirmwareVersions = new System.Collections.Generic.List<CentroFirmwareVersionSet>()
                {
                    CentroFwVersion6_3,
                    CentroFwVersion6_5,
                    CentroFwVersion6_6
                };

                return CentroFirmwareVersions;
            }

            /// <summary>
            /// Returns only the newest set, 06-06, from the full list.
            /// </summary>
            public static System.Collections.Generic.List<CentroFirmwareVersionSet>
                GetAvailableCentroFirmwareVersionSets()
            {
                var CentroFirmwareVersions = new System.Collections.Generic.List<CentroFirmwareVersionSet>()
                {
                    CentroFwVersion6_6
                };
                
                return CentroFirmwareVersions;
            }

            private static readonly CentroFirmwareVersionSet CentroFwVersion6_3 = new CentroFirmwareVersionSet
            {
                SOM = "06-03",
                Radio = "05-05",
                DAIO = "05-06"
            };

            private static readonly CentroFirmwareVersionSet CentroFwVersion6_5 = new CentroFirmwareVersionSet
            {
                SOM = "06-05",
                Radio = "05-07",
                DAIO = "05-08"
            };

            private static readonly  CentroFirmwareVersionSet CentroFwVersion6_6 = new CentroFirmwareVersionSet
            {
                SOM = "06-06",
                Radio = "05-08",
                DAIO = "05-09"
            };
        }

        public class LiteFirmwareVersions
        {
            public class LiteFirmwareVersion : FirmwareVersion
            {
                public string version;

                public override string ToString()
                {
                    return version;
                }

            }

            public static System.Collections.Generic.List<LiteFirmwareVersion> GetLiteFirmwareVersions()
            {
                var LiteFirmwareVersions = new System.Collections.Generic.List<LiteFirmwareVersion>()
                {
                    LiteFwVersion2_02,
                    LiteFwVersion2_04
                };
                return LiteFirmwareVersions;
            }

            public static System.Collections.Generic.List<LiteFirmwareVersion> GetAvailableLiteFirmwareVersions()
            {
                var LiteFirmwareVersions = new System.Collections.Generic.List<LiteFirmwareVersion>()
                {
                    LiteFwVersion2_04
                };
                
                return LiteFirmwareVersions;
            }

            private static readonly LiteFirmwareVersion LiteFwVersion2_02 = new LiteFirmwareVersion
            {
                version = "02-02"
            };

            private static readonly LiteFirmwareVersion LiteFwVersion2_04 = new LiteFirmwareVersion
            {
                version = "02-04"
            };
        }

        /// <summary>
        /// Both strings have spaces removed, are split on '|', and each part is split on '-' with
        /// both halves parsed as hex; only the first two fields of a part are read. Example: latest
        /// "29-19 | 15-06", test "29-1A|15-06" gives 0x1A=26 &gt;= 0x19=25, then an equal part, so
        /// true; test "29-18|15-06" gives 24 &lt; 25, so false.
        /// </summary>
        public static bool CheckOutOfDateFirmware(string latest, string test)
        {
            test = test.Replace(" ", "");
            var testVersions = test.Split('|');

            latest = latest.Replace(" ", "");
            var latestVersions = latest.Split('|');

            // Loops over latest's parts only: extra parts in test are ignored, while a test with
            // fewer parts throws IndexOutOfRangeException, and text that isn't hex throws
            // FormatException.
            for (int i = 0; i < latestVersions.Length; i++)
            {
                var testVersion = testVersions[i].Split('-');
                var testMajor = int.Parse(testVersion[0], System.Globalization.NumberStyles.HexNumber);
                var testMinor = int.Parse(testVersion[1], System.Globalization.NumberStyles.HexNumber);

                var latestVersion = latestVersions[i].Split('-');
                var latestMajor = int.Parse(latestVersion[0], System.Globalization.NumberStyles.HexNumber);
                var latestMinor = int.Parse(latestVersion[1], System.Globalization.NumberStyles.HexNumber);

                // Any major difference fails, even a higher one: test "30-00" against "29-19"
                // returns false.
                if (testMajor != latestMajor)
                {
                    return false;
                }

                // Only a lower minor fails; a higher minor with the same major is accepted.
                if (testMinor < latestMinor)
                {
                    return false;
                }
            }
            return true;
        }
        // Defines the latest version for Evrelix hardware (for sensors that were built at Evrelix), splitting up the versions by how they are "born"
        public static string LegacyIM = "25-66";
        public static string Legacy = "30-18";
        public static string Avanti = "40-44";
        /// <summary>
        /// Four parts, in the order named on the right; CheckOutOfDateFirmware needs a test string
        /// with at least that many parts.
        /// </summary>
        public static string Base = "29-19 | 15-06 | 08-06 | 20-08"; // SOM | Radio | DAIO | capsense
        /// <summary>
        /// The trailing space and the spaces around '|' are stripped before parsing; the third
        /// field of the first part is never read by CheckOutOfDateFirmware.
        /// </summary>
        public static string Centro = "06-05-00 | 04-00 ";
        public static string Maize = "60-29";

        /// <summary>
        /// Reads the fifth '|'-separated part (index 4), so a string with fewer than five parts
        /// throws IndexOutOfRangeException. Returns false only when that part parses to major 0 and
        /// minor 0: "...|00-00" gives false, "...|01-00" gives true.
        /// </summary>
        public static bool CheckAnalogOutCompatible(string test)
        {
            test = test.Replace(" ", "");
            var testVersion = test.Split('|')[4].Split('-');
            var testMajor = int.Parse(testVersion[0], System.Globalization.NumberStyles.HexNumber);
            var testMinor = int.Parse(testVersion[1], System.Globalization.NumberStyles.HexNumber);

            if (testMajor == 0 && testMinor == 0) {
                return false;
            }

            return true;
        }

    }
}
