/*
 * Shows a tabbed configuration panel with one settings tab per subsystem. The constructor only
 * places the tab strip on top and wires the close button. setConsole stores the main view and
 * console and then calls populate, which builds each settings control, gives it its manager from
 * the console, and wraps it in a tab through addItem. The close button hides the whole form
 * through the main view, so it relies on setConsole having been called first.
 */
using LE.View;
using System;
using System.Windows;
using System.Windows.Controls;
using LE.Model;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for ConfigControl.xaml
	/// </summary>
	public partial class ConfigControl : UserControl
	{
        /// <summary>
        /// Stays null until setConsole runs; closeBtn_Click reads it.
        /// </summary>
        IMainView m_mainView = null;
        IConsole m_console;

		public ConfigControl()
		{
			this.InitializeComponent();

            tabControl.TabStripPlacement = System.Windows.Controls.Dock.Top;

            closeBtn.Click += closeBtn_Click;
		}

        /// <summary>
        /// populate adds tabs without clearing tabControl.Items, so a second call would append a
        /// second full set of tabs.
        /// </summary>
        public void setConsole(IMainView mainView, IConsole console)
        {
            m_mainView = mainView;
            m_console = console;

            // Runs after both fields are assigned because populate reads m_mainView and m_console.
            populate();
        }

        /// <summary>
        /// Tabs appear in call order, from Music first to General last. Some controls take the main
        /// view in their constructor, WiiConfigControl takes the console instead, and the sound and
        /// USB-DMX controls take neither.
        /// </summary>
        void populate()
        {
            // AUDIO
            SoundConfigControl soundControl = new SoundConfigControl();
            soundControl.setModel(m_console);
            addItem("Music", soundControl);

            // MIDI
            MidiConfigControl midiControl = new MidiConfigControl(m_mainView);
            midiControl.MidiManager = m_console.MidiManager;
            addItem("MIDI", midiControl);

            // OSC
            OSCConfigControl oscControl = new OSCConfigControl(m_mainView);
            oscControl.setModel(m_console.OSCInputManager, m_console.OSCOutputManager, m_console);
            addItem("OSC", oscControl);

            // TUIO
            TUIOConfigControl tuioControl = new TUIOConfigControl(m_mainView);
            tuioControl.setModel(m_console.TuioManager, m_console);
            addItem("Link/OS2L/TUIO", tuioControl);

            //date time
            DateTimeConfigControl dtControl = new DateTimeConfigControl(m_mainView);
            dtControl.setModel(m_console.DateTimeManager);
            addItem("Date&Time", dtControl);

            //Speech
            LE2.View.Config.Speech.SpeechRecognitionControl speechControl = new LE2.View.Config.Speech.SpeechRecognitionControl(m_mainView);
            speechControl.setModel(m_console.SpeechRecognitionManager);
            addItem("Speech", speechControl);

            // WEBJAMS
            WebJamsConfigControl webJamsControl = new WebJamsConfigControl(m_mainView);
            webJamsControl.setModel(m_console.WebJamsManager);
            addItem("WebJams", webJamsControl);

            // WII
            WiiConfigControl wiiControl = new WiiConfigControl(m_console);
            wiiControl.WiiManager = m_console.WiiManager;
            addItem("Wii", wiiControl);

            // ARTNET
            ArtnetConfigControl artnetControl = new ArtnetConfigControl(m_mainView);
            artnetControl.setModel(m_console.ArtnetManager, m_console);
            addItem("ArtNet", artnetControl);

            // SACN
            ACNConfigControl acnControl = new ACNConfigControl(m_mainView);
            acnControl.setModel(m_console.ACNServer, m_console);
            addItem("sACN", acnControl);

            // KINET V1
            KiNetV1ConfigControl kinetControl = new KiNetV1ConfigControl(m_mainView);
            kinetControl.setModel(m_console.KiNetV1Server, m_console);
            addItem("KiNET v1", kinetControl);

            // KINET
            KiNetConfigControl kinetV2Control = new KiNetConfigControl(m_mainView);
            kinetV2Control.setModel(m_console.KiNetV2Server, m_console);
            addItem("KiNET v2", kinetV2Control);

            // USB DMX
            USBDMXConfigControl usbDMXConfigControl = new USBDMXConfigControl();
            usbDMXConfigControl.setModel(m_console.UsbDmxWriter);
            addItem("USB-DMX", usbDMXConfigControl);

            //  GENERAL   
            var generalControl = new GeneralConfigControl(m_mainView);
            addItem("General", generalControl);
        }

        /// <summary>
        /// Wraps a settings control in a new TabItem whose header is the given name.
        /// </summary>
        private void addItem(String name, UserControl control)
        {
            TabItem item = new TabItem();
            // An alpha of 0 makes the tab background fully transparent.
            item.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            item.Header = name;
            item.Content = control;
            // The top margin of 10 keeps the tab content clear of the tab strip.
            control.Margin = new Thickness(0, 10, 0, 0);
            tabControl.Items.Add(item);
        }

        void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            m_mainView.ConfigFormVisible = false;
        }
	}
}
