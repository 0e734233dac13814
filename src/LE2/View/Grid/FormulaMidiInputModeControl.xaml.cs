/*
 * Lets the user bind the selected formulas to one MIDI note or control-change message. The user
 * can click an element in the channel grid or take the last message the MidiManager received. The
 * type and channel combo boxes choose which part of the grid is shown, while m_inputMode holds the
 * stored binding, and updateSelectionVisible highlights that binding only when the shown type and
 * channel match it. Changes reach the model through CommandKeeper commands, and m_updateSuspended
 * blocks the per-channel command while the code moves the combo boxes itself. init attaches the
 * manager to the grid lazily, on first use or when a mapped formula is loaded.
 */
using LE.Model;
using LE.Model.Midi;
using LE2.Controller.Command;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Grid {
    public partial class FormulaMidiInputModeControl : UserControl, FormulaInputModeControl {
        /// <summary>
        /// These are the positions of the entries in typeBox. The code casts typeBox.SelectedIndex
        /// to FormulaMidiInputMode.EMessageType and compares it with (int)MessageType, so the item
        /// order must match that enum.
        /// </summary>
        private const int NOTE_MESSAGE_TYPE = 0;
        private const int CC_MESSAGE_TYPE = 1;

        private FormulaMidiInputMode m_inputMode = new FormulaMidiInputMode();
        private MidiChannelControl m_latestMidiMessageControl;
        private MidiManager m_manager;
        private bool m_isInitialized;
        /// <summary>
        /// True while the code sets the combo boxes itself, so channelBox_SelectionChanged does not
        /// issue a separate channel command.
        /// </summary>
        private bool m_updateSuspended;

        public FormulaMidiInputModeControl(MidiManager manager) {
            InitializeComponent();
            m_manager = manager;

            midiChannelsControl.OnSelected += midiChannelsControl_OnSelected;

            // Channels are shown 1-based but stored 0-based: item i displays i + 1, so
            // SelectedIndex is the channel index itself.
            for (int i = 0; i < MidiManager.NB_CHANNELS; ++i) {
                channelBox.Items.Add(i + 1);
            }
            // These defaults are set before the SelectionChanged handlers are attached below, so
            // building the control issues no commands.
            channelBox.SelectedIndex = 0;
            typeBox.SelectedIndex = 0;
            displayModeBox.SelectedIndex = 0;

            m_latestMidiMessageControl = new MidiChannelControl(0, 127);
            m_latestMidiMessageControl.HorizontalAlignment = HorizontalAlignment.Left;
            m_latestMidiMessageControl.setText("", "");
            m_latestMidiMessageControl.Width = 12;
            m_latestMidiMessageControl.Height = 12;
            latestMessageContainer.Children.Add(m_latestMidiMessageControl);

            latestMessageBtn.Click += latestMessageBtn_Click;
            typeBox.SelectionChanged += typeBox_SelectionChanged;
            channelBox.SelectionChanged += channelBox_SelectionChanged;
            displayModeBox.SelectionChanged += displayModeBox_SelectionChanged;
        }

        public List<BaseFormula> Formulas {
            get { return m_inputMode.Formulas; }
            set {
                m_inputMode.Formulas = value;
                useCurrentMidiConfigFromFormula();
            }
        }

        public FormulaInputModeType InputModeType => FormulaInputModeType.midi;

        public string Name => m_inputMode.Name;

        public void use() {
            init();
            useCurrentMidiConfigFromFormula();
        }

        public void refreshValues() {
            midiChannelsControl.refreshValues();
            refreshLatestMessage();
        }

        /// <summary>
        /// Builds a label from a type prefix, the 1-based channel as two digits with a colon, then
        /// the element: a note name in display modes 0 and 1 (each passes a different second
        /// argument to computeNoteName) or otherwise a 1-based number. For example, a control
        /// message with channel 2 and id 7 in number mode gives "CC03:8".
        /// </summary>
        private void refreshLatestMessage() {
            var latestMessage = m_manager.getLatestMessage();
            var midiText = "";
            if (displayModeBox.SelectedIndex == 0) {
                midiText = MidiChannelsControl.computeNoteName(latestMessage.id, 0);
            } else if (displayModeBox.SelectedIndex == 1) {
                midiText = MidiChannelsControl.computeNoteName(latestMessage.id, 12);
            } else {
                midiText = string.Format("{0}", latestMessage.id + 1);
            }
            midiText = string.Format("{0:00}:", latestMessage.channel + 1) + midiText;
            if (latestMessage.type == MidiManager.MessageType.controls) {
                midiText = "CC" + midiText;
            } else {
                midiText = "N" + midiText;
            }
            latestMessageLabel.Content = midiText;
            m_latestMidiMessageControl.Value = latestMessage.intensity;
        }

        /// <summary>
        /// Copies the latest message into the type, channel and selected element while updates are
        /// suspended. It then stores the whole binding with one FormulaInputModeCommand instead of
        /// a channel command followed by a second command.
        /// </summary>
        private void latestMessageBtn_Click(object sender, RoutedEventArgs e) {
            m_updateSuspended = true;
            var latestMessage = m_manager.getLatestMessage();
            typeBox.SelectedIndex = latestMessage.type == MidiManager.MessageType.notes ? NOTE_MESSAGE_TYPE : CC_MESSAGE_TYPE;
            channelBox.SelectedIndex = latestMessage.channel;
            midiChannelsControl.SelectedId = latestMessage.id;
            m_updateSuspended = false;

            // The type is read back from typeBox, which was just set from the message.
            m_inputMode.set((FormulaMidiInputMode.EMessageType)typeBox.SelectedIndex, latestMessage.channel, latestMessage.id);
            CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
        }

        private void displayModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (displayModeBox.SelectedIndex == 0) {
                midiChannelsControl.displayNoteNames(0);
            } else if (displayModeBox.SelectedIndex == 1) {
                midiChannelsControl.displayNoteNames(12);
            } else {
                midiChannelsControl.displayNoteNumbers();
            }
        }

        /// <summary>
        /// The grid always follows the chosen channel, but the stored channel option changes only
        /// when the user picks the channel, not while updates are suspended.
        /// </summary>
        private void channelBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            midiChannelsControl.Channel = channelBox.SelectedIndex;
            if (!m_updateSuspended) {
                var value = midiChannelsControl.Channel;
                CommandKeeper.execute(new SetFormulaInputModeOptionsCommand(m_inputMode, o => o.Channel = value));
            }
            updateSelectionVisible();
        }

        private void typeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            MidiManager.MessageType type = MidiManager.MessageType.notes;
            if (typeBox.SelectedIndex == CC_MESSAGE_TYPE) {
                type = MidiManager.MessageType.controls;
            }
            midiChannelsControl.MessageType = type;
            updateSelectionVisible();
        }

        /// <summary>
        /// Highlights the stored element only if a binding exists (ElementId not -1) and the grid
        /// shows its type and channel; otherwise it clears the highlight, so browsing another
        /// channel does not show a stale selection.
        /// </summary>
        private void updateSelectionVisible() {
            int id = m_inputMode.ElementId;
            if ((id != -1) && (typeBox.SelectedIndex == (int)m_inputMode.MessageType) && midiChannelsControl.Channel == m_inputMode.Channel) {
                midiChannelsControl.SelectedId = id;
            } else {
                midiChannelsControl.SelectedId = -1;
            }
        }

        // MARK: private methods
        private void useCurrentMidiConfigFromFormula() {
            if (m_inputMode.Formula == null) return;

            m_updateSuspended = true;
            // Only a bound formula already in MIDI mode restores type, channel and element and
            // enables the options; a null Channel falls back to index 0. Setting typeBox and
            // channelBox here can run their handlers, which reapply the highlight through
            // updateSelectionVisible.
            if (m_inputMode.ElementId != -1 && m_inputMode.InputModeType == FormulaInputModeType.midi) {
                init();

                midiChannelsControl.SelectedId = m_inputMode.ElementId;
                typeBox.SelectedIndex = (int)m_inputMode.MessageType;
                channelBox.SelectedIndex = m_inputMode.Channel.GetValueOrDefault();
                optionsControl.IsEnabled = true;
            } else {
                midiChannelsControl.SelectedId = -1;
                optionsControl.IsEnabled = false;
            }

            optionsControl.setModel(m_inputMode);
            m_updateSuspended = false;
        }


        /// <summary>
        /// An id of -1 means the grid was deselected; it leaves the stored binding unchanged.
        /// </summary>
        private void midiChannelsControl_OnSelected(MidiChannelsControl control, int id) {
            if (id != -1) {
                m_inputMode.set((FormulaMidiInputMode.EMessageType)typeBox.SelectedIndex, midiChannelsControl.Channel, id);
                CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
            }
        }

        /// <summary>
        /// Gives the grid its manager once; later calls return at once.
        /// </summary>
        private void init() {
            if (m_isInitialized) return;
            midiChannelsControl.Manager = m_manager;
            m_isInitialized = true;
        }
    }
}
