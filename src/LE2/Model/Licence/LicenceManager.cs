/*
 * Reads, checks, stores and chooses licences. load reads the licence file through readFile, which
 * refuses the whole file on one bad licence, and records a refusal in Status. refresh then picks
 * the licence in force, and a timer reruns refresh each minute, posted to the
 * SynchronizationContext captured in load when there is one. importFile adds licences whose ids
 * are new and saves the file. A licence's FromChange event also saves and refreshes.
 * NbUsedChannels is compared with the MaxChannels of the licence in force, and
 * IsMaxChannelsReachedChanged fires when the result flips.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace LE2.Model.Licence
{
    // Keeps the licences of this computer (the file <data directory>/Licence/licence.xml) and the licence in force:
    // the in-use licence with the most channels, or the demo when there is none.
    //
    // A licence file is accepted only if every licence in it carries an RSA signature (PKCS#1 v1.5, SHA-256) that
    // verifies against the maker's public key below AND was issued for this computer's hardware id
    // (SystemInfo.UniqueID2). Anything else is refused as a whole and the licence in force stays what it was.
    //
    // licence file:
    //   <licences>
    //     <licence start="yyyy-MM-dd (optional, the start the user picked)">
    //       <data id=".." hardwareId=".." type="Full" maxChannels=".." description=".." createdAt="yyyy-MM-dd"
    //             from="yyyy-MM-dd" days="365 (0 = permanent)" canChangeFrom="true|false"/>
    //       <signature>base64 of the signature of the UTF-8 text "name=value\n" for each SIGNED_FIELDS in order</signature>
    //     </licence>
    //   </licences>
    public class LicenceManager
    {
        // The maker's public key. The matching private key is the maker's and is not part of this project: nothing in
        // it can sign a licence, so only a licence file made by the maker for this computer can verify.
        private const string MAKER_PUBLIC_KEY =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAjiH3BOJP40OXPjHDey06\n" +
            "GOkp6Iv0iNaxyxnZDiEpo2gsYufWXwjZvD2VOFowhW2SyscTGE92WjK+4sDcRrlC\n" +
            "zWiJR29nm42yHVJfvcqH9YBBjCcO3gGURS+GaH3HbMN+kNtmAjiSr5jVCntTEvhb\n" +
            "WBwR2yRt4EC/oP1e6DfZV1zAjRweq3uviAjbwSJo8uBn96qFqbw5YgT4l/3h6O67\n" +
            "qUjSApfxoLkrK3Usx9VynJzRCZVFR6qCIna/xERntsU63ln4yXcwaXhBl2CDusZn\n" +
            "K30es/0zyc4v7Q5MHPM521jBEs8p7IfLwrmwXbowNeJGrlldKnSGHyMkzr/MaMUA\n" +
            "VwIDAQAB\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// readLicence builds the signed text in this order, so reordering or renaming an entry
        /// makes every existing signature fail; a licence missing any of these attributes is
        /// refused.
        /// </summary>
        private static readonly string[] SIGNED_FIELDS = { "id", "hardwareId", "type", "maxChannels", "description", "createdAt", "from", "days", "canChangeFrom" };

        private const string LICENCE_FILE_NAME = "licence.xml";
        private const string NOT_A_LICENCE_FILE = "Licence file refused: it is not a Jalromex licence file";
        private const string NOT_THE_MAKERS_SIGNATURE = "Licence file refused: its signature is not the maker's";
        private const string OTHER_COMPUTER = "Licence file refused: it was issued for another computer";

        // licences start and end with the date: look once a minute
        private const int CHECK_INTERVAL_MS = 60000;

        public delegate void LicenceChangeHandler(Licence licence);
        public event LicenceChangeHandler LicenceChange;

        public event EventHandler<bool> IsMaxChannelsReachedChanged;

        private class LicenceRefusedException : Exception
        {
            /// <summary>
            /// The period is appended so the messages read as sentences wherever they are shown.
            /// </summary>
            public LicenceRefusedException(string msg) : base(msg + ".") { }
        }

        private readonly SystemInfo m_info;
        private readonly bool m_immutableData;
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly List<TimeLicence> m_licences = new List<TimeLicence>();
        /// <summary>
        /// The lock makes the compare and the update of m_isMaxChannelsReached one step, since
        /// NbUsedChannels and a timer-driven refresh can run on different threads.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// The licence starts as the demo, so Licence is never null before load.
        /// </summary>
        private Licence m_licence = Licence.DemoLicence;
        private int m_nbUsedChannels;
        private bool m_isMaxChannelsReached;
        private Timer m_timer;
        private SynchronizationContext m_context;

        // immutableData: the licence file is never written nor deleted
        public LicenceManager(SystemInfo info, bool immutableData)
        {
            m_info = info;
            m_immutableData = immutableData;
        }

        public SystemInfo SystemInfo
        {
            get { return m_info; }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public Licence Licence
        {
            get { return m_licence; }
        }

        public List<TimeLicence> Licences
        {
            get { return m_licences; }
        }

        public string LicenseDirectory
        {
            get { return Path.Combine(Constants.getDataDirectory(), "Licence"); }
        }

        private string LicenceFilePath
        {
            get { return Path.Combine(LicenseDirectory, LICENCE_FILE_NAME); }
        }

        public bool HasLicenceFile
        {
            get { return File.Exists(LicenceFilePath); }
        }

        public int NbUsedChannels
        {
            get { return m_nbUsedChannels; }
            set
            {
                m_nbUsedChannels = value;
                updateMaxChannelsReached();
            }
        }

        public bool IsMaxChannelsReached
        {
            get { return m_isMaxChannelsReached; }
        }

        // ------------------------------------------------
        public void load()
        {
            // The context is captured on the thread calling load, and timer refreshes are posted
            // back to it; when that thread has none, refreshes run on the timer's pool thread.
            m_context = SynchronizationContext.Current;

            // The list is cleared first, so a refused or unreadable file leaves no licences and
            // refresh falls back to the demo.
            m_licences.Clear();
            if (File.Exists(LicenceFilePath))
            {
                try
                {
                    addLicences(readFile(LicenceFilePath));
                }
                catch (LicenceRefusedException e)
                {
                    // A refusal is stored with the hardware id the user needs for a new licence;
                    // any other exception, such as an IO error, is stored as a read error.
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.licence, e.Message,
                        "Delete it and import the licence issued for this computer (hardware id " + m_info.UniqueID2 + ").");
                }
                catch (Exception e)
                {
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.licence, "Error reading the licence file", e);
                }
            }
            refresh();

            // Any earlier timer is disposed, so calling load twice does not leave two timers
            // running.
            stop();
            // The first tick comes after one interval, since refresh has just run.
            m_timer = new Timer(onTimer, null, CHECK_INTERVAL_MS, CHECK_INTERVAL_MS);
        }

        public void stop()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        // returns the number of licences new to this computer; throws when the file is refused
        public int importFile(string path)
        {
            List<TimeLicence> licences;
            try
            {
                licences = readFile(path);
            }
            catch (LicenceRefusedException e)
            {
                // the import's refusal, not the installed licence's: the caller reports it, the status stays
                throw new Exception(e.Message + " The licence in force stays " + m_licence + " Hardware id of this computer: " + m_info.UniqueID2 + ".", e);
            }

            int count = 0;
            foreach (TimeLicence licence in licences)
            {
                // Duplicates by id are skipped and not counted. For example, a file of 3 licences
                // with 1 already present returns 2. A repeated id within the file is also skipped,
                // because m_licences grows as the loop runs.
                if (m_licences.Exists(l => l.Id == licence.Id))
                    continue;
                addLicences(new List<TimeLicence> { licence });
                count++;
            }

            // The file is written only when something was added, but refresh always runs so in-use
            // states are rechecked.
            if (count > 0)
                save();
            refresh();
            return count;
        }

        public void export(string path)
        {
            if (!HasLicenceFile)
                throw new FileNotFoundException("There is no licence file to export.", LicenceFilePath);
            // Copying overwrites an existing file at the destination.
            File.Copy(LicenceFilePath, path, true);
        }

        public void deleteAndClearErrors()
        {
            // With immutable data the file stays on disk, but the list and errors are cleared, so
            // the demo applies until load reads the file again.
            if (!m_immutableData && File.Exists(LicenceFilePath))
                File.Delete(LicenceFilePath);
            m_licences.Clear();
            m_status.clear();
            refresh();
        }

        // ------------------------------------------------
        private void addLicences(List<TimeLicence> licences)
        {
            foreach (TimeLicence licence in licences)
            {
                // The subscription means a change to a licence's start is written to disk and the
                // licence in force is chosen again.
                licence.FromChange += licence_FromChange;
                m_licences.Add(licence);
            }
        }

        private void licence_FromChange(TimeLicence licence)
        {
            save();
            refresh();
        }

        private void save()
        {
            // With immutable data nothing is written, but a FromChange still refreshes the licence
            // in force.
            if (m_immutableData)
                return;

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("licences");
            doc.AppendChild(root);
            foreach (TimeLicence licence in m_licences)
                licence.save(root);

            // The whole file is rewritten from m_licences, one element per licence.
            Directory.CreateDirectory(LicenseDirectory);
            doc.Save(LicenceFilePath);
        }

        private void onTimer(object state)
        {
            // Post queues refresh on the captured context's thread instead of running it on the
            // timer thread.
            if (m_context != null)
                m_context.Post(s => refresh(), null);
            else
                refresh();
        }

        // sets the licence in force from the licences in use
        private void refresh()
        {
            Licence best = Licence.DemoLicence;
            foreach (TimeLicence licence in m_licences)
            {
                // checkInUse updates each licence's in-use state for the current date before the
                // test below.
                licence.checkInUse();
                // Only in-use, non-demo licences qualify. The first one replaces the demo, and a
                // later one wins only with strictly more channels, so on a tie the earlier licence
                // stays. For example, in-use licences of 512 and 1024 channels give 1024.
                if (licence.IsInUse && licence.Type != Licence.LicenceType.Demo &&
                    (best.Type == Licence.LicenceType.Demo || licence.MaxChannels > best.MaxChannels))
                {
                    best = licence;
                }
            }

            // This is a reference comparison, so choosing the same object raises no LicenceChange.
            if (best == m_licence)
                return;

            m_licence = best;
            if (LicenceChange != null)
                LicenceChange(best);
            // The limit is rechecked against the new licence: 600 channels in use are over the
            // demo's 512 but under a 1024-channel licence.
            updateMaxChannelsReached();
        }

        private void updateMaxChannelsReached()
        {
            bool reached;
            lock (m_lock)
            {
                // The test is strictly greater than, so using exactly MaxChannels, for example 512
                // on the demo, is not over the limit.
                reached = m_nbUsedChannels > m_licence.MaxChannels;
                if (reached == m_isMaxChannelsReached)
                    return;
                m_isMaxChannelsReached = reached;
            }
            // The event is raised outside the lock, so handlers can read the properties without
            // blocking.
            if (IsMaxChannelsReachedChanged != null)
                IsMaxChannelsReachedChanged(this, reached);
        }

        // every licence of the file, or LicenceRefusedException: one refused licence refuses the file
        private List<TimeLicence> readFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            // With a null resolver, no external DTD or entity is fetched while the file loads.
            doc.XmlResolver = null;
            try
            {
                doc.Load(path);
            }
            catch (XmlException)
            {
                // Malformed XML is reported as not a licence file; other load errors, such as a
                // missing file, propagate unchanged.
                throw new LicenceRefusedException(NOT_A_LICENCE_FILE);
            }

            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "licences")
                throw new LicenceRefusedException(NOT_A_LICENCE_FILE);

            List<TimeLicence> licences = new List<TimeLicence>();
            // Only direct licence children are read, and a file with none gives an empty list
            // without a refusal.
            foreach (XmlNode node in root.SelectNodes("licence"))
                licences.Add(readLicence((XmlElement)node));
            return licences;
        }

        private TimeLicence readLicence(XmlElement element)
        {
            XmlElement data = element["data"];
            XmlElement signatureElement = element["signature"];
            if (data == null || signatureElement == null)
                throw new LicenceRefusedException(NOT_A_LICENCE_FILE);

            StringBuilder signedText = new StringBuilder();
            foreach (string field in SIGNED_FIELDS)
            {
                if (!data.HasAttribute(field))
                    throw new LicenceRefusedException(NOT_A_LICENCE_FILE);
                // Each line takes the form "name=value\n" with the raw attribute text, for example
                // "days=365\n", so the text must match the signed one byte for byte.
                signedText.Append(field).Append('=').Append(data.GetAttribute(field)).Append('\n');
            }

            string signature = signatureElement.InnerText.Trim();
            // The signature is checked before the hardware id, so a licence that fails both is
            // reported as a signature failure.
            if (!isMakersSignature(Encoding.UTF8.GetBytes(signedText.ToString()), signature))
                throw new LicenceRefusedException(NOT_THE_MAKERS_SIGNATURE);

            // The hardware id comparison ignores case.
            if (!string.Equals(data.GetAttribute("hardwareId"), m_info.UniqueID2, StringComparison.OrdinalIgnoreCase))
                throw new LicenceRefusedException(OTHER_COMPUTER);

            try
            {
                // The start attribute sits outside data, so it is not covered by the signature and
                // can be chosen by the user.
                return new TimeLicence(data, signature, element.GetAttribute("start"), m_info, true);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                throw new LicenceRefusedException(NOT_A_LICENCE_FILE);
            }
        }

        private static bool isMakersSignature(byte[] data, string signature)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(signature);
            }
            catch (FormatException)
            {
                // Text that is not base64 counts as not the maker's signature.
                return false;
            }

            // A new RSA object is created and disposed on each call.
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(MAKER_PUBLIC_KEY);
                try
                {
                    // VerifyData returns false on a mismatch, and a CryptographicException, for
                    // example from a signature of the wrong length, is also treated as false.
                    return rsa.VerifyData(data, bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }
    }
}
