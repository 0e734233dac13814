/*
 * Builds a panel of MidiChannelControl tiles, one per note number, when a MidiManager is assigned,
 * and keeps them in step with that manager. refreshValues polls the manager for each tile's note
 * or controller intensity on the current channel, depending on MessageType. A double-click writes
 * a typed value back to the manager. A mouse press selects a tile and raises OnSelected. Labels
 * can switch between note names with an octave offset and plain 1-based numbers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LE.Model.Midi;
using LE.Model;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for MidiChannelsControl.xaml
    /// </summary>
    public partial class MidiChannelsControl : UserControl
    {
        public delegate void OnSelectedHandler(MidiChannelsControl control, int id);
        /// <summary>
        /// Tiles are kept in id order: initGrid gives the tile at index i the Id i, and SelectedId
        /// relies on this when it indexes the list by id.
        /// </summary>
        private List<MidiChannelControl> m_controls = new List<MidiChannelControl>();

        private MidiManager m_manager;

        private MidiManager.MessageType m_messageType;

        private int m_channel = 0;
        /// <summary>
        /// -1 means no tile is selected.
        /// </summary>
        private int m_selectedId = -1;
        public MidiChannelsControl()
        {
            InitializeComponent();
        }

        public MidiManager Manager
        {
            get { return m_manager; }
            set
            {
                m_manager = value;
                // Tiles are created here, so nothing is shown or refreshed until a manager is set.
                initGrid();
            }
        }

        public MidiManager.MessageType MessageType
        {
            get { return m_messageType; }
            set
            {
                m_messageType = value;
            }
        }

        public int Channel
        {
            get { return m_channel; }
            set
            {
                m_channel = value;
            }
        }

        public event OnSelectedHandler OnSelected;

        public int SelectedId
        {
            get
            {
                return m_selectedId;
            }
            set
            {
                // The same id returns early, so the tile is not re-animated or scrolled again.
                if (value == m_selectedId)
                {
                    return;
                }

                // Clears the old highlight first; any id other than -1 must lie between 0 and
                // NB_NOTES - 1.
                if (m_selectedId != -1)
                {
                    m_controls[m_selectedId].IsSelected = false;
                }
                m_selectedId = value;

                if (m_selectedId != -1)
                {
                    m_controls[m_selectedId].IsSelected = true;
                    // Asks any enclosing scroll viewer to show the newly selected tile.
                    m_controls[m_selectedId].BringIntoView();
                }
            }
        }


        /// <summary>
        /// In this method we update the channels values (change the level of lighting on the background of each channel).
        /// </summary>
        public void refreshValues()
        {
            // Each tile's Id is the note or controller number passed to the manager; a tile
            // updates only when the intensity differs from its current value.
            foreach (MidiChannelControl control in m_controls)
            {
                if (m_messageType == MidiManager.MessageType.notes)
                {
                    control.Value = m_manager.getNoteIntensity(Channel, control.Id);
                }
                else
                {
                    control.Value = m_manager.getControlIntensity(Channel, control.Id);
                }
            }
        }

        public void displayNoteNames(int offset)
        {
            foreach (MidiChannelControl control in m_controls)
            {
                // The tooltip pairs the name with the 1-based number, e.g. "C3 (61)" for id 60
                // with offset 0.
                String noteName = computeNoteName(control.Id, offset);
                control.setText(noteName,
                    String.Format("{0} ({1})", noteName, control.Id + 1));
            }
        }

        public void displayNoteNumbers()
        {
            foreach (MidiChannelControl control in m_controls)
            {
                String noteName = String.Format("{0}", control.Id + 1);
                // Empty extra text leaves only the percentage in the tile's tooltip.
                control.setText(noteName, "");
            }
        }
        public static String computeNoteName(int id, int offset)
        {
            // The offset shifts the id before naming, which moves where each octave starts.
            id += offset;
            String[] NOTE_NAMES =
                {"C ", "C#", "D ", "D#", "E ", "F ", "F#", "G ", "G#", "A ", "A#", "B "};

            // Ids below 24 after the offset get no name; e.g. id 60 gives 60 / 12 - 2 = 3 and
            // "C3", while id 10 gives -2 and returns the unshifted 1-based number "11".
            int octave = id / 12 - 2;
            if (octave >= 0)
            {
                // Trim drops the padding space of natural notes, e.g. "C " becomes "C".
                return NOTE_NAMES[id % 12].Trim() + (octave).ToString();
            }
            return String.Format("{0}", id + 1 - offset);
        }
        private void initGrid()
        {
            for (int i = 0; i < MidiManager.NB_NOTES; i++)
            {
                // Each tile covers MIDI values 0 to 127.
                MidiChannelControl control = new MidiChannelControl(0, 127);
                control.Id = i;
                control.MouseDown += control_MouseDown;
                control.MouseDoubleClick += Control_MouseDoubleClick;
                m_controls.Add(control);
                panel.Children.Add(control);
            }

            // Labels start as note names with no offset.
            displayNoteNames(0);
        }

        private void control_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            MidiChannelControl ctrl = sender as MidiChannelControl;
            // Selection is updated before listeners are told, so handlers see the new SelectedId.
            SelectedId = ctrl.Id;
            if (OnSelected != null)
            {
                OnSelected(this, ctrl.Id);
            }
        }

        private void Control_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MidiChannelControl ctrl = sender as MidiChannelControl;

            EnterANumberWindow window = new EnterANumberWindow(0, 127, 0);
            window.Question = "Enter a new MIDI value 0-127 for " + ctrl.getText();
            // Prefills the dialog with the tile's current value.
            window.Value = (decimal)ctrl.Value;
            // A cancelled dialog leaves the manager unchanged.
            if (!window.ShowDialog().Value)
            {
                return;
            }

            if (m_messageType == MidiManager.MessageType.notes)
            {
                // The tile's Value is not set here; the tile picks up the new intensity on the
                // next refreshValues.
                m_manager.setNoteIntensity(Channel, (byte)ctrl.Id, (byte)window.Value);
            }
            else
            {
                m_manager.setControlIntensity(Channel, (byte)ctrl.Id, (byte)window.Value);
            }
        }
    }
}
