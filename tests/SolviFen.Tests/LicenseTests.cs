/*
 * Checks how LicenseCodec signs and validates keys, how a key is imported, and how a stored
 * licence feeds into the trial. The static constructor makes one RSA key pair for the whole class.
 * Sign and Rejected wrap LicenseCodec with that pair, so each test varies only the device, the
 * dates and the key text. The last two tests touch the program's real licence file, so they run
 * inside a SavedStore.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SolviFen;
using Xunit;

namespace SolviFen.Tests
{
    /// <summary>
    /// Keys are signed with a key pair made here in memory; the embedded public key's private half
    /// is kept nowhere, so no key the program accepts is made.
    /// </summary>
    public class LicenseTests
    {
        private const string Device = "ASTP-0123-4567-89AB-CDEF";
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly string PrivateXml;
        private static readonly string PublicXml;

        static LicenseTests()
        {
            // PersistKeyInCsp false keeps the pair out of the machine's key container.
            // ToXmlString(true) exports the private parameters used for signing, and
            // ToXmlString(false) exports only the public ones used for validation.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
            {
                PrivateXml = rsa.ToXmlString(true);
                PublicXml = rsa.ToXmlString(false);
            }
        }

        private static string Sign(string device, DateTime? expires, DateTime issued)
        {
            return LicenseCodec.Sign(PrivateXml, device, "Столарија Дрво", expires, issued);
        }

        private static void Rejected(string message, string key, string device, DateTime now)
        {
            // Compares the whole message, so each reason for refusal must keep its own text.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(
                () => LicenseCodec.Validate(key, PublicXml, device, now)).Message);
        }

        [Fact]
        public void SignedKeyValidatesForItsDevice()
        {
            // The key still validates with a space before it, a newline after it and the device
            // code lowered. So Validate trims the key and compares devices without regard to case.
            // A null expiry gives a key that is still valid five years on.
            SignedLicense licence = LicenseCodec.Validate(" " + Sign(Device, Now.AddDays(10), Now) + "\n",
                PublicXml, Device.ToLowerInvariant(), Now.AddDays(1));
            Assert.Equal("Столарија Дрво", licence.Company);
            Assert.Equal(Now, licence.IssuedUtc);
            Assert.Equal(Now.AddDays(10), licence.ExpiresUtc);
            Assert.Null(LicenseCodec.Validate(Sign(Device, null, Now), PublicXml, Device, Now.AddYears(5)).ExpiresUtc);
        }

        [Fact]
        public void EachRejectionHasItsOwnMessage()
        {
            string key = Sign(Device, Now.AddDays(10), Now);
            // A key is three dot-separated parts. The middle part is Base64 of UTF-8 text that
            // contains the device code.
            string[] parts = key.Split('.');
            // A changed six-character prefix and an added fourth part both give the same message.
            Rejected("Клучот не е за PELNELIN Кроење.", "ASTKP2" + key.Substring(6), Device, Now);
            Rejected("Клучот не е за PELNELIN Кроење.", key + ".AAAA", Device, Now);
            Rejected("Клучот е нецелосен или оштетен.", parts[0] + ".%%%." + parts[2], Device, Now);
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
            // Swapping the device inside the payload without signing again fails the signature
            // check, even though the device passed in matches the edited payload.
            Rejected("Регистрацискиот потпис не е исправен.", parts[0] + "." +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace(Device, "ASTP-0123-4567-89AB-CDEE"))) +
                "." + parts[2], "ASTP-0123-4567-89AB-CDEE", Now);
            Rejected("Клучот не одговара на овој компјутер.", key, "ASTP-0123-4567-89AB-CDEE", Now);
            // A key is refused at exactly its expiry, and also when the clock reads six minutes
            // before the issue time.
            Rejected("Регистрацискиот клуч е истечен.", key, Device, Now.AddDays(10));
            Rejected("Проверете го датумот на компјутерот.", key, Device, Now.AddMinutes(-6));
        }

        [Fact]
        public void SignRefusesBadCompanyAndPastExpiry()
        {
            // A blank name, a 121-character name and a name containing a pipe all get one message,
            // so 120 characters is the limit.
            foreach (string company in new[] { " ", new string('x', 121), "Дрво|Метал" })
                Assert.Equal("Внесете име на фирмата (до 120 знаци).", Assert.Throws<InvalidOperationException>(
                    () => LicenseCodec.Sign(PrivateXml, Device, company, null, Now)).Message);
            // An expiry equal to the issue time already counts as past.
            Assert.Equal("Рокот мора да е во иднина.", Assert.Throws<InvalidOperationException>(
                () => Sign(Device, Now, Now)).Message);
        }

        [Fact]
        public void ImportRefusesAKeyNotSignedByTheEmbeddedKeyAndKeepsTheStoredOne()
        {
            using (new SavedStore())
            {
                string key = Sign(Demo.DeviceCode, null, DateTime.UtcNow);
                Assert.Equal("Регистрацискиот потпис не е исправен.",
                    Assert.Throws<InvalidOperationException>(() => Demo.ImportLicense(key)).Message);
                // A refused import does not create the licence file, does not change one already
                // there, and leaves no .tmp file behind.
                Assert.False(File.Exists(LicenseCore.FilePath));
                File.WriteAllText(LicenseCore.FilePath, "stored");
                Assert.Throws<InvalidOperationException>(() => Demo.ImportLicense(key));
                Assert.Equal("stored", File.ReadAllText(LicenseCore.FilePath));
                Assert.False(File.Exists(LicenseCore.FilePath + ".tmp"));
            }
        }

        [Fact]
        public void DamagedStoredLicenceKeepsTheTrialAndTellsWhy()
        {
            using (new SavedStore())
            {
                TrialStatus trial = new TrialStatus();
                File.WriteAllText(LicenseCore.FilePath, "ASTKP1.%%%.%%%");
                // A damaged stored key leaves the trial object unchanged and records the reason in
                // RegistrationProblem. Once the file is deleted, the problem goes back to empty.
                Assert.Same(trial, LicenseCore.Apply(trial));
                Assert.Equal("Клучот е нецелосен или оштетен.", Demo.RegistrationProblem);
                File.Delete(LicenseCore.FilePath);
                Assert.Same(trial, LicenseCore.Apply(trial));
                Assert.Equal("", Demo.RegistrationProblem);
            }
        }
    }
}
