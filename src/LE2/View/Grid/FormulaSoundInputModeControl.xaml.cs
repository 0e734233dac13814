/*
 * Builds one SoundSpectrumControl per sound analyser reported by the console, places them in a
 * sliding transition container, and shows one at a time as the current spectrum. The current one
 * is tracked by m_currentControlIndex, a position in m_soundSpectrums. When formulas are assigned,
 * the analyser, bands, overview flag and value mode stored in FormulaSoundInputMode are read back
 * and the UI is set to match. When the user picks bands or a value mode, the mode object is
 * updated and applied through a FormulaInputModeCommand. Selector buttons, container items and
 * spectrum tags all rely on positions, so list order, container order and tags must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using LE.Model;
using LE2.View.Inputs;
using FluidKit.Controls;

namespace LE2.View.Grid
{
	/// <summary>
	/// formula input mode for data coming from sound analyser
	/// </summary>
	public partial class FormulaSoundInputModeControl : UserControl, FormulaInputModeControl
	{
		/// <summary>
		/// -1 means no spectrum has been made current yet. Most handlers index m_soundSpectrums
		/// with this value, so it must hold a valid position before they run.
		/// updateCurrentSoundSpectrumFromFormula or a transition sets it.
		/// </summary>
		private int m_currentControlIndex = -1;
		private IConsole m_console = null;
		/// <summary>
		/// Holds the formulas being edited and decodes or stores the analyser index, bands,
		/// overview flag and value mode for them.
		/// </summary>
		private FormulaSoundInputMode m_inputMode = new FormulaSoundInputMode();
		/// <summary>
		/// Kept in the same order as transContainer.Items, and each control's Tag equals its
		/// position here. SoundSpectrum_SelectionChanged sends that Tag as the analyser index.
		/// </summary>
		private List<SoundSpectrumControl> m_soundSpectrums = new List<SoundSpectrumControl>();

		public FormulaSoundInputModeControl(IConsole console)
		{
			InitializeComponent();
			m_console = console;

			// Sets how long the slide between two spectrum controls lasts.
			transContainer.Transition.Duration = new Duration( TimeSpan.FromMilliseconds(300) );

			// add all spectrum controls to container
			for ( int idx = 0; idx < m_console.NbSoundAnalysers; ++idx )
			{
				var spectrumView = new SoundSpectrumControl();
				spectrumView.SoundAnalyser = m_console.getSoundAnalyser( idx );
				// Lets a change of an analyser's user index reorder its control in both this list
				// and the container.
				spectrumView.SoundAnalyser.UserIndexChange += SoundAnalyser_UserIndexChange;
				spectrumView.SelectionChanged += SoundSpectrum_SelectionChanged;
				// The initial tag is the creation index. updateControlTags renumbers it after any
				// reorder.
				spectrumView.Tag = idx;
				m_soundSpectrums.Add( spectrumView );

				transContainer.Items.Add( spectrumView );
			}

			// listen transitions
			transContainer.TransitionCompleted += transContainer_TransitionCompleted;

			// With zero analysers, only the message box is shown and the configuration panel is
			// hidden.
			if ( transContainer.Items.Count == 0 )
			{
				noSoundAnalyserBox.Visibility = Visibility.Visible;
				configPanel.Visibility = Visibility.Hidden;
			}
			else
			{
				noSoundAnalyserBox.Visibility = Visibility.Hidden;
				configPanel.Visibility = Visibility.Visible;
			}

			// update on-screen sound analysers buttons
			int selectorIndex = 0;
			// Each selector button is tagged with its order in selectorPanel, so clicking the
			// button at position N selects the spectrum at position N.
			foreach ( ToggleButton btn in selectorPanel.Children )
			{
				btn.Tag = selectorIndex;
				btn.Click += selectorButton_Click;
				++selectorIndex;
			}

			// Each radio button carries its EValueMode in Tag. getSelectedValueMode reads it and
			// setSelectedValueMode matches against it.
			instantBox.Tag = FormulaSoundInputMode.EValueMode.instant;
			beatBox.Tag = FormulaSoundInputMode.EValueMode.rawBeat;
			avgBox.Tag = FormulaSoundInputMode.EValueMode.avg;
			beatCleanedBox.Tag = FormulaSoundInputMode.EValueMode.cleanedBeat;

			// register navigator events
			overviewModeBtn.Click += overviewModeBtn_Click;
			detailModeBtn.Click += detailModeBtn_Click;
			instantBox.Click += valueMode_Click;
			avgBox.Click += valueMode_Click;
			beatBox.Click += valueMode_Click;
			beatCleanedBox.Click += valueMode_Click;

			// custom init
			setSelectedValueMode( FormulaSoundInputMode.EValueMode.instant );
		}

		// rearrange sound analysers
		private void SoundAnalyser_UserIndexChange(ISoundAnalyser analyser, int index)
		{
			// Moves the control to the new position in the list and in the container, then
			// reapplies the formula selection. For example, moving position 2 to 0 shifts the old
			// positions 0 and 1 to 1 and 2. Tags are renumbered afterwards in every case.
			SoundSpectrumControl control = findControlFromSoundAnalyser(analyser);
			if ( control != null )
			{
				m_soundSpectrums.Remove( control );
				m_soundSpectrums.Insert( index, control );
				transContainer.Items.Remove( control );
				transContainer.Items.Insert( index, control );

				updateCurrentSoundSpectrumFromFormula();
			}
			updateControlTags();
		}

		// update tags for all child controls
		private void updateControlTags()
		{
			int index = 0;
			foreach ( SoundSpectrumControl soundSpectrumControl in m_soundSpectrums )
			{
				soundSpectrumControl.Tag = index;
				index++;
			}
		}


		// one of the top sound analyser has been clicked
		private void selectorButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleButton btn = sender as ToggleButton;
			// The tag set in the constructor is the button's position.
			int index = (int)btn.Tag;
			selectSoundAnalyser( index );

		}

		#region navigation

		// retrieve or update formulas from or to this form
		public List<BaseFormula> Formulas
		{
			get
			{
				return m_inputMode.Formulas;
			}
			set
			{
				m_inputMode.Formulas = value;

				// Assigning new formulas immediately re-syncs the visible spectrum, the bands and
				// the value mode.
				updateCurrentSoundSpectrumFromFormula();
			}
		}

		public FormulaInputModeType InputModeType
		{
			get { return FormulaInputModeType.sound; }
		}

		// called just before setting ui visible
		public void use()
		{
			updateCurrentSoundSpectrumFromFormula();
		}

		// try to find the matching sound spectrum control via formula
		private void updateCurrentSoundSpectrumFromFormula()
		{
			// The instructions stay visible unless the formula names a valid analyser.
			selectInstructions.Visibility = Visibility.Visible;

			if ( transContainer.Items.Count == 0 )
				return;
			if ( m_inputMode.Formula == null )
				return;

			int selectedAnalyser = m_inputMode.AnalyserIndex;
			IEnumerable<int> selectedBands = m_inputMode.Bands;
			bool overviewMode = m_inputMode.isOverview;
			FormulaSoundInputMode.EValueMode valueMode = m_inputMode.ValueMode;

			// If the stored analyser index is in range, only that control is shown, with its
			// stored bands, overview flag and value mode. Otherwise the previous current control,
			// or the first one on first use, is shown with its selection cleared.
			if ( selectedAnalyser >= 0 && selectedAnalyser < m_soundSpectrums.Count )
			{
				// The control is looked up by analyser object instead of by position, because
				// UserIndexChange may have reordered the list.
				var selectedControl = findControlFromSoundAnalyser( m_console.getSoundAnalyser( selectedAnalyser ) );
				if ( selectedControl == null )
					return;

				hideAllSoundSpectrums();
				selectedControl.Visibility = Visibility.Visible;
				selectedControl.setSelection( selectedBands, overviewMode );
				setSelectedValueMode( valueMode );
				m_currentControlIndex = m_soundSpectrums.IndexOf( selectedControl );

				selectInstructions.Visibility = Visibility.Hidden;
			}
			else
			{
				hideAllSoundSpectrums();
				if ( m_currentControlIndex == -1 )
				{
					if ( m_soundSpectrums.Count > 0 )
						m_soundSpectrums[0].Visibility = Visibility.Visible;
					// Reaching this line means the container has at least one item, so index 0
					// exists.
					m_currentControlIndex = 0;
				}
				else
				{
					m_soundSpectrums[m_currentControlIndex].Visibility = Visibility.Visible;
					m_soundSpectrums[m_currentControlIndex].setSelection( -1, false );
				}
			}

			// Syncs the top buttons, the detail/overview toggles and the name label with the
			// current index.
			refreshNavigationState();
		}

		// find sound analyser control with given analyser object
		private SoundSpectrumControl findControlFromSoundAnalyser(ISoundAnalyser analyser)
		{
			foreach ( SoundSpectrumControl control in m_soundSpectrums )
			{
				if ( control.SoundAnalyser == analyser )
					return control;
			}
			return null;
		}

		private void refreshNavigationState()
		{
			// check the good sound analyser button in top bar
			foreach ( ToggleButton toggleButton in selectorPanel.Children )
			{
				// Only the button whose tag equals the current index ends up checked.
				toggleButton.IsChecked = ((int)toggleButton.Tag == m_currentControlIndex);
			}
			// select current view mode
			detailModeBtn.IsChecked = (m_soundSpectrums[m_currentControlIndex].IsDetailed);
			overviewModeBtn.IsChecked = (!m_soundSpectrums[m_currentControlIndex].IsDetailed);

			// display name of current analyser
			soundAnalyserNameLabel.ToolTip = soundAnalyserNameLabel.Text = m_soundSpectrums[m_currentControlIndex].SoundAnalyser.Name;
		}

		private void selectSoundAnalyser( int index )
		{
			// Choosing the spectrum that is already current starts no slide; it only resyncs the
			// buttons.
			if ( m_currentControlIndex == index )
			{
				refreshNavigationState();
				return;
			}

			applyTransitionTo( index );
		}

		// try to find out available transition to select a new sound spectrum
		private void applyTransitionTo( int spectrumIndex )
		{
			// The slide direction comes from comparing the target with the first visible control.
			// A higher target slides right to left, while an equal or lower one slides left to
			// right.
			if ( spectrumIndex > findCurrentVisibleSpectrum() )
				selectNextSpectrum( spectrumIndex );
			else
				selectPreviousSpectrum( spectrumIndex );
		}

		// return current visible spectrum
		private int findCurrentVisibleSpectrum()
		{
			int idx = 0;
			foreach ( SoundSpectrumControl control in m_soundSpectrums )
			{
				if ( control.IsVisible )
					return idx;
				++idx;
			}
			// Returns 0 when no control is visible.
			return 0;
		}

		private void selectNextSpectrum( int index )
		{
			( transContainer.Transition as SlideTransition ).Direction = Direction.RightToLeft;
			// The current index changes as soon as the slide starts, not when it ends.
			transContainer.ApplyTransition( m_soundSpectrums[m_currentControlIndex], m_soundSpectrums[index] );
			m_currentControlIndex = index;
			refreshNavigationState();
		}

		private void selectPreviousSpectrum( int index )
		{
			( transContainer.Transition as SlideTransition ).Direction = Direction.LeftToRight;
			transContainer.ApplyTransition( m_soundSpectrums[m_currentControlIndex], m_soundSpectrums[index] );
			m_currentControlIndex = index;
			refreshNavigationState();
		}

		// during a transition both controls are visible, but we want to see the current one
		private void transContainer_TransitionCompleted(object sender, EventArgs e)
		{
			// If the current control is not visible once a slide finishes, for instance after
			// another selection made during the slide, it is slid to again.
			if ( !m_soundSpectrums[m_currentControlIndex].IsVisible )
				applyTransitionTo( m_currentControlIndex );
		}

		// called when value mode has changed
		private void valueMode_Click(object sender, RoutedEventArgs e)
		{
			// Re-sends the existing band selection together with the newly checked mode. If no
			// bands are selected, nothing is saved.
			if ( m_inputMode.Bands.Any() )
				SoundSpectrum_SelectionChanged( m_soundSpectrums[m_currentControlIndex], m_inputMode.Bands, m_inputMode.isOverview );
		}

		private void detailModeBtn_Click(object sender, RoutedEventArgs e)
		{
			m_soundSpectrums[m_currentControlIndex].IsDetailed = true;
			refreshNavigationState();
		}

		private void overviewModeBtn_Click(object sender, RoutedEventArgs e)
		{
			m_soundSpectrums[m_currentControlIndex].IsDetailed = false;
			refreshNavigationState();
		}

		#endregion //navigation

		// hide all sound control
		private void hideAllSoundSpectrums()
		{
			foreach ( SoundSpectrumControl control in m_soundSpectrums )
			{
				control.Visibility = Visibility.Hidden;
				control.setSelection( -1, false );
			}
		}

		// spectrum has been changed by user, update and save value
		private void SoundSpectrum_SelectionChanged(SoundSpectrumControl control, IEnumerable<int> bands, bool overview)
		{
			// The tag is the control's position in m_soundSpectrums, which is saved as the
			// analyser index.
			int index = (int)control.Tag;
			m_inputMode.set( index, bands, overview, getSelectedValueMode() );

			// The updated mode is applied through the command keeper rather than written straight
			// to the formulas.
			LE2.Controller.Command.CommandKeeper.execute( new LE2.Controller.Command.FormulaInputModeCommand( m_inputMode ) );
		}

		/// <returns>selected radio button in valueMode panel</returns>
		private FormulaSoundInputMode.EValueMode getSelectedValueMode()
		{
			// Takes the first checked radio button. If none is checked, the mode falls back to
			// instant.
			RadioButton rb = valueModeContainer.Children.OfType<RadioButton>().FirstOrDefault( r => r.IsChecked.Value );
			if ( rb != null )
				return (FormulaSoundInputMode.EValueMode)rb.Tag;

			return FormulaSoundInputMode.EValueMode.instant;
		}

		/// <summary>
		/// update valueMode panel to display given value mode
		/// </summary>
		private void setSelectedValueMode(FormulaSoundInputMode.EValueMode valueMode)
		{
			RadioButton rb = valueModeContainer.Children.OfType<RadioButton>().FirstOrDefault( r => ( (FormulaSoundInputMode.EValueMode)r.Tag ) == valueMode );
			if ( rb != null )
				rb.IsChecked = true;
		}

		public string Name
		{
			get { return "Sound"; }
		}

		public void refreshValues()
		{
			// Nothing is refreshed while this control is not visible.
			if ( this.Visibility == Visibility.Visible )
			{
				foreach ( var control in m_soundSpectrums )
				{
					// only the visible spectrum is refreshed ( to avoid unnecessary updates )
					if ( control.Visibility == Visibility.Visible )
						control.refreshValues();
				}
			}
		}
	}
}
