// Stand-in for the Portable.Licensing package, which no registry serves. Holds only what
// SolmeLix.Licensing.Licensing calls: License.Load reads the plain XML licence text (root
// <License> with <Type> and <Expiration>), and Validate() builds the chain
// ExpirationDate().When(..).And().Signature(key).AssertValidLicense(). The expiry step is checked
// for real against DateTime.Now. No signature verifier is served here, so the signature step
// always reports a failure: every licence is refused.
using System.Globalization;
using System.Xml.Linq;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial,
        Standard
    }

    /// <summary>
    /// A licence read from its XML text.
    /// </summary>
    public class License
    {
        public LicenseType Type { get; private set; }

        /// <summary>
        /// End of validity; DateTime.MaxValue when the licence names none.
        /// </summary>
        public DateTime Expiration { get; private set; }

        /// <summary>
        /// Parses the licence text; throws when it is no licence XML.
        /// </summary>
        public static License Load(string xml)
        {
            var root = XElement.Parse(xml);
            var expiration = (string)root.Element("Expiration");

            return new License
            {
                Type = Enum.Parse<LicenseType>((string)root.Element("Type")),
                Expiration = expiration == null ? DateTime.MaxValue : DateTime.Parse(expiration, CultureInfo.InvariantCulture)
            };
        }

        public ValidationChain Validate() => new ValidationChain(this);
    }
}

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
        string HowToResolve { get; }
    }

    public class LicenseExpiredValidationFailure : IValidationFailure
    {
        public string Message => "Licence has expired";
        public string HowToResolve => "Obtain a licence that has not expired";
    }

    public class InvalidSignatureValidationFailure : IValidationFailure
    {
        public string Message => "Licence signature is invalid";
        public string HowToResolve => "Use a valid, signed licence file";
    }

    /// <summary>
    /// The validation steps, run in order by AssertValidLicense; When limits the step before it.
    /// </summary>
    public class ValidationChain
    {
        private readonly License mLicense;
        private readonly List<(Func<License, IValidationFailure> Check, Func<License, bool> When)> mSteps = [];

        internal ValidationChain(License license)
        {
            mLicense = license;
        }

        public ValidationChain ExpirationDate()
        {
            mSteps.Add((l => l.Expiration > DateTime.Now ? null : new LicenseExpiredValidationFailure(), l => true));
            return this;
        }

        public ValidationChain When(Func<License, bool> predicate)
        {
            mSteps[^1] = (mSteps[^1].Check, predicate);
            return this;
        }

        public ValidationChain And() => this;

        /// <summary>
        /// The signature cannot be verified here, so this step always fails.
        /// </summary>
        public ValidationChain Signature(string publicKey)
        {
            mSteps.Add((l => new InvalidSignatureValidationFailure(), l => true));
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            foreach (var step in mSteps)
            {
                var failure = step.When(mLicense) ? step.Check(mLicense) : null;
                if (failure != null)
                {
                    yield return failure;
                }
            }
        }
    }
}
