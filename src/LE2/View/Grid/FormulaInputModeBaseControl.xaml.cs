/*
 * Hosts one control per formula input mode type inside transContainer and shows only the one
 * matching the current formula's mode. init must run first: it builds the mode controls from the
 * console's managers and makes the panel visible at near-zero opacity, and the first refreshValues
 * then collapses it, restores full opacity and applies the formula state. Setting Formulas
 * forwards the list to every mode control, moves the change and override subscriptions to the new
 * first formula and refreshes the layout; those events may come from another thread and are moved
 * onto the Dispatcher. Mode switches come from the selector, Alt shortcuts, formula changes and
 * history menu items, all going through selectInputMode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LE.View;
using LE.Model;

namespace LE2.View.Grid
{
	public partial class FormulaInputModeBaseControl : UserControl, KeyboardHandler
	{
		/// <summary>
		/// Only the first entry is treated as the Formula: it feeds the history view, the event
		/// subscriptions and the overridden state.
		/// </summary>
		List<BaseFormula> m_formulas = new List<BaseFormula>();
		public event EventHandler ShowGridsUsingAttribute;

        /// <summary>
        /// True from init until the first refreshValues; while set, updateFromFormulaState does
        /// nothing.
        /// </summary>
        private bool m_isInitializing = false;
        private IConsole m_console;
        private IMainView m_view;

        /// <summary>
        /// One control per mode type, filled by populateInputModeControls; a mode not in here makes
        /// the indexer lookups throw.
        /// </summary>
        private Dictionary<FormulaInputModeType, UserControl> m_inputModeControls = new Dictionary<FormulaInputModeType, UserControl>();

        /// <summary>
        /// Control currently shown; selectInputMode stops early when asked for this same control.
        /// </summary>
        private UserControl m_currentVisibleControl;

		public FormulaInputModeBaseControl()
		{
			InitializeComponent();
            selectorControl.OnInputModeSelected += selectorControl_OnInputModeSelected;


            inputModeHistoryBtn.Click += inputModeHistoryBtn_Click;

			var inputModeHistoryMenu = FindResource( "inputModeHistoryMenu" ) as ContextMenu;

			showGridsUsingAttributeBtn.Click += ShowGridsUsingAttributeBtn_Click;
		}

		void ShowGridsUsingAttributeBtn_Click(object sender, RoutedEventArgs e)
		{
			if (ShowGridsUsingAttribute != null)
			{
				ShowGridsUsingAttribute(this, EventArgs.Empty);
			}
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			// Example: a width of 1199 gives the third column 200 pixels, a width of 1200 or more
			// gives 300.
			if (sizeInfo.NewSize.Width < 1200)
			{
				container.ColumnDefinitions[2].Width = new GridLength(200);
			}
			else
			{
				container.ColumnDefinitions[2].Width = new GridLength(300);
			}
		}


        public bool onKeyDown(KeyEventArgs e)
        {
            // Other modifiers may be held along with Alt; only the five keys below are handled,
            // and true tells the caller the key was consumed.
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Alt) > 0)
            {
                switch (e.Key)
                {
                    //Select and use input modes
                    case Key.S:
                        // Passing true calls the mode control's use(), applying that mode to the
                        // formula instead of only showing it.
                        selectInputMode(FormulaInputModeType.sound,true);
                        return true;
                    case Key.W:
                        selectInputMode(FormulaInputModeType.wii, true);
                        return true;
                    case Key.M:
                        selectInputMode(FormulaInputModeType.midi,true);
                        return true;
                    case Key.F:
                        selectInputMode(FormulaInputModeType.formula,true);
                        return true;
                    case Key.Space:
                        selectInputMode(FormulaInputModeType.manual,true);
                        return true;
                }
            }

            return false;
        }

        public void init(IConsole console,IMainView view)
        {
            m_isInitializing = true;

            m_console = console;
            m_view = view;

            populateInputModeControls();

            history.ZoomOutLevel = m_console.SimulationFramesPerSecondMultiplier;

            // Near-zero opacity while Visible lets the panel and its mode controls take part in
            // layout without being seen; the first refreshValues collapses it and sets opacity
            // back to 1.
            Opacity = 0.0001;
            Visibility = Visibility.Visible;
        }

		/// <summary>
		/// If more than one formula is given then the history won't work
		/// 
		/// </summary>
		public BaseFormula Formula
		{
			get
			{
                if (m_formulas == null || m_formulas.Count == 0)
                {
                    return null;
                }

                return m_formulas[0];
			}
			// A null value becomes an empty list, so the Formula getter then returns null.
			set 
			{
                var formulas = new List<BaseFormula>();

                if (value != null)
                {
                    formulas.Add(value);
                }

                Formulas = formulas;
			}
		}

        public List<BaseFormula> Formulas
        {
            get
            {
                return m_formulas;
            }
            set
            {
                // Unsubscribes from the old first formula before m_formulas is replaced, because
                // Formula reads m_formulas.
                if (Formula != null)
                {
                    Formula.FormulaChange -= Formula_FormulaChange;
                    Formula.IsOverridenChanged -= Formula_IsOverridenChanged;
                }

                // Every mode control gets the new list, including null, before the null check
                // below.
                foreach (var control in m_inputModeControls.Values)
                {
                    (control as FormulaInputModeControl).Formulas = value;
                }

                m_formulas = value;

                // With a null list nothing is subscribed and the history and layout are left as
                // they were.
                if (value == null)
                {
                    return;
                }
                
                if (Formula != null)
                {
                    Formula.FormulaChange += Formula_FormulaChange;
                    Formula.IsOverridenChanged += Formula_IsOverridenChanged;
                }

                history.setFormula(Formula);
                

                updateFromFormulaState();
            }
        }

        public void refreshValues()
        {
            // First call after init: swaps the near-invisible state for a collapsed, fully opaque
            // one and applies the formula state, which may show the panel again.
            if (m_isInitializing)
            {
                Visibility = Visibility.Collapsed;
                Opacity = 1;
                m_isInitializing = false;
                updateFromFormulaState();
            }

            // While the panel is hidden, neither the history nor the mode controls are refreshed.
            if (!IsVisible)
            {
                return;
            }
                   
        
            history.refreshValues();

            // Only the shown mode control is polled; hidden ones are not refreshed.
            if (m_currentVisibleControl != null && m_currentVisibleControl.IsVisible)
            {
                (m_currentVisibleControl as FormulaInputModeControl).refreshValues();
            }
        }

        /// <summary>
        /// Relies on the formula mode control registered by populateInputModeControls; it is hidden
        /// while a modal panel is visible.
        /// </summary>
        public void onModalPanelVisibleChange(bool visible)
        {
            (m_inputModeControls[FormulaInputModeType.formula] as FormulaFormulaInputModeControl).IsFormulaControlVisible = !visible;
        }

        private void Formula_FormulaChange(IFormula formula)
        {
            // The formula may raise this on another thread; the handler re-queues itself on the UI
            // thread and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => Formula_FormulaChange(formula)));
                return;
            }

            // Passing false only shows the mode already stored in the formula, without calling
            // use() to apply it again.
            selectInputMode(Formula.InputModeData.Mode,false);
            updateInputModeHistory();
        }

		void Formula_IsOverridenChanged(BaseFormula formula, bool isOverriden)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => updateFromFormulaState()));
				return;
			}

			updateFromFormulaState();
		}

        void selectorControl_OnInputModeSelected(FormulaInputModeType mode)
        {
            selectInputMode(mode,true);
        }

        private void selectInputMode(FormulaInputModeType mode,bool use)
        {
            // The mode must have been registered; the dictionary indexer throws for an unknown
            // key.
            var control = m_inputModeControls[mode];

            if (control == null)
            {
                return;
            }

            (control as FormulaInputModeControl).Formulas = Formulas;

            if (m_currentVisibleControl == control)
            {
                return;
            }

            showInputModeControl(control);
            if (use)
            {
                (control as FormulaInputModeControl).use();
            }

            m_currentVisibleControl = control;
            selectorControl.SelectedInputMode = mode;
        }

        /// <summary>
        /// Returns to the mode stored in the formula, showing its control and calling use() on it.
        /// </summary>
        void selectorControl_OnInputModeCancelled()
        {
            var control = m_inputModeControls[Formula.InputModeData.Mode];

            if (control == null)
            {
                return;
            }

            showInputModeControl(control);
            (control as FormulaInputModeControl).use();
            m_currentVisibleControl = control;
        }


        /// <summary>
        /// Leaves exactly the given control visible and collapses every other mode control.
        /// </summary>
        private void showInputModeControl(UserControl control)
        {
            foreach (var inputModeControl in m_inputModeControls.Values)
            {
                if (inputModeControl != control)
                {
                    inputModeControl.Visibility = Visibility.Collapsed;
                }
                else
                {
                    inputModeControl.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// When overridden, shows only overridenBox. Otherwise it shows the stored mode's control
        /// and selector, and if that mode is not formula while Formula.Error is set, it switches to
        /// formula mode and applies it.
        /// </summary>
        private void updateFromFormulaState()
        {
            if (m_isInitializing)
            {
                return;
            }

            if (Formula == null)
            {
                    Visibility = Visibility.Collapsed;
                    return;
            }
            
            Visibility = Visibility.Visible;
                
            if (Formula.IsOverridden)
            {
                overridenBox.Visibility = Visibility.Visible;
                selectorControl.Visibility = Visibility.Collapsed;
                transContainer.Visibility = Visibility.Collapsed;
                inputModeHistoryBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                overridenBox.Visibility = Visibility.Collapsed;
                selectorControl.Visibility = Visibility.Visible;
                transContainer.Visibility = Visibility.Visible;
                // Collapsed here; updateInputModeHistory below decides whether it is shown.
                inputModeHistoryBtn.Visibility = Visibility.Collapsed;
                
                var mode = Formula.InputModeData.Mode;
                var control = m_inputModeControls[mode];
                
                selectorControl.SelectedInputMode = mode;
                
                if (m_currentVisibleControl!=null && m_currentVisibleControl != control)
                {
                    m_currentVisibleControl.Visibility = Visibility.Collapsed;
                }
                
                updateInputModeHistory();

                control.Visibility = Visibility.Visible;

                m_currentVisibleControl = control;
                
                // Example: a formula in midi mode with an Error is moved to formula mode with
                // use() called, so the error can be seen and edited.
                if (mode != FormulaInputModeType.formula)
                {
                    if (Formula.Error != null)
                    {
                        selectInputMode(FormulaInputModeType.formula, true);
                    }
                }
            }

            textLabel.Text = Formula.LogicalName;
        }

        private void updateInputModeHistory()
        {
            // Hidden when overridden or with no history; a single entry equal to the current
            // expression is hidden too, since the menu would have nothing to offer.
            bool show = !Formula.IsOverridden && Formula.InputModeHistory != null && Formula.InputModeHistory.Count > 0;

            if (show && Formula.InputModeHistory.Count==1 && Formula.InputModeHistory[0].expression == Formula.Formula)
            {
                show = false;
            }


            inputModeHistoryBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

		private void changeInputModeBtn_Click(object sender, RoutedEventArgs e)
		{
            
		}

        /// <summary>
        /// Adding order sets the child order inside transContainer.
        /// </summary>
        private void populateInputModeControls()
        {
            addInputModeControl(new FormulaSoundInputModeControl(m_console));
            addInputModeControl(new FormulaManualInputModeControl());
            addInputModeControl(new FormulaShapeInputModeControl());
            addInputModeControl(new FormulaFormulaInputModeControl(m_view));
            addInputModeControl(new FormulaWiiInputModeControl(m_console.WiiManager));
            addInputModeControl(new FormulaAbletonLinkInputModeControl(m_console.AbletonLinkManager));
            addInputModeControl(new FormulaOSCInputModeControl(m_console.OSCInputManager));
            addInputModeControl(new FormulaMidiInputModeControl(m_console.MidiManager));
            addInputModeControl(new FormulaDMXInputModeControl(m_console.DMXInputBuffer));
            addInputModeControl(new FormulaTUIOInputModeControl(m_console.TuioManager));
            
       
            addInputModeControl(new FormulaVideoInputModeControl(m_console.MediaManager));
        }

        private void addInputModeControl(UserControl control)
        {
            var mode = (control as FormulaInputModeControl).InputModeType;
            
            control.Visibility = Visibility.Collapsed;
            // Named from the enum value, e.g. "inputModemanual".
            control.Name = "inputMode"+ mode.ToString();

            // Dictionary.Add throws on a second control with the same InputModeType.
            m_inputModeControls.Add(mode, control);
            transContainer.Children.Add(control);
        }

        void inputModeHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            var inputModeHistoryMenu = FindResource("inputModeHistoryMenu") as ContextMenu;
            inputModeHistoryMenu.Items.Clear();
            // The entry matching the current expression is left out, as in updateInputModeHistory.
            foreach(var historyItem in Formula.InputModeHistory)
            {
                if (historyItem.expression == Formula.Formula)
                {
                    continue;
                }
                inputModeHistoryMenu.Items.Add(historyItem);
            }
            inputModeHistoryBtn.ContextMenu = inputModeHistoryMenu;
            inputModeHistoryMenu.IsOpen = true;
            
        }

        private void inputModeHistoryItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as System.Windows.Controls.Grid;
            var item = grid.Tag as FormulaInputModeHistoryItem;
            if (item != null)
            {
                try
                {
                    // Applies the item's data and expression to the whole Formulas list, then
                    // shows its mode with use set to false; any failure is reported through the
                    // view's error handler instead of propagating.
                    LE2.Controller.Command.CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeDataCommand(Formulas, item.data.clone(), item.expression));
                    selectInputMode(item.data.Mode, false);
                }
                catch(Exception ex)
                {
                    m_view.EventHandler.onError("Unable to change input",ex);
                }
            }
        }

	}
}
