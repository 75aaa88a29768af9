/*
 * Tests licence keys and the licence manager. A key is base64url JSON, a dot, then a base64url RSA
 * signature made with SHA-256 and PKCS#1 padding. MakeKey signs with a key pair made for each test
 * run, so a validator only accepts these keys when it is given that pair's public key as PEM. The
 * default validator must refuse them. The manager tests then check the free limits, the Pro limits
 * after SetLicense, and the return to Free after ClearLicense.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Snipper.Domain.Features;
using Snipper.Domain.Models;
using Snipper.Domain.Services;

namespace Snipper.Domain.Tests
{
    public class LicenseTests
    {
        // Each run makes its own key pair, so no key signed for the product exists in the tests.
        private readonly RSA _signer = RSA.Create(2048);

        /// <summary>
        /// The signature covers the UTF-8 bytes of the encoded payload text, not the raw JSON, so
        /// the validator must check it against the part before the dot exactly as it appears.
        /// </summary>
        private string MakeKey(string payloadJson)
        {
            var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payloadJson));
            var signature = _signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return payload + "." + Base64Url.EncodeToString(signature);
        }

        [Fact]
        public void EmbeddedKeyRefusesKeysItDidNotSign()
        {
            var validator = new LicenseValidator();

            // The default constructor's own public key did not sign this key, so the key is
            // refused even though its payload is valid, and info is left null.
            Assert.False(validator.TryValidateLicenseKey(MakeKey("""{"id":"L-1","dl":3,"t":"pro"}"""), out var info));
            Assert.Null(info);
            // A key that is only whitespace is refused as well.
            Assert.False(validator.TryValidateLicenseKey("  ", out _));
        }

        [Fact]
        public void SignedKeyYieldsItsLicenseInfo()
        {
            var validator = new LicenseValidator(_signer.ExportSubjectPublicKeyInfoPem());

            Assert.True(validator.TryValidateLicenseKey(MakeKey("""{"id":"L-1","dl":3,"t":"pro"}"""), out var info));
            Assert.Equal(("L-1", 3, "pro"), (info!.LicenseId, info.DeviceLimit, info.LicenseType));
        }

        [Fact]
        public void TamperedMalformedOrIncompleteKeysAreRefused()
        {
            var validator = new LicenseValidator(_signer.ExportSubjectPublicKeyInfoPem());
            var key = MakeKey("""{"id":"L-1","dl":3,"t":"pro"}""");
            // Changes the second-to-last character, which lies in the signature, to 'B' or to 'A',
            // so the character always differs from before and the signature no longer matches.
            var tampered = key[..^2] + (key[^2] == 'A' ? "B" : "A") + key[^1];

            Assert.False(validator.TryValidateLicenseKey(tampered, out _));
            // Without the dot the key cannot be split into payload and signature.
            Assert.False(validator.TryValidateLicenseKey(key.Replace(".", ""), out _));
            // Correctly signed, but a device limit of 0 in the payload is still refused.
            Assert.False(validator.TryValidateLicenseKey(MakeKey("""{"id":"L-1","dl":0,"t":"pro"}"""), out _));
        }

        [Fact]
        public void ManagerGivesFreeLimitsUntilALicenseIsSet()
        {
            var manager = new LicenseManager();
            var changes = 0;
            manager.StateChanged += () => changes++;

            // Before any licence is set the manager reports the free edition: the
            // stored-screenshot limit from EditionPolicy, two ghost-tray screenshots, and all
            // three Pro features off.
            Assert.Equal((EditionPolicy.MaxRecentScreenshots, 2, false, false, false, "Free"),
                (manager.MaxStoredScreenshots, manager.MaxGhostTrayScreenshots, manager.IsLiveCaptureEnabled,
                 manager.IsInverseBlurEnabled, manager.IsPrivacyBlurEnabled, manager.LicenseStatusText));

            manager.SetLicense(new LicenseInfo { LicenseId = "L-1", LicenseType = "pro", DeviceLimit = 3 });
            // SetLicense raises StateChanged once.
            Assert.Equal(1, changes);
            Assert.Equal((10, 5, true, true, true, "Pro active"),
                (manager.MaxStoredScreenshots, manager.MaxGhostTrayScreenshots, manager.IsLiveCaptureEnabled,
                 manager.IsInverseBlurEnabled, manager.IsPrivacyBlurEnabled, manager.LicenseStatusText));

            // ClearLicense takes the manager back to the free edition.
            manager.ClearLicense();
            Assert.False(manager.IsPro);
            Assert.Equal("Free", manager.LicenseStatusText);
        }
    }
}
