/*
 * Shows an activation slider and a speed slider for one activable item, and binds them to the
 * matching attributes of the fixture whose id equals the item's activable id. The user can enable,
 * change or disable that id, and each change runs as a command through CommandKeeper. init must
 * run before any button is clicked, because the handlers use the item and the overall control
 * without null checks. A 50 ms WinForms timer refreshes the slider values while the control is
 * visible, and visibility changes start and stop it. When a slider is entered, it is passed to the
 * overall control as the selected slider.
 */
using System;
using System.Linq;
using LE.Model;
using LE.Model.Fixtures;
using LE2.Model.Grid;
using System.Windows;
using System.Windows.Controls;
using LE2.View.Board;
using LE2.Controller.Command;

namespace LE2.View.Grid.GridList {
    public partial class GridSlidersControl : UserControl {
        /// <summary>
        /// Stored even when no overall control is set yet, so init can select it again later.
        /// </summary>
        private SliderControl m_selectedSlider;
        private OverallControl m_overallControl;
        private ActivableItem m_activableItem;
        private System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        public GridSlidersControl() {
            InitializeComponent();
            activationSlider.OnEnter += slider_OnEnter;
            speedSlider.OnEnter += slider_OnEnter;
            this.enableActivableIdBtn.Click += this.enableActivableIdBtn_Click;
            this.changeActivableIdBtn.Click += this.changeActivableIdBtn_Click;
            this.disableActivableIdBtn.Click += this.disableActivableIdBtn_Click;
            activationSlider.Text = "activation";
            speedSlider.Text = "speed";
            // 50 ms gives about 20 slider refreshes per second.
            m_timer.Interval = 50;
            m_timer.Tick += timer_Tick;
            this.IsVisibleChanged += GridSlidersControl_IsVisibleChanged;
        }
        public void init(OverallControl overallControl, ActivableItem activableItem)
        {
            // Unsubscribing from the previous item stops its later id changes from rewriting this
            // control once it shows another item.
            if(m_activableItem != null) m_activableItem.ActivableIdChanged -= m_activableItem_ActivableIdChanged;

            m_overallControl = overallControl;
            m_activableItem = activableItem;
            activationSlider.Formula = activableItem.ActivationFormula;
            speedSlider.Formula = activableItem.TimeMultiplierFormula;
            // Called directly so the buttons, id box and slider attributes match the new item
            // before any change event arrives.
            m_activableItem_ActivableIdChanged(m_activableItem);
            m_activableItem.ActivableIdChanged += m_activableItem_ActivableIdChanged;

            // After a re-init the overall control is pointed at the previously selected slider
            // again, if that slider still reports itself selected.
            if (m_selectedSlider != null && m_selectedSlider.IsSelected) selectSlider(m_selectedSlider);
        }


        /// <summary>
        /// Formulas are compared with ==, and a formula that matches neither slider selects
        /// nothing.
        /// </summary>
        public void selectSliderByFormula(BaseFormula formula) {
            if (activationSlider.Formula == formula) {
                selectSlider(activationSlider);
            }
            else if (speedSlider.Formula == formula) {
                selectSlider(speedSlider);
            }
        }


        private void m_activableItem_ActivableIdChanged(ActivableItem item)
        {
            // An empty id means the item has no id, so only the enable button shows; otherwise the
            // id box shows instead.
            if (item.ActivableId == "")
            {
                enableActivableIdBtn.Visibility = Visibility.Visible;
                activableIdBox.Visibility = Visibility.Hidden;
            }
            else {
                enableActivableIdBtn.Visibility = Visibility.Hidden;
                activableIdBox.Visibility = Visibility.Visible;
            }

            // If no fixture has this id, both sliders lose their attribute. FirstOrDefault also
            // gives null when the fixture lacks that attribute type.
            Fixture fixture = m_overallControl.Console.Registrar.getFixtureById(item.ActivableId);
            if (fixture != null)
            {
                activationSlider.Attribute = fixture.Attributes.FirstOrDefault((a) => { return a.Type == LE.Model.Fixtures.Attribute.EAttributeType.itemActivation; });
                speedSlider.Attribute = fixture.Attributes.FirstOrDefault((a) => { return a.Type == LE.Model.Fixtures.Attribute.EAttributeType.itemSpeed; });
            }
            else {
                activationSlider.Attribute = null;
                speedSlider.Attribute = null;
            }
            changeActivableIdBox.Text = item.ActivableId;

        }

        private void GridSlidersControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (this.IsVisible) {
                // Refreshes at once so the values are current without waiting for the first 50 ms
                // tick.
                timer_Tick(null, null);
                m_timer.Start();
            } else {
                m_timer.Stop();
            }
        }
        private void timer_Tick(object sender, EventArgs e) {
            // Guards against a tick that is handled after the control has been hidden.
            if (!this.IsVisible) return;
            activationSlider.refreshValues();
            speedSlider.refreshValues();
        }

        private void slider_OnEnter(SliderControl control) {
            selectSlider(control);
        }

        private void selectSlider(SliderControl control) {
            m_selectedSlider = control;
            if (m_overallControl == null) return;
            // The as cast passes null when the slider is not a FormulaSliderControl.
            m_overallControl.selectSlider(control as FormulaSliderControl);
        }

        private void changeActivableIdBtn_Click(object sender, RoutedEventArgs e) {
            try
            {
                RenameGridWindow dialog = new RenameGridWindow();
                dialog.Text = m_activableItem.ActivableId;
                dialog.Title = "Enter attribute Id for " + m_activableItem.Name;
                // A cancelled dialog returns without running any command.
                if (!dialog.ShowDialog().Value) return;

                CommandKeeper.execute(new SetActivableItemIdCommand(m_activableItem, dialog.Text));
            }
            catch (ValidationException ee)
            {
                // Id validation failures are reported as info and other failures as errors.
                m_overallControl.Console.EventHandler.onInfo("Bad Id", ee.Message);
            }
            catch (Exception ee)
            {
                m_overallControl.Console.EventHandler.onError("Cannot Disable Id", ee.Message);
            }
        }

        private void disableActivableIdBtn_Click(object sender, RoutedEventArgs e) {
            try
            {
                CommandKeeper.execute(new DisableActivableItemCommand(m_activableItem, m_overallControl.Console.GridManager));
            }
            catch (Exception ee)
            {
                m_overallControl.Console.EventHandler.onError("Cannot Disable Id", ee.Message);
            }
        }

        private void enableActivableIdBtn_Click(object sender, RoutedEventArgs e) {
            RenameGridWindow dialog = new RenameGridWindow();
            dialog.Title = "Enter attribute Id for " + m_activableItem.Name;
            // Pre-fills the dialog with the item's name as the suggested id.
            dialog.Text = m_activableItem.Name;
            // The dialog runs outside the try block, so only the command's exceptions are caught
            // and reported.
            if (!dialog.ShowDialog().Value) return;

            try
            {
                CommandKeeper.execute(new EnableActivableItemCommand(m_activableItem, dialog.Text));
            }
            catch (ValidationException ee)
            {
                m_overallControl.Console.EventHandler.onInfo("Bad Id", ee.Message);
            }
            catch (Exception ee)
            {
                m_overallControl.Console.EventHandler.onError("Cannot Assign Id", ee.Message);
            }
        }

    }
}
