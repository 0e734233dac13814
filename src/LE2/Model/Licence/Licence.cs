namespace LE2.Model.Licence
{
    // The licence in force: without a paid licence the program runs as the demo (cool-down every 15 minutes,
    // at most DEMO_MAX_CHANNELS DMX channels before the channel-limit cool-down).
    public class Licence
    {
        // The program's files name the unpaid state three ways: ConsoleViewManager "Demo" (nag and cool-down),
        // LicenceWindow "MODE_NONE" ("You are running in TRIAL mode" unless Type != MODE_NONE) and StatusControl
        // "Trial" (the trial LED). All three mean "no paid licence", so they are one value: whatever the program runs
        // in without a licence, every caller sees the same unpaid state. Full is a licence read from a licence file
        // whose maker's signature and hardware id verified.
        public enum LicenceType
        {
            Demo = 0,
            /// <summary>
            /// Trial and MODE_NONE are aliases of Demo, so a test against any of the three matches
            /// the same value, and a licence file whose type reads "Trial" or "MODE_NONE" parses to
            /// Demo.
            /// </summary>
            Trial = Demo,
            MODE_NONE = Demo,
            Full = 1
        }

        // The demo drives one DMX universe: 512 channels.
        public const int DEMO_MAX_CHANNELS = 512;

        /// <summary>
        /// One shared instance: LicenceManager compares licences by reference, so falling back to
        /// the demo when the demo is already in force raises no change.
        /// </summary>
        public static readonly Licence DemoLicence = new Licence(LicenceType.Demo, DEMO_MAX_CHANNELS);

        private readonly LicenceType m_type;
        private readonly int m_maxChannels;

        /// <summary>
        /// Only subclasses and DemoLicence build a Licence, so no code outside them can make a paid
        /// one.
        /// </summary>
        protected Licence(LicenceType type, int maxChannels)
        {
            m_type = type;
            m_maxChannels = maxChannels;
        }

        public LicenceType Type
        {
            get { return m_type; }
        }

        // int.MaxValue = no limit
        public int MaxChannels
        {
            get { return m_maxChannels; }
        }

        // the demo never ends
        public virtual bool IsPermanent
        {
            get { return true; }
        }

        protected string MaxChannelsText
        {
            // With 512 this reads "max 512 channels"; int.MaxValue reads "no channel limit".
            get { return m_maxChannels == int.MaxValue ? "no channel limit" : "max " + m_maxChannels + " channels"; }
        }

        public override string ToString()
        {
            if (m_type == LicenceType.Demo)
                return "Demo licence, " + MaxChannelsText + ".";
            return "Licence, " + MaxChannelsText + ".";
        }
    }
}
