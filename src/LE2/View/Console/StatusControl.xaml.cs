/*
 * Builds a status bar from ModuleStatusControl indicators, one per console subsystem plus CPU,
 * formula errors and licence state. The constructor sets the labels and starts a one-second
 * DispatcherTimer, but each tick does nothing until setup supplies the view and the console. Each
 * refresh works out every indicator's visibility, severity and tooltip from the subsystems' status
 * objects. It then resets the active state of three managers. Clicking the formula indicator opens
 * a browser window, and at most one of these is kept open at a time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.Model;
using LE.View;
using LE2.View.Grid.GridList;

namespace LE2.View.Console
{
    /// <summary>
    /// Interaction logic for StatusControl.xaml
    /// </summary>
    public partial class StatusControl : UserControl
    {
        /// <summary>
        /// Null when no browser window is open. The window's Closed handler sets it back to null.
        /// </summary>
        GridsWithFormulaErrorsBrowserWindow m_formulaErrorsWindow;

        IMainView m_view;
        IConsole m_console;

        ConsoleViewModel m_consoleViewModel;

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so refresh can update the controls
        /// directly.
        /// </summary>
        System.Windows.Threading.DispatcherTimer m_timer;

        public StatusControl()
        {
            InitializeComponent();

            consoleStatusControl.StatusText = "Internal Error";
            dmxStatusControl.StatusText = "Dmx Out";
            artnetStatusControl.StatusText = "ArtNet";
            acnStatusControl.StatusText = "sACN";
            kiNetV1StatusControl.StatusText = "KiNETv1";
            kiNetV2StatusControl.StatusText = "KiNETv2";
            oscOutStatusControl.StatusText = "OSC Out";
            oscInStatusControl.StatusText = "OSC In";
            mediaStatusControl.StatusText = "Media";
            soundStatusControl.StatusText = "Music";
            musicPlayerStatusControl.StatusText = "Music Player";
            speechStatusControl.StatusText = "Speech";
            processorStatusControl.StatusText = "CPU";
            wiiStatusControl.StatusText = "Wii";
            webJamsStatusControl.StatusText = "WebJams";
            formulaStatusControl.StatusText = "Formula Errors";
            formulaStatusControl.Cursor = Cursors.Hand;
            formulaStatusControl.MouseDown += FormulaStatusControl_MouseDown;
            midiStatusControl.StatusText = "MIDI";
            abletonLinkStatusControl.StatusText = "Ableton Link";
            os2lStatusControl.StatusText = "OS2L";
            tuioStatusControl.StatusText = "TUIO";
            dateTimeStatusControl.StatusText = "Date&Time";
            licenceStatusControl.StatusText = "License";
            trialStatusControl.StatusText = "Trial";
            trialStatusControl.ToolTipText = "Running in trial mode. Jalromex needs to cooldown from time to time.\rBuy for non-stop action.";

            // The CPU indicator is the only one made visible here; the others stay collapsed until
            // refresh decides.
            processorStatusControl.Visible = true;
            // The internal-error and formula indicators keep these fixed severities. refresh only
            // toggles their visibility and tooltip text.
            consoleStatusControl.Status = ModuleStatusControl.EStatus.error;
            formulaStatusControl.Status = ModuleStatusControl.EStatus.warning;

            // The timer starts before setup, and its early ticks return at the m_console check.
            m_timer = new System.Windows.Threading.DispatcherTimer();
            m_timer.Interval = TimeSpan.FromMilliseconds(1000);
            m_timer.Tick += m_timer_Tick;
            m_timer.Start();
        }

        /// <summary>
        /// Clicking again while the window is open focuses that window instead of opening a second
        /// one. The indicator only becomes visible after refresh, which needs setup, so m_view and
        /// m_consoleViewModel are set by the time of a click.
        /// </summary>
        void FormulaStatusControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (m_formulaErrorsWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_formulaErrorsWindow);
                return;
            }
            m_formulaErrorsWindow = new GridsWithFormulaErrorsBrowserWindow(m_consoleViewModel.OverallControl);
            // The main window becomes the owner of the browser window.
            m_formulaErrorsWindow.Owner = m_view.MainWindow;
            EventHandler closedHandler = delegate (object s, EventArgs args)
            {
                m_formulaErrorsWindow = null;
            };
            m_formulaErrorsWindow.Closed += closedHandler;
            m_formulaErrorsWindow.Show();
        }

        /// <summary>
        /// Must be called before the timer can refresh anything. Console status events update the
        /// internal-error tooltip as they arrive rather than on the tick.
        /// </summary>
        public void setup(IMainView view, ConsoleViewModel viewModel)
        {
            m_consoleViewModel = viewModel;
            m_console = viewModel.Model;
            m_view = view;

            m_console.Status.OnEvent += Status_OnEvent;
        }
        
        public void stop()
        {
            m_timer.Stop();
        }

        /// <summary>
        /// Returns until setup has set the console.
        /// </summary>
        void m_timer_Tick(object sender, EventArgs e)
        {
            if (m_console == null)
                return;

            refresh();
        }

        /// <summary>
        /// Rebuilds the tooltip from the whole status text on every event, not just the new one.
        /// </summary>
        void Status_OnEvent(SubsystemStatus.Event e)
        {
            consoleStatusControl.ToolTipText = m_console.Status.ToString();
        }

        /// <summary>
        /// CPU thresholds on FreeCPUPercent: 3 gives error, 20 gives warning, and 30 gives ok,
        /// because 30 is not below 30.
        /// </summary>
        void refresh()
        {
            consoleStatusControl.Visible = m_console.Status.HasErrors;

            if (m_console.FreeCPUPercent < 5)
            {
                processorStatusControl.ToolTipText = "Your computer can't keep up with your ambitious project. Please adjust the refresh rates in the general configuration panel.";
                processorStatusControl.Status = ModuleStatusControl.EStatus.error;
                
            }
            else if (m_console.FreeCPUPercent < 30)
            {
                processorStatusControl.ToolTipText = "Your computer is having a hard time. You can adjust the refresh rates in the general configuration panel.";
                processorStatusControl.Status = ModuleStatusControl.EStatus.warning;
            }
            else
            {
                processorStatusControl.ToolTipText = "Your computer is happy and drinking tea.";
                processorStatusControl.Status = ModuleStatusControl.EStatus.ok;
            }

            if (m_console.GlobalStatus.HasWarningsOfClass(SubsystemStatus.EventClass.GridFormula))
            {
                formulaStatusControl.Visible = true;

                string warning = "Some formulas contain error:\r";

                var errors = m_console.GlobalStatus.getWarningsOfClass(SubsystemStatus.EventClass.GridFormula);
                // At most three formula warnings are listed. With five, the tooltip holds the
                // header plus the first three, joined by "\r" with no trailing separator.
                int nbWarnings = Math.Min(3, errors.Count);
                for (int i=0; i<nbWarnings; i++)
                {
                    warning += errors[i].ToString();
                    if (i != nbWarnings - 1)
                        warning += "\r";
                }
                formulaStatusControl.ToolTipText = warning;
            }
            else
            {
                formulaStatusControl.Visible = false;
            }

            // Shown only when the licence type is Trial.
            trialStatusControl.Visible = m_view.LicenceManager.Licence.Type == Model.Licence.Licence.LicenceType.Trial;

            // The visibility rules differ: some indicators show when the subsystem is connected,
            // enabled or active, or has errors. ArtNet, sACN, both KiNET indicators, licence,
            // media and date/time show only on errors or warnings. DMX shows when fixtures are
            // registered, and Wii only when connected.
            updateStatusControl(m_console.SoundManager.IsConnected || m_console.SoundManager.Status.HasErrors, soundStatusControl, m_console.SoundManager.Status, "Music analysers are on. Nice music by the way.");
            updateStatusControl(m_console.SpeechRecognitionManager.IsEnabled || m_console.SpeechRecognitionManager.Status.HasErrors, speechStatusControl, m_console.SpeechRecognitionManager.Status, "Speech recognition is active.");
            updateStatusControl(m_console.Registrar.NbFixtures>0, dmxStatusControl, m_console.DMXStatus, "DMX is flowing to your lights!");
            updateStatusControl(m_console.OSCOutputManager.IsActive || m_console.OSCOutputManager.Status.HasErrors, oscOutStatusControl, m_console.OSCOutputManager.Status, "OSC is getting out.");
            updateStatusControl(m_console.OSCInputManager.IsActive || m_console.OSCInputManager.Status.HasErrors, oscInStatusControl, m_console.OSCInputManager.Status, "OSC is coming in.");
            updateStatusControl(m_console.MusicPlayerManager.IsActive || m_console.MusicPlayerManager.Status.HasErrors, musicPlayerStatusControl, m_console.MusicPlayerManager.Status, "The Jalromex Music Player is connected.");
            updateStatusControl(m_console.WiiManager.IsConnected, wiiStatusControl, m_console.WiiManager.Status, "Wiimotes are connected.");
            updateStatusControl(m_console.ArtnetManager.Status.HasErrors || m_console.ArtnetManager.Status.HasWarnings, artnetStatusControl, m_console.ArtnetManager.Status, "ArtNet is cool.");
            updateStatusControl(m_console.ACNServer.Status.HasErrors || m_console.ACNServer.Status.HasWarnings, acnStatusControl, m_console.ACNServer.Status, "sACN is cool.");
            updateStatusControl(m_console.KiNetV1Server.Status.HasErrors || m_console.KiNetV1Server.Status.HasWarnings, kiNetV1StatusControl, m_console.KiNetV1Server.Status, "KiNET v1 is cool.");
            updateStatusControl(m_console.KiNetV2Server.Status.HasErrors || m_console.KiNetV2Server.Status.HasWarnings, kiNetV2StatusControl, m_console.KiNetV2Server.Status, "KiNET v2 is cool.");
            updateStatusControl(m_view.LicenceManager.Status.HasErrors || m_view.LicenceManager.Status.HasWarnings, licenceStatusControl, m_view.LicenceManager.Status, "No problemo.");
            updateStatusControl(m_console.TuioManager.IsConnected || m_console.TuioManager.Status.HasErrors, tuioStatusControl, m_console.TuioManager.Status, "Receiving TUIO data.");
            updateStatusControl(m_console.MidiManager.IsConnected || m_console.MidiManager.Status.HasErrors, midiStatusControl, m_console.MidiManager.Status, "MIDI devices detected.");
            updateStatusControl(m_console.AbletonLinkManager.IsEnabled || m_console.AbletonLinkManager.Status.HasErrors, abletonLinkStatusControl, m_console.AbletonLinkManager.Status, "Ableton Link is enabled.");
            updateStatusControl(m_console.OS2LManager.IsActive || m_console.OS2LManager.Status.HasErrors, os2lStatusControl, m_console.OS2LManager.Status, "OS2L clients connected.");
            updateStatusControl(m_console.MediaManager.Status.HasWarnings || m_console.MediaManager.Status.HasErrors, mediaStatusControl, m_console.MediaManager.Status, "All clear.");
            updateStatusControl(m_console.DateTimeManager.Status.HasWarnings || m_console.DateTimeManager.Status.HasErrors, dateTimeStatusControl, m_console.DateTimeManager.Status, "All clear.");
            
            // Called after the IsActive reads above. Moving these resets earlier would make those
            // reads see the state after the reset.
            m_console.OSCOutputManager.resetActiveState();
            m_console.OSCInputManager.resetActiveState();
            m_console.MusicPlayerManager.resetActiveState();
        }

        /// <summary>
        /// A hidden indicator keeps its previous severity and tooltip. Errors take precedence over
        /// warnings, and a status with neither shows okMessage instead of the status text.
        /// </summary>
        void updateStatusControl(bool visible, ModuleStatusControl control, SubsystemStatus status, string okMessage)
        {
            control.Visible = visible;

            if (!visible)
                return;

            if (status.HasErrors)
            {
                control.Status = ModuleStatusControl.EStatus.error;
                control.ToolTipText = status.ToString();
            }
            else if (status.HasWarnings)
            {
                control.Status = ModuleStatusControl.EStatus.warning;
                control.ToolTipText = status.ToString();
            }
            else
            {
                control.Status = ModuleStatusControl.EStatus.ok;
                control.ToolTipText = okMessage;
            }
        }
    }
}
