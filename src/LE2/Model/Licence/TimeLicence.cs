using System;
using System.Globalization;
using System.Xml;

namespace LE2.Model.Licence
{
    // A licence read from a licence file: valid from From for a number of days (0 = permanent).
    // Only LicenceManager makes one, from a <licence> element whose signature and hardware id it has checked.
    //
    // Signed data (<data> attributes): id, hardwareId, type, maxChannels, description, createdAt, from, days,
    // canChangeFrom. When canChangeFrom is true the user may pick an earlier start (between createdAt and the signed
    // from) until the licence has started; the pick is kept in the unsigned "start" attribute of <licence>, and a
    // start outside those bounds is ignored, so the licence never runs past the signed from + days.
    public class TimeLicence : Licence
    {
        public delegate void InUseChangeHandler(Licence licence);
        public event InUseChangeHandler InUseChange;

        // LicenceManager saves the file and re-evaluates the licence in force
        internal event Action<TimeLicence> FromChange;

        private readonly XmlElement m_data;
        private readonly string m_signature;
        private readonly SystemInfo m_info;
        private readonly bool m_verified;
        private readonly string m_id;
        private readonly string m_description;
        private readonly DateTime m_createdAt;
        private readonly DateTime m_latestFrom;
        private readonly int m_days;
        private readonly bool m_canChangeFrom;
        private DateTime m_from;
        private bool m_wasInUse;

        /// <summary>
        /// The base call parses type and maxChannels before the body runs; a parse failure here
        /// reaches readLicence as FormatException, ArgumentException or OverflowException.
        /// </summary>
        internal TimeLicence(XmlElement data, string signature, string start, SystemInfo info, bool verified)
            : base(Enum.Parse<LicenceType>(data.GetAttribute("type")), int.Parse(data.GetAttribute("maxChannels"), CultureInfo.InvariantCulture))
        {
            m_data = data;
            m_signature = signature;
            m_info = info;
            m_verified = verified;
            m_id = data.GetAttribute("id");
            m_description = data.GetAttribute("description");
            m_createdAt = parseDate(data.GetAttribute("createdAt"));
            m_latestFrom = parseDate(data.GetAttribute("from"));
            m_days = int.Parse(data.GetAttribute("days"), CultureInfo.InvariantCulture);
            m_canChangeFrom = bool.Parse(data.GetAttribute("canChangeFrom"));

            m_from = m_latestFrom;
            DateTime chosen;
            // A start that does not parse, or falls before the creation day or after the signed
            // from, is ignored and the signed from stays.
            if (m_canChangeFrom && DateTime.TryParseExact(start, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out chosen) &&
                chosen >= m_createdAt.Date && chosen <= m_latestFrom)
            {
                m_from = chosen;
            }
            // Seeds the state checkInUse compares against, so the first check raises InUseChange
            // only on a real change after loading.
            m_wasInUse = IsInUse;
        }

        private const string DATE_FORMAT = "yyyy-MM-dd";

        private static DateTime parseDate(string s)
        {
            return DateTime.ParseExact(s, DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        internal string Id
        {
            get { return m_id; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public DateTime CreatedAt
        {
            get { return m_createdAt; }
        }

        public DateTime From
        {
            get { return m_from; }
            set
            {
                if (!CanChangeFrom)
                    throw new InvalidOperationException("The start date of this licence can no longer be changed.");
                // the start stays between the creation and the signed start (the view shows the date kept)
                DateTime from = value.Date;
                // Clamped rather than refused: a date before creation becomes the creation day,
                // one after the signed from becomes the signed from.
                if (from < m_createdAt.Date)
                    from = m_createdAt.Date;
                if (from > m_latestFrom)
                    from = m_latestFrom;

                m_from = from;
                if (FromChange != null)
                    FromChange(this);
            }
        }

        public DateTime To
        {
            // To is exclusive: with days = 365 the licence is in use up to, but not at, from + 365
            // days.
            get { return IsPermanent ? DateTime.MaxValue : m_from.AddDays(m_days); }
        }

        public override bool IsPermanent
        {
            get { return m_days == 0; }
        }

        // the clock never counts as earlier than the latest date the program has seen
        private DateTime Now
        {
            // Setting the system clock back below MinDate cannot restart a licence or stretch one
            // that has ended.
            get { return DateTime.Now > m_info.MinDate ? DateTime.Now : m_info.MinDate; }
        }

        // the start can be moved (earlier) while the licence has not started
        public bool CanChangeFrom
        {
            // Once Now reaches the start the date is fixed, so a licence in use can never be
            // moved.
            get { return m_verified && m_canChangeFrom && Now < m_from; }
        }

        public bool IsInUse
        {
            // An unverified licence is never in use, whatever its dates.
            get { return m_verified && Now >= m_from && (IsPermanent || Now < To); }
        }

        public string Status
        {
            get
            {
                if (IsInUse)
                    return "(in use)";
                if (Now < m_from)
                    return "(starts on " + m_from.ToLongDateString() + ")";
                return "(expired on " + To.ToLongDateString() + ")";
            }
        }

        // raises InUseChange when the licence has started or ended since the last check
        internal void checkInUse()
        {
            bool inUse = IsInUse;
            if (inUse == m_wasInUse)
                return;
            m_wasInUse = inUse;
            if (InUseChange != null)
                InUseChange(this);
        }

        internal void save(XmlElement parent)
        {
            XmlDocument doc = parent.OwnerDocument;
            XmlElement licence = doc.CreateElement("licence");
            // The start attribute is written only when it differs from the signed from, so an
            // untouched licence is saved as it was read.
            if (m_from != m_latestFrom)
                licence.SetAttribute("start", m_from.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
            // The signed <data> is copied as read into the new document, so its signature still
            // verifies when the file is read back.
            licence.AppendChild(doc.ImportNode(m_data, true));
            XmlElement signature = doc.CreateElement("signature");
            signature.InnerText = m_signature;
            licence.AppendChild(signature);
            parent.AppendChild(licence);
        }

        public override string ToString()
        {
            return m_description + " " + Status + ", " + MaxChannelsText + ", from " + m_from.ToLongDateString() +
                   (IsPermanent ? ", permanent." : " to " + To.ToLongDateString() + ".");
        }
    }
}
