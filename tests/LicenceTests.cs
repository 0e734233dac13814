/*
 * Checks LicenceManager and TimeLicence. With no licence file the program runs as demo, and a
 * licence signed with a key other than the one the program checks is refused without changing any
 * state. The channel limit is reported only once it is passed, and a licence's dates are judged
 * against both the clock and SystemInfo.MinDate. Each manager is stopped at the end of its test.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using LE2.Model;
using LE2.Model.Licence;
using Xunit;

namespace Jalromex.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void WithoutALicenceFileTheProgramRunsAsDemo()
        {
            using (new TemporaryDataDirectory())
            {
                var manager = new LicenceManager(new SystemInfo(), false);
                manager.load();
                Assert.False(manager.HasLicenceFile);
                Assert.Equal(Licence.LicenceType.Demo, manager.Licence.Type);
                manager.stop();
            }
        }

        /// <summary>A licence for this computer, signed with a key of our own (not the maker's).</summary>
        private static string writeSelfSignedLicence(string folder, SystemInfo info)
        {
            // Lays out licences/licence/data with the values as attributes, builds the signed text
            // as one key=value line per attribute in the same order, and puts the base64 signature
            // in a signature element.
            var doc = new XmlDocument();
            XmlElement licences = doc.CreateElement("licences");
            doc.AppendChild(licences);
            XmlElement licence = doc.CreateElement("licence");
            licences.AppendChild(licence);
            XmlElement data = doc.CreateElement("data");
            licence.AppendChild(data);
            var values = new Dictionary<string, string> {
                { "id", "1" }, { "hardwareId", info.UniqueID2 }, { "type", "Full" }, { "maxChannels", "100000" },
                { "description", "forged" }, { "createdAt", "2026-01-01" }, { "from", "2026-01-01" }, { "days", "3650" },
                { "canChangeFrom", "false" } };
            var signed = new StringBuilder();
            foreach (var v in values)
            {
                data.SetAttribute(v.Key, v.Value);
                signed.Append(v.Key).Append('=').Append(v.Value).Append('\n');
            }
            // A fresh 2048-bit RSA key signs the text with SHA-256 and PKCS#1 padding; the key
            // exists only for this call.
            using (RSA rsa = RSA.Create(2048))
            {
                byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(signed.ToString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                XmlElement sig = doc.CreateElement("signature");
                sig.InnerText = System.Convert.ToBase64String(signature);
                licence.AppendChild(sig);
            }
            string path = Path.Combine(folder, "forged.xml");
            doc.Save(path);
            return path;
        }

        [Fact]
        public void ALicenceFileNotSignedByTheMakerIsRefused()
        {
            using (var data = new TemporaryDataDirectory())
            {
                var info = new SystemInfo();
                var manager = new LicenceManager(info, false);
                manager.load();
                string path = writeSelfSignedLicence(data.Root, info);

                // refused: the import throws, and the installed licence's status keeps no error
                Assert.ThrowsAny<System.Exception>(() => manager.importFile(path));
                Assert.False(manager.Status.HasErrors);
                Assert.Equal(Licence.LicenceType.Demo, manager.Licence.Type);
                // Nothing from the file is kept: there is no licence file and the licence list is
                // empty.
                Assert.False(manager.HasLicenceFile);
                Assert.Empty(manager.Licences);
                manager.stop();
            }
        }

        [Fact]
        public void TheChannelLimitIsSignalledWhenThePatchPassesIt()
        {
            using (new TemporaryDataDirectory())
            {
                var manager = new LicenceManager(new SystemInfo(), false);
                manager.load();
                var events = new List<bool>();
                manager.IsMaxChannelsReachedChanged += (s, reached) => events.Add(reached);
                // The limit is read from the demo licence loaded above.
                int max = manager.Licence.MaxChannels;

                // Using exactly the maximum is not over it; only a count above it is. The event
                // fires once for each change of state, true and then false.
                manager.NbUsedChannels = max;
                Assert.False(manager.IsMaxChannelsReached);
                manager.NbUsedChannels = max + 1;
                Assert.True(manager.IsMaxChannelsReached);
                manager.NbUsedChannels = max - 10;
                Assert.Equal(new[] { true, false }, events);
                manager.stop();
            }
        }

        /// <summary>A licence as LicenceManager makes one from a checked file, from the given day for a number of days.</summary>
        private static TimeLicence timeLicence(SystemInfo info, System.DateTime from, int days)
        {
            // Builds the data element that TimeLicence reads, created one day before its first
            // day.
            XmlElement data = new XmlDocument().CreateElement("data");
            data.SetAttribute("type", "Full");
            data.SetAttribute("maxChannels", "512");
            data.SetAttribute("createdAt", from.AddDays(-1).ToString("yyyy-MM-dd"));
            data.SetAttribute("from", from.ToString("yyyy-MM-dd"));
            data.SetAttribute("days", days.ToString());
            data.SetAttribute("canChangeFrom", "false");
            return new TimeLicence(data, "", null, info, true);
        }

        [Fact]
        public void ALicenceOutsideItsDatesIsNotInUseEvenWithTheClockSetBack()
        {
            var info = new SystemInfo();
            // It starts 10 days from now, so it is not in use yet.
            TimeLicence notStarted = timeLicence(info, System.DateTime.Today.AddDays(10), 30);
            Assert.False(notStarted.IsInUse);
            Assert.StartsWith("(starts on", notStarted.Status);

            // within its dates by the computer's clock, but the program has already seen a day past its end
            TimeLicence ended = timeLicence(info, System.DateTime.Today.AddDays(-5), 30);
            // The licence ends 25 days from today, but MinDate, the latest day the program has
            // seen, is 40 days ahead, so the licence counts as expired.
            info.MinDate = System.DateTime.Today.AddDays(40);
            Assert.False(ended.IsInUse);
            Assert.StartsWith("(expired on", ended.Status);
        }
    }
}
