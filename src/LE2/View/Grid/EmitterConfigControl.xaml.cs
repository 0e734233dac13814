/*
 * Edits the settings of the emitters currently selected in a WPF editor: direction toggles, color,
 * shader, delay and interpolation flags, range shape, delay speed multiplier and profile, plus one
 * formula slider per emitter formula. Assigning Emitters, or Emitter for a single one, moves the
 * change-event subscriptions to the new first emitter, copies that emitter's state into the
 * widgets and rebuilds the sliders. User edits become commands run through CommandKeeper over the
 * whole selection, and the emitter's change events then write the new values back into the
 * widgets. m_isUpdateSuspended is raised while code writes into the combo boxes, so their
 * SelectionChanged handlers do not issue a second command. OverallControl must be assigned before
 * a non-empty selection is set, because the setter switches its edit mode and selects a slider on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LE.Model;
using LE2.Model.Grid;
using LE2.View.Board;
using LE2.Controller.Command;
using LE2.Model;

namespace LE2.View.Grid
{
	public partial class EmitterConfigControl : UserControl, KeyboardHandler
	{
        /// <summary>
        /// The current selection. Only element 0 is watched for changes and shown in the widgets;
        /// commands act on every element.
        /// </summary>
        List<Emitter> m_emitters = new List<Emitter>();

		/// <summary>
		/// Sliders are created lazily by getSliderControl and are never removed, so this list only
		/// grows. Slider i shows formula i of each selected emitter.
		/// </summary>
		List<FormulaSliderControl> m_sliders = new List<FormulaSliderControl>();

		IConsole m_console;

		OverallControl m_overallControl;

		GridSimulation m_simulation;
        /// <summary>
        /// Position of the slider last entered, taken from sliderPanel.Children and reused as an
        /// index into m_sliders. It starts at 0, and the Emitters setter reselects it.
        /// </summary>
        int m_lastSelectedSliderIndex;

        /// <summary>
        /// Raised while code copies emitter values into combo boxes, so their SelectionChanged
        /// handlers return at once instead of running a command.
        /// </summary>
        bool m_isUpdateSuspended;

        public EmitterConfigControl()
		{
			InitializeComponent();
            addEmitterBtn.Click               += new RoutedEventHandler(addEmitterBtn_Click);

            // Each direction button carries its direction flag in Tag, so one shared handler,
            // directionBtn_Click, serves all eight buttons.
            topLeftDirectionBtn.Click        += new RoutedEventHandler(directionBtn_Click);
            topLeftDirectionBtn.Tag           = Emitter.EDirections.top_left;

            topMidDirectionBtn.Click         += new RoutedEventHandler(directionBtn_Click);
            topMidDirectionBtn.Tag            = Emitter.EDirections.top_mid;

            topRightDirectionBtn.Click       += new RoutedEventHandler(directionBtn_Click);
            topRightDirectionBtn.Tag          = Emitter.EDirections.top_right;

			midLeftDirectionBtn.Click        += new RoutedEventHandler(directionBtn_Click);
			midLeftDirectionBtn.Tag           = Emitter.EDirections.mid_left;

			toggleDirectionBtn.Click         += new RoutedEventHandler(toggleDirectionBtn_Click);

			midRightDirectionBtn.Click       += new RoutedEventHandler(directionBtn_Click);
			midRightDirectionBtn.Tag          = Emitter.EDirections.mid_right;

			botLeftDirectionBtn.Click        += new RoutedEventHandler(directionBtn_Click);
			botLeftDirectionBtn.Tag           = Emitter.EDirections.bot_left;

			botMidDirectionBtn.Click         += new RoutedEventHandler(directionBtn_Click);
			botMidDirectionBtn.Tag            = Emitter.EDirections.bot_mid;

			botRightDirectionBtn.Click       += new RoutedEventHandler(directionBtn_Click);
			botRightDirectionBtn.Tag          = Emitter.EDirections.bot_right;

			colorBox.SelectionChanged        += new SelectionChangedEventHandler(colorBox_SelectionChanged);
			editColorBtn.Click               += new RoutedEventHandler(editColorBtn_Click);

			independentSquareBox.Click       += new RoutedEventHandler(independentSquareBox_Click);
			independentDelayBox.Click        += new RoutedEventHandler(IndependentDelayBox_Click);
			interpolatePositionBox.Click     += new RoutedEventHandler(InterpolatePositionBox_Click);

			rangeShapeBox.SelectionChanged   += new SelectionChangedEventHandler(RangeShapeBox_SelectionChanged);
            // The delay speed boxes get their Tags before their SelectionChanged handlers are
            // attached, so those handlers can rely on every item having a Tag.
            initDelaySpeedMults();
            initSpeedProfiles();
            initRangeShapes();
			delaySpeedBox.SelectionChanged   += new SelectionChangedEventHandler(delaySpeedBox_SelectionChanged);
			delaySpeedProfileBox.SelectionChanged += new SelectionChangedEventHandler(delaySpeedProfileBox_SelectionChanged);
			initColorBox();
			// No emitter is set yet, so this shows the "no emitter selected" grid and hides the
			// config grid.
			refreshGridVisibilities();
		}

        /// <summary>
        /// Pairs a delay speed multiplier with a transform. It is stored in a delaySpeedBox item's
        /// Tag and matched against the emitter by both fields in updateDelaySpeedMultFromEmitter.
        /// </summary>
        class DelaySpeedInfo
        {
            public Point                        mult;
            public Emitter.EDelaySpeedTransform transform;

            public DelaySpeedInfo(double mx, double my, Emitter.EDelaySpeedTransform transform= Emitter.EDelaySpeedTransform.none)
            {
                mult          = new Point(mx, my);
                this.transform = transform;
            }
        }

        void initDelaySpeedMults()
        {
            // Entry i goes to delaySpeedBox item i, so the box's items must keep this order and
            // must not outnumber these nine entries.
            DelaySpeedInfo[] mults = 
            { 
                new DelaySpeedInfo(1,1),
                new DelaySpeedInfo(0,1),
                new DelaySpeedInfo(1,0),
                new DelaySpeedInfo(0.5,1),
                new DelaySpeedInfo(1,0.5),
                new DelaySpeedInfo(1,1,Emitter.EDelaySpeedTransform.minXY),
                new DelaySpeedInfo(1,1,Emitter.EDelaySpeedTransform.maxXY),
                new DelaySpeedInfo(0.5,1,Emitter.EDelaySpeedTransform.maxXY),
                new DelaySpeedInfo(1,0.5,Emitter.EDelaySpeedTransform.maxXY)
            };

            for (int i = 0; i < delaySpeedBox.Items.Count; i++)
            {
                (delaySpeedBox.Items[i] as ComboBoxItem).Tag = mults[i];
            }
        }

        void initSpeedProfiles()
        {
            // The Tag is the enum value cast from the item position, so the item order must follow
            // the enum order. updateDelaySpeedProfileFromEmitter relies on SelectedIndex being
            // equal to (int)profile.
            for (int i = 0; i < delaySpeedProfileBox.Items.Count; i++)
            {
                (delaySpeedProfileBox.Items[i] as ComboBoxItem).Tag = (Emitter.EDelaySpeedProfile)i;
            }
        }

        void initRangeShapes()
        {
            // The enum values themselves are the items, so updateRangeShape can assign the
            // emitter's value to SelectedItem and the handler can cast SelectedItem back.
            Emitter.ERangeShape[] sv = new Emitter.ERangeShape[] {  Emitter.ERangeShape.Pow,
                                                                    Emitter.ERangeShape.Lin,
                                                                    Emitter.ERangeShape.Exp,
                                                                    Emitter.ERangeShape.Log,
                                                                    Emitter.ERangeShape.Sig,
                                                                    Emitter.ERangeShape.Fall};
            rangeShapeBox.ItemsSource = sv;
        }

		void initColorBox()
		{
			// Five color items. Item i shows the brush resource named by getSourceBrushName(i), so
			// SelectedIndex is the emitter's color index.
			int count = 5;
			for (int i = 0; i < count; i++)
			{
				ComboBoxItem item = new ComboBoxItem();
				Rectangle colorRect = new Rectangle();
				colorRect.Margin = new Thickness(-5f, 0f, 0f, 0f);
				colorRect.Width = 19f;
				colorRect.Height = 19;
				colorRect.Fill = (Brush)(base.FindResource((object)GridEmitterControl.getSourceBrushName(i)));
				item.Content = (object)colorRect;
				colorBox.Items.Add((object)item);
			}
		}

		void editColorBtn_Click(object sender, RoutedEventArgs e)
		{
			// Opening the drop-down lets the button act as a second way to reach the color
			// choices; a pick is handled by colorBox_SelectionChanged.
			colorBox.IsDropDownOpen = true;
		}

		public void selectSliderByFormula(IFormula formula)
		{
			// Matches by Formula reference. If no slider shows this formula, nothing happens.
			FormulaSliderControl slider = m_sliders.FirstOrDefault((s) => s.Formula == formula);
			if (slider != null)
			{
				OverallControl.selectSlider(slider);
			}
		}

		public bool onKeyDown(KeyEventArgs e)
		{
            // With Ctrl held, P, R, D, X and Y select sliders 0 to 4 and return true to mark the
            // key as handled. These keys assume at least five sliders exist once any do.
            if((e.KeyboardDevice.Modifiers&ModifierKeys.Control)>0 && m_sliders.Count > 0)
            {
                switch(e.Key)
                {
                case Key.P:
                    OverallControl.selectSlider(m_sliders[0]);
                    return true;

                case Key.R:
                    OverallControl.selectSlider(m_sliders[1]);
                    return true;

                case Key.D:
                    OverallControl.selectSlider(m_sliders[2]);
                    return true;

                case Key.X:
                    OverallControl.selectSlider(m_sliders[3]);
                    return true;

                 case Key.Y:
                    OverallControl.selectSlider(m_sliders[4]);
                    return true;
                }
            }
            return false;
        }

        public Emitter Emitter
        {
            get
            {
                // The first element stands for the whole selection in the widgets.
                if (m_emitters != null && m_emitters.Count > 0)
                {
                    return m_emitters[0];
                }
                return null;
            }
            set
            {
                // Wraps a single emitter in a new list. Null gives an empty list, which clears the
                // selection through the Emitters setter.
                List<Emitter> emitters = new List<Emitter>();
                if(value != null)
                {
                    emitters.Add(value);
                }
                Emitters = emitters;
            }
        }

        public List<Emitter> Emitters
        {
            get
            {
                return m_emitters;
            }
            set
            {
                // Handlers are only ever attached to the first emitter, so only that one is
                // unhooked before the list is replaced.
                if(Emitter != null)
                {
                    Emitter.DirectionChanged         -= Emitter_DirectionChanged;
                    Emitter.ColorIndexChanged        -= Emitter_ColorIndexChanged;
                    Emitter.ShaderModeChange         -= Emitter_ShaderModeChange;
                    Emitter.SpeedMultipliedByParentChanged -= Emitter_SpeedMultipliedByParentChanged;
                    Emitter.InterpolatePositionChanged     -= Emitter_InterpolatePositionChanged;
					Emitter.RangeShapeChanged        -= Emitter_RangeShapeChanged;
					Emitter.DelaySpeedMultChange     -= Emitter_DelaySpeedMultChange;
                    Emitter.DelaySpeedTransformChanged -= Emitter_DelaySpeedTransformChanged;
					Emitter.DelaySpeedProfileChange  -= Emitter_DelaySpeedProfileChange;
                }
                // The list is stored by reference, not copied; clearEmitters relies on this when
                // it empties the old list.
                m_emitters = value;

                refreshGridVisibilities();
                if(value != null && value.Count > 0)
                {
                    Emitter.DirectionChanged          += Emitter_DirectionChanged;
                    Emitter.ColorIndexChanged         += Emitter_ColorIndexChanged;
                    Emitter.ShaderModeChange          += Emitter_ShaderModeChange;
                    Emitter.SpeedMultipliedByParentChanged += Emitter_SpeedMultipliedByParentChanged;
                    Emitter.InterpolatePositionChanged += Emitter_InterpolatePositionChanged;
					Emitter.RangeShapeChanged         += Emitter_RangeShapeChanged;
					Emitter.DelaySpeedMultChange      += Emitter_DelaySpeedMultChange;
                    Emitter.DelaySpeedTransformChanged += Emitter_DelaySpeedTransformChanged;
					Emitter.DelaySpeedProfileChange   += Emitter_DelaySpeedProfileChange;

                    updateDirectionButtonStatesFromEmitter();
                    updateIndependentSquareMode();
					// The combo box updates run under suspension so their SelectionChanged
					// handlers do not turn the values just read back into commands. The direction
					// and checkbox widgets respond to Click, which setting IsChecked from code
					// does not raise.
					m_isUpdateSuspended = true;
					updateRangeShape();
					updateColorIndexFromEmitter();
					updateDelaySpeedMultFromEmitter();
					updateDelaySpeedProfileFromEmitter();
					m_isUpdateSuspended = false;
					// Sliders are built after the widgets, then the slider last entered is
					// selected again. For example, if slider 3 was entered before, slider 3 of the
					// new selection is selected.
					initSliders();
                    OverallControl.EditMode = GridSimulationControl.EEditMode.emitters;
					OverallControl.selectSlider(m_sliders[m_lastSelectedSliderIndex]);
				}else
                {
                   // An empty selection detaches the formulas but keeps the slider controls for
                   // reuse.
                   hideSliders();
                }
            }
        }

        void Emitter_InterpolatePositionChanged(object sender, bool e)
        {
            updateIndependentSquareMode();
        }

        void Emitter_SpeedMultipliedByParentChanged(object sender, bool e)
        {
            updateIndependentSquareMode();
        }

        public void refreshValues()
        {
            // Does nothing when no emitter is selected.
            if (Emitter == null) return;
            foreach (FormulaSliderControl sl in m_sliders)
            {
                sl.refreshValues();
            }
        }

        public void addEmitter()
        {
            try
            {
				// OverallControl chooses the grid cell for the new emitter. Any failure while
				// adding is reported to the simulation console rather than thrown.
				IntPoint pos = OverallControl.getBestPositionToInsertEmitter();
				CommandKeeper.execute(new AddEmitterCommand(m_simulation, pos.X, pos.Y, OverallControl));
                OverallControl.EditMode = GridSimulationControl.EEditMode.emitters;
            }
            catch (Exception ex)
            {
                Simulation.Console.EventHandler.onError("Error adding source", ex);
            }
        }

        public void clearEmitters()
        {
            // The old list is kept, the empty list is assigned (which unhooks events and hides
            // sliders), and only then is the old list emptied. Because the setter stored the
            // caller's list by reference, the caller's list is emptied too.
            List<Emitter> emitters = m_emitters;
            Emitters = new List<Emitter>();
            emitters.Clear();
        }

        public IConsole Console
		{
			get
			{
				return m_console;
			}
			set
			{
				m_console = value;
			}
		}

		public OverallControl OverallControl
		{
			get
			{
				return m_overallControl;
			}
			set
			{
				m_overallControl = value;
			}
		}

		public GridSimulation Simulation
		{
			get
			{
                return m_simulation;
			}
			set
			{
                // Moves the added/deleted subscriptions from the previous simulation to the new
                // one, then refreshes the instruction labels for the new emitter count.
                if (m_simulation != null)
                {
                    m_simulation.EmitterAdded          -= new GridSimulation.EmitterAddedHandler(m_simulation_EmitterAdded);
                    m_simulation.EmitterDeleted        -= new GridSimulation.EmitterDeletedHandler(m_simulation_EmitterDeleted);
                }
				m_simulation = value;
                m_simulation.EmitterAdded              += new GridSimulation.EmitterAddedHandler(m_simulation_EmitterAdded);
                m_simulation.EmitterDeleted            += new GridSimulation.EmitterDeletedHandler(m_simulation_EmitterDeleted);
				updateSelectInstuction();
			}
		}

        void toggleDirectionBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Applies to every selected emitter. The button states are refreshed later by
                // Emitter_DirectionChanged.
                CommandKeeper.execute(new ToggleEmittersAllDirectionCommand(Emitters));
            }
            catch (Exception ex)
            {
                Console.EventHandler.onError("Error changing emitter direction", ex);
            }
        }

        void directionBtn_Click(object sender, RoutedEventArgs e)
        {
            // By the time Click is raised, ToggleButton has already flipped IsChecked, so value is
            // the new state of the clicked direction.
            ToggleButton btn = sender as ToggleButton;
            Emitter.EDirections direction = (Emitter.EDirections)btn.Tag;
            bool value = btn.IsChecked.Value;
            try
            {
                CommandKeeper.execute(new ToggleEmittersDirectionCommand(Emitters, direction, value));
            }
            catch (Exception ex)
            {
                Console.EventHandler.onError("Error changing emitter direction", ex);
            }
        }

        private void updateDirectionButtonStatesFromEmitter()
        {
            // Each button is checked when its flag bit is set. The toggle button is checked only
            // when the direction equals all, not merely when some bits are set.
            topLeftDirectionBtn.IsChecked        = (Emitter.Direction & Emitter.EDirections.top_left) > 0;
            topMidDirectionBtn.IsChecked         = (Emitter.Direction & Emitter.EDirections.top_mid) > 0;
            topRightDirectionBtn.IsChecked       = (Emitter.Direction & Emitter.EDirections.top_right) > 0;
            midLeftDirectionBtn.IsChecked        = (Emitter.Direction & Emitter.EDirections.mid_left) > 0;
            midRightDirectionBtn.IsChecked       = (Emitter.Direction & Emitter.EDirections.mid_right) > 0;
            botLeftDirectionBtn.IsChecked        = (Emitter.Direction & Emitter.EDirections.bot_left) > 0;
            botMidDirectionBtn.IsChecked         = (Emitter.Direction & Emitter.EDirections.bot_mid) > 0;
            botRightDirectionBtn.IsChecked       = (Emitter.Direction & Emitter.EDirections.bot_right) > 0;
			toggleDirectionBtn.IsChecked         = Emitter.Direction == Emitter.EDirections.all;
        }

        private void updateColorIndexFromEmitter()
        {
            // The toggle button's image takes the emitter's color brush, so the color shows in the
            // direction area as well.
            toggleDirectionBtnImage.Fill = (Brush)(base.FindResource((object)GridEmitterControl.getSourceBrushName(Emitter.ColorIndex)));
            colorBox.SelectedIndex = Emitter.ColorIndex;
        }

        private void updateDelaySpeedMultFromEmitter()
        {
            // Linear search for the item whose multiplier (both X and Y) and transform both match.
            // For example, (0.5, 1) with maxXY selects item 7. If nothing matches, the current
            // selection is left as it is.
            for(int i=0;i< delaySpeedBox.Items.Count; i++)
            {
                DelaySpeedInfo dsi = (delaySpeedBox.Items[i] as ComboBoxItem).Tag as DelaySpeedInfo;
                if(dsi.mult == Emitter.DelaySpeedMult && dsi.transform == Emitter.DelaySpeedTransform)
                {
                    delaySpeedBox.SelectedIndex = i;
                    return;
                }
            }
        }

        private void updateDelaySpeedProfileFromEmitter()
        {
            delaySpeedProfileBox.SelectedIndex = (int)Emitter.DelaySpeedProfile;
        }

        void Emitter_ColorIndexChanged(Emitter emitter)
        {
            // Writing SelectedIndex would raise SelectionChanged, so the guard keeps the handler
            // from sending the same color back as a new command.
            m_isUpdateSuspended = true;
            updateColorIndexFromEmitter();
            m_isUpdateSuspended = false;
        }

        /// <summary>
        /// Direction buttons respond to Click, which is not raised by setting IsChecked, so no
        /// suspension is needed here.
        /// </summary>
        void Emitter_DirectionChanged(Emitter.EDirections value)
        {
            updateDirectionButtonStatesFromEmitter();
        }

        void Emitter_ShaderModeChange(Emitter emitter, bool active)
        {
            updateIndependentSquareMode();
        }

		void Emitter_RangeShapeChanged(object sender, Emitter.ERangeShape e)
		{
			// Guarded like the color update, so the programmatic SelectedItem change does not
			// produce a SetEmitterRangeShapeCommand.
			m_isUpdateSuspended = true;
			updateRangeShape();
			m_isUpdateSuspended = false;
		}

		void Emitter_DelaySpeedMultChange(Emitter emitter, Point mult)
		{
			// Multiplier and transform are matched together, so a change to either one runs the
			// same lookup.
			m_isUpdateSuspended = true;
			updateDelaySpeedMultFromEmitter();
			m_isUpdateSuspended = false;
		}

        void Emitter_DelaySpeedTransformChanged(Emitter emitter, Emitter.EDelaySpeedTransform transform)
        {
            m_isUpdateSuspended = true;
            updateDelaySpeedMultFromEmitter();
            m_isUpdateSuspended = false;
        }

        void Emitter_DelaySpeedProfileChange(Emitter emitter, Emitter.EDelaySpeedProfile profile)
        {
            // Guarded so that selecting the profile item does not produce a new profile command.
            m_isUpdateSuspended = true;
            updateDelaySpeedProfileFromEmitter();
            m_isUpdateSuspended = false;
        }

        private void updateIndependentSquareMode()
        {
            // The independent delay box shows the inverse of SpeedMultipliedByParent;
            // IndependentDelayBox_Click inverts it back when sending the command.
            independentSquareBox.IsChecked   = m_emitters[0].ShaderMode;
            independentDelayBox.IsChecked    = !m_emitters[0].SpeedMultipliedByParent;
            interpolatePositionBox.IsChecked = m_emitters[0].InterpolatePosition;
        }

		private void updateRangeShape()
		{
			rangeShapeBox.SelectedItem = m_emitters[0].RangeShape;
        }

		private void initSliders()
		{
            int i=0;
            // One slider per formula of the first emitter, labelled with its LogicalName. Each
            // slider then gathers formula i from every selected emitter, so all of them are
            // expected to have at least as many formulas as the first.
            foreach (BaseFormula f in m_emitters[0].Formulas)
            {
                FormulaSliderControl sl = getSliderControl(i);
                sl.Text = f.LogicalName;
                initSliderFromEmitters(sl, i);
                i++;
            }
        }

        void hideSliders()
        {
            foreach (FormulaSliderControl sl in m_sliders)
            {
                sl.Formulas = null;
            } 
        }

        FormulaSliderControl getSliderControl(int index)
        {
            // An existing slider is reused. Otherwise a new one is appended to both the panel and
            // m_sliders, with a left margin of 41 at indices 0 and 3 and 10 elsewhere.
            if (index < m_sliders.Count)
            {
                return m_sliders[index];
            }else
            {
                FormulaSliderControl slider = new FormulaSliderControl();
                slider.Margin = new Thickness(10, 0, 0, 30);
                if(index == 0)
                {
                    slider.Margin = new Thickness(41, 0, 0, 30);
                }else
                if(index == 3)
                {
                    slider.Margin = new Thickness(41, 0, 0, 30);
                }
                sliderPanel.Children.Add(slider);
                m_sliders.Add(slider);
                // OnEnter is hooked once, at creation, because sliders are reused rather than
                // recreated.
                slider.OnEnter                    += slider_OnEnter;
                return slider;
            }
        }

        void initSliderFromEmitters(FormulaSliderControl  slider, int formulaIndex)
        {
            // Formula formulaIndex from each selected emitter, in selection order, so a single
            // slider edits the same formula across the whole selection.
            List<BaseFormula> formulas = new List<BaseFormula>();
            foreach (Emitter s in m_emitters)
            {
                formulas.Add(s.Formulas[formulaIndex]);
            }
            slider.Formulas = formulas;
        }

		void refreshGridVisibilities()
		{
            // Shows the placeholder grid when nothing is selected and the config grid otherwise.
            if(Emitter == null)
            {
                noEmitterSelectedGrid.Visibility = Visibility.Visible;
                configGrid.Visibility = Visibility.Hidden;
			}else
            {
                noEmitterSelectedGrid.Visibility = Visibility.Hidden;
                configGrid.Visibility = Visibility.Visible;
			}
        }

		void m_simulation_EmitterDeleted(Emitter emitter)
		{
			updateSelectInstuction();
		}

		void m_simulation_EmitterAdded(Emitter emitter)
		{
			updateSelectInstuction();
		}

		void updateSelectInstuction()
		{
			// The instruction, label and line are shown only while the simulation has at least one
			// emitter.
			if (Simulation != null && Simulation.Emitters.Count > 0)
			{
				selectEmitterInstruction.Visibility = Visibility.Visible;
				moreLabel.Visibility = Visibility.Visible;
				someLine.Visibility = Visibility.Visible;
			}else
			{
				selectEmitterInstruction.Visibility = Visibility.Hidden;
				moreLabel.Visibility = Visibility.Hidden;
				someLine.Visibility = Visibility.Hidden;
			}
		}

        void slider_OnEnter(SliderControl control)
        {
            OverallControl.selectSlider(control as FormulaSliderControl);
            // Recorded so that the next assignment of Emitters can select the same slider position
            // again.
            m_lastSelectedSliderIndex = sliderPanel.Children.IndexOf(control);
        }

		void addEmitterBtn_Click(object sender, RoutedEventArgs e)
		{
			addEmitter();
		}

		void colorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Returns early while the control itself is writing the selection.
			if (m_isUpdateSuspended)
			{
				return;
			}
			try
			{
				CommandKeeper.execute(new SetEmitterColorIndexCommand(m_emitters, colorBox.SelectedIndex));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error setting source color", ex);
			}
		}


		void independentSquareBox_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The checkbox's new state is sent as the shader mode for all selected emitters.
				CommandKeeper.execute(new SetEmitterEvaluateIndependentSquareCommand(m_emitters, independentSquareBox.IsChecked.Value));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing the shader mode", ex);
			}
		}


		void IndependentDelayBox_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                // Inverted, because the box shows "independent", which is the opposite of the
                // emitter's SpeedMultipliedByParent.
                CommandKeeper.execute(new SetEmitterDelaySpeedMultByParentCommand(m_emitters, !independentDelayBox.IsChecked.Value));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing the independent delay", ex);
			}
		}


		void InterpolatePositionBox_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				CommandKeeper.execute(new SetEmitterInterpolatePositionCommand(m_emitters, interpolatePositionBox.IsChecked.Value));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing the interpolate position", ex);
			}
		}


		void RangeShapeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_isUpdateSuspended)
			{
				return;
			}
			try
			{
				// SelectedItem is the range shape enum value itself, because initRangeShapes bound
				// the enum array as ItemsSource.
				CommandKeeper.execute(new SetEmitterRangeShapeCommand(m_emitters, (Emitter.ERangeShape)rangeShapeBox.SelectedItem));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing range shape", ex);
			}
		}

		void delaySpeedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_isUpdateSuspended)
			{
				return;
			}
			try
			{
                // The multiplier and transform come from the Tag set by initDelaySpeedMults.
                DelaySpeedInfo dsi = (delaySpeedBox.SelectedItem as ComboBoxItem).Tag as DelaySpeedInfo;
                CommandKeeper.execute(new SetEmitterDelaySpeedMultCommand(m_emitters, dsi.mult, dsi.transform));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing source wave propagation", ex);
			}
		}

		void delaySpeedProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_isUpdateSuspended)
			{
				return;
			}
			try
			{
				// The Tag holds the enum value set by initSpeedProfiles from the item position.
				Emitter.EDelaySpeedProfile sv = (Emitter.EDelaySpeedProfile)(delaySpeedProfileBox.SelectedItem as ComboBoxItem).Tag;
                CommandKeeper.execute(new SetEmitterDelaySpeedProfileCommand(m_emitters, sv));
			}
			catch (Exception ex)
			{
				Simulation.Console.EventHandler.onError("Error changing source wave speed profile", ex);
			}
		}
	}
}
