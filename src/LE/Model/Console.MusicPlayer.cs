using System.Xml;
using LE2.Model;
using LE2.Model.MP;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The link with the music player (OSC on this computer), which needs the sound analysers: it is
    /// joined through the Midi hooks, after the sound manager exists.
    /// </summary>
    public partial class Console
    {
        private MusicPlayerManager m_musicPlayerManager;
        /// <summary>
        /// An adapter list of its own, separate from the DMX and OSC lists.
        /// </summary>
        private NetworkAdapterManager m_musicPlayerAdapters;

        public MusicPlayerManager MusicPlayerManager { get { return m_musicPlayerManager; } }

        private void initMusicPlayer()
        {
            m_musicPlayerManager = new MusicPlayerManager(m_soundManager);
            m_musicPlayerManager.Status.Parent = m_status;
        }

        private void defineMusicPlayerFunctions(MTParser parser)
        {
            if (m_musicPlayerManager == null) return;
            foreach (IMTFunction f in new IMTFunction[] {
                new MusicPlayerManager.ChangeVolumeFunction(m_musicPlayerManager), new MusicPlayerManager.PlayFunction(m_musicPlayerManager),
                new MusicPlayerManager.RestartFunction(m_musicPlayerManager), new MusicPlayerManager.GoToPlayListFunction(m_musicPlayerManager),
                new MusicPlayerManager.GoToFunction(m_musicPlayerManager) })
            {
                parser.defineFunc(f);
            }
        }

        /// <summary>Listens on the adapter of the preferences, else on the first one (this computer only).</summary>
        private void startMusicPlayer()
        {
            // The list is scanned once, on the first call. Unlike OSC, it does not subscribe to
            // adapter changes, so later calls reuse the first list.
            if (m_musicPlayerAdapters == null)
            {
                m_musicPlayerAdapters = new NetworkAdapterManager();
                m_musicPlayerAdapters.scanForAdapters();
            }
            // The preferred MAC and IP are read at this call, so preferences loaded afterwards
            // take effect only at the next call.
            m_musicPlayerManager.CurNetworkAdapter = NetworkAdapter.findSuitableFromList(m_musicPlayerAdapters.NetworkAdapters,
                m_musicPlayerManager.PreferredNetworkAdapterMAC, m_musicPlayerManager.PreferredNetworkAdapterIP);
        }

        private void savePreferencesMusicPlayer(XmlNode model)
        {
            m_musicPlayerManager.savePreferences(model.createChild("musicPlayer"));
        }

        private void loadPreferencesMusicPlayer(XmlNode model)
        {
            XmlNode node = model.getOptionalChild("musicPlayer");
            if (node != null) m_musicPlayerManager.loadPreferences(node);
        }
    }
}
