/*
 * Shows one sound analyser as a row with volume slider, frequency band boxes, auto-gain toggle,
 * status text, spectrum and up/down buttons, and writes user edits straight back to that analyser.
 * setDevice must run before any handler fires, because every handler reads m_soundAnalyser.
 * Analyser state changes may arrive off the UI thread and are re-posted to the dispatcher. When
 * refreshValues is called, the analyser's computed volume is copied back into the slider, and
 * m_isUpdatingVolume stops that write from echoing back as a user change. Reordering is passed to
 * the owning SoundConfigControl.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LE2.View.Inputs;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for SoundDeviceControl.xaml
	/// </summary>
	public partial class SoundDeviceControl : UserControl
	{
		/// <summary>
		/// Smallest gap in Hz that the two frequency handlers keep between the lower and upper band
		/// limits.
		/// </summary>
		const int MIN_FREQ_RANGE_HZ = 399;
		/// <summary>
		/// True only while refreshValues sets the slider, so volumeSlider_ValueChanged neither
		/// writes VolumeDB nor toggles IsEnabled for that change.
		/// </summary>
		bool m_isUpdatingVolume = false;
		LE.Model.ISoundAnalyser m_soundAnalyser;
		SoundConfigControl m_configControl;
		public SoundDeviceControl(SoundConfigControl configControl)
		{
			this.InitializeComponent();

			m_configControl = configControl;

			// The slider holds the analyser's VolumeDB, and its minimum of -50 also serves as the
			// off position in volumeSlider_ValueChanged.
			volumeSlider.Minimum = -50;
			volumeSlider.Maximum = +50;
			volumeSlider.TickFrequency = 10;
			volumeSlider.AutoToolTipPrecision = 2;
			volumeSlider.AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.BottomRight;
			volumeSlider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.Both;

			// An upper minimum of 400 means the lower value derived in
			// UpperFrequencyBox_ValueChanged (upper minus 399) is never below 1.
			upperFrequencyBox.MinValue = MIN_FREQ_RANGE_HZ + 1;
			lowerFrequencyBox.ValueChanged += LowerFrequencyBox_ValueChanged;
			upperFrequencyBox.ValueChanged += UpperFrequencyBox_ValueChanged;
			autoGainBox.Click += AutoGainBox_Click;

			upBtn.Click += upBtn_Click;
			downBtn.Click += downBtn_Click;

			spectrumControl.IsDetailed = false;
		}

		private void AutoGainBox_Click(object sender, RoutedEventArgs e)
		{
			// A null IsChecked counts as unchecked, and manual volume is locked while auto gain is
			// on.
			m_soundAnalyser.AutoGain = autoGainBox.IsChecked.GetValueOrDefault();
			volumeSlider.IsEnabled = !m_soundAnalyser.AutoGain;
		}

		private void downBtn_Click(object sender, RoutedEventArgs e)
		{
			m_configControl.moveDeviceDown(this);
		}

		private void upBtn_Click(object sender, RoutedEventArgs e)
		{
			m_configControl.moveDeviceUp(this);
		}

		/// <summary>
		/// The analyser is stored first because soundAnalyser_StateChange reads it, and the slider
		/// gets its initial value before ValueChanged is hooked, so that first assignment does not
		/// write back to the device.
		/// </summary>
		public void setDevice(LE.Model.ISoundAnalyser soundAnalyser)
		{
			m_soundAnalyser = soundAnalyser;

			spectrumControl.SoundAnalyser = m_soundAnalyser;

			this.soundAnalyser_StateChange();

			volumeSlider.Value = computeDisplayedVolumeFromDeviceVolume();

			upperFrequencyBox.Value = soundAnalyser.UpperFrequencyHz;
			lowerFrequencyBox.Value = soundAnalyser.LowerFrequencyHz;

			// The slider stays editable unless the analyser is both running and on auto gain.
			volumeSlider.IsEnabled = !m_soundAnalyser.IsRunning || !soundAnalyser.AutoGain;
			autoGainBox.IsChecked = soundAnalyser.AutoGain;

			volumeSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(this.volumeSlider_ValueChanged);

			soundAnalyser.StateChange += soundAnalyser_StateChange;
		}

		void LowerFrequencyBox_ValueChanged(NumericEntryControl control)
		{
			int val = (int)lowerFrequencyBox.Value;

			// Example: upper 1000 and lower entered as 800 leave a gap of 200, which is below 399,
			// so the upper box is raised to 1199 before the lower limit is stored.
			if (m_soundAnalyser.UpperFrequencyHz - val < MIN_FREQ_RANGE_HZ)
			{
				upperFrequencyBox.Value = val + MIN_FREQ_RANGE_HZ;
			}

			m_soundAnalyser.LowerFrequencyHz = val;
		}

		void UpperFrequencyBox_ValueChanged(NumericEntryControl control)
		{
			int val = (int)upperFrequencyBox.Value;

			// Example: lower 300 and upper entered as 500 leave a gap of 200, so the lower box is
			// set to 101.
			if (val - m_soundAnalyser.LowerFrequencyHz < MIN_FREQ_RANGE_HZ)
			{
				lowerFrequencyBox.Value = val - MIN_FREQ_RANGE_HZ;
			}

			m_soundAnalyser.UpperFrequencyHz = val;
			// The box is reloaded from the analyser so it shows the value the analyser actually
			// kept.
			upperFrequencyBox.Value = m_soundAnalyser.UpperFrequencyHz;
		}

		double computeDisplayedVolumeFromDeviceVolume()
		{
			return m_soundAnalyser.ComputedVolumeDB;
		}

		void soundAnalyser_StateChange()
		{
			// StateChange can be raised on any thread, so the call re-queues itself on the
			// dispatcher and does all control updates there.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					soundAnalyser_StateChange();
				}));
				return;
			}

			nameBox.Content = m_soundAnalyser.Name;

			// For the input with this exact name, the volume, upper frequency and auto-gain
			// controls are hidden.
			bool isMusicPlayer = m_soundAnalyser.Name == "LJ Music Player";
			volumeContainer.Visibility =
				upperFrequencyContainer.Visibility =
				autoGainBox.Visibility = isMusicPlayer ? Visibility.Hidden : Visibility.Visible;

			// A running analyser shows its spectrum with selection turned off. A stopped one hides
			// the spectrum and auto gain and shows one of three status messages in turn: errors, a
			// disabled sound card, or no card found.
			if (m_soundAnalyser.IsRunning)
			{
				spectrumControl.CanSelect = false;

				spectrumContainer.Visibility = Visibility.Visible;
				statusBox.Visibility = Visibility.Hidden;
			}
			else
			{
				spectrumContainer.Visibility = Visibility.Hidden;
				autoGainBox.Visibility = Visibility.Hidden;

				if (m_soundAnalyser.Status.HasErrors)
				{
					statusBox.Text = m_soundAnalyser.Status.ToString();
					statusBox.Foreground = new SolidColorBrush(Colors.Red);
				}
				else if (m_soundAnalyser.IsSoundCardDetected)
				{
					statusBox.Text = "Disabled. Pump-up the volume to enable.";
					statusBox.Foreground = new SolidColorBrush(Color.FromRgb(0, 240, 0));
				}
				else
				{
					statusBox.Text = "No music input detected.";
					// Collapsed instead of Hidden, so the volume section takes no layout space
					// when no input exists.
					volumeContainer.Visibility = Visibility.Collapsed;
					statusBox.Foreground = new SolidColorBrush(Colors.White);
				}
				statusBox.Visibility = Visibility.Visible;
			}
		}

		void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_isUpdatingVolume) return;

			m_soundAnalyser.VolumeDB = volumeSlider.Value;

			// Dragging to the minimum disables the analyser, and any higher value enables it
			// again.
			if (volumeSlider.Value <= volumeSlider.Minimum)
			{
				m_soundAnalyser.IsEnabled = false;
			}
			else
			{
				m_soundAnalyser.IsEnabled = true;
			}
		}

		public void refreshValues()
		{
			if (m_soundAnalyser.IsRunning)
			{
				// The spectrum is forced back to its compact view before every refresh while
				// running.
				if (spectrumControl.IsDetailed)
				{
					spectrumControl.IsDetailed = false;
				}
				spectrumControl.refreshValues();
			}

			double vol = computeDisplayedVolumeFromDeviceVolume();
			// The slider is only written when the value differs, and the guard keeps this from
			// counting as a user edit.
			if (vol != volumeSlider.Value)
			{
				m_isUpdatingVolume = true;
				volumeSlider.Value = vol;
				m_isUpdatingVolume = false;
			}
		}

		public void setIndex(int index)
		{
			// Shown 1-based, while the analyser stores the 0-based position.
			indexLabel.Content = string.Format("{0}", index + 1);
			m_soundAnalyser.UserIndex = index; // Save for later use

		}

		public bool CanMoveUp
		{
			// IsVisible is also false when the whole row is not displayed, so the getter can
			// return false even after setting true.
			get { return upBtn.IsVisible; }
			set { if (value) upBtn.Visibility = Visibility.Visible; else upBtn.Visibility = Visibility.Hidden; }
		}

		public bool CanMoveDown
		{
			get { return downBtn.IsVisible; }
			set { if (value) downBtn.Visibility = Visibility.Visible; else downBtn.Visibility = Visibility.Hidden; }
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);

			// The HoverOn and HoverOff storyboards must exist in reachable resources, or
			// FindResource throws.
			this.BeginStoryboard((Storyboard)FindResource("HoverOn"));
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			this.BeginStoryboard((Storyboard)FindResource("HoverOff"));
		}
	}
}
