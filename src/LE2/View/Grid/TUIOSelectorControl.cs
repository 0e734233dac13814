using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Grid
{
    /// <summary>
    /// One TUIO cursor or object in the TUIO input mode: its number, then one cell per parameter (on, x, y[, angle]) lit by
    /// its value (0..100); a click on a cell tells the owner which item and parameter was chosen.
    /// </summary>
    public class TUIOSelectorControl : UserControl
    {
        private static readonly string[] PARAM_NAMES = { "on", "x", "y", "angle" };

        private readonly int m_itemId;
        private readonly FormulaTUIOInputModeControl m_owner;
        private readonly List<MidiChannelControl> m_paramControls = new List<MidiChannelControl>();

        public TUIOSelectorControl(int itemId, int number, int nbParams, FormulaTUIOInputModeControl owner)
        {
            m_itemId = itemId;
            m_owner = owner;

            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = number.ToString(), Width = 30, VerticalAlignment = VerticalAlignment.Center });
            // nbParams must be at most PARAM_NAMES.Length (4), or the name lookup throws.
            for (int i = 0; i < nbParams; i++)
            {
                MidiChannelControl control = new MidiChannelControl(0, 100);
                control.Width = 40;
                control.setText(PARAM_NAMES[i], "");
                // A copy of i is needed because a for loop shares one i across iterations, so
                // every handler would otherwise see the final value.
                int paramId = i;
                control.MouseDown += (object sender, MouseButtonEventArgs e) => m_owner.onParamSelected(m_itemId, paramId);
                m_paramControls.Add(control);
                panel.Children.Add(control);
            }
            Content = panel;
        }

        public void setSelection(int paramId)
        {
            // A paramId outside the range deselects every cell. BringIntoView then scrolls this
            // row into sight.
            for (int i = 0; i < m_paramControls.Count; i++)
            {
                m_paramControls[i].IsSelected = i == paramId;
            }
            BringIntoView();
        }

        public void clearSelection()
        {
            foreach (MidiChannelControl control in m_paramControls)
            {
                control.IsSelected = false;
            }
        }

        public void setValue(int paramId, double value)
        {
            // paramId must be a valid cell index.
            m_paramControls[paramId].Value = value;
        }
    }
}
