/*
 * Checks license text against a key with Portable.Licensing. The text is loaded, expiration is
 * checked only for trial licenses, and the signature is verified with the key; each reported
 * failure is traced through ApiTrace.
 */
using System;
using Portable.Licensing;
using Portable.Licensing.Validation;
using SolmeLix.Utils;
using static SolmeLix.Utils.ApiTrace;

namespace SolmeLix.Licensing
{
    static class Licensing
    {
        public static bool VerifyLicense(string l, string key)
        {
            try
            {
                var license = License.Load(l);

                if (l == null)
                {
                    return false;
                }

                if (key == "")
                {
                    return false;
                }

                // AssertValidLicense yields the failures; the flag below turns true on any one of
                // them, so a single failure makes the result false.
                var failures = license.Validate().ExpirationDate()
                                .When(li => li.Type == LicenseType.Trial).And().Signature(key).AssertValidLicense();

                bool nonce = false;

                foreach (var failure in failures)
                {
                    Message($"{failure.GetType().Name}: {failure.Message} - {failure.HowToResolve}");
                    nonce = true;
                }

                if (nonce)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // An exception during load or validation, such as malformed license text, also
                // counts as not licensed.
                return false;
            }
        }
    }
}
