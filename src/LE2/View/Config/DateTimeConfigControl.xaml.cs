/*
 * Edits a DateTimeManager's latitude, longitude, sunrise and sunset offsets and an added time
 * shift, and shows the resulting sunrise, sunset and current time. The constructor fills the city
 * preset list and sets up a one-second timer that runs only while the control is visible. setModel
 * copies the manager's values into the boxes before it attaches their ValueChanged handlers. Each
 * handler writes one value straight back to the manager and refreshes the labels that depend on
 * it. The coordinate handlers also re-select the preset that matches the new position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LE.View;
using LE2.Model;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for DateTimeConfigControl.xaml
	/// </summary>
	public partial class DateTimeConfigControl : UserControl
	{
		IMainView m_view;
		DateTimeManager m_manager;
		/// <summary>
		/// Holds the same presets, in the same order, as the combo box; selectCorrespondingPreset
		/// searches this list.
		/// </summary>
		List<PositionPreset> m_presets = new List<PositionPreset>();

		/// <summary>
		/// Started and stopped by DateTimeConfigControl_IsVisibleChanged so the clock label updates
		/// only while it is on screen.
		/// </summary>
		System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
		
		public DateTimeConfigControl(IMainView view)
		{
			InitializeComponent();
		
			// At 1000 ms, the "now" label refreshes once per second.
			m_refreshTimer.Interval = 1000;
			m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);
			
			m_view = view;

			populatePositionPresets();

			positionPresetBox.SelectionChanged += new SelectionChangedEventHandler(positionPresetBox_SelectionChanged);
			this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(DateTimeConfigControl_IsVisibleChanged);
		}

		/// <summary>
		/// manager must not be null, because its values are read here before any handler is
		/// attached.
		/// </summary>
		public void setModel(DateTimeManager manager)
		{
			 m_manager = manager;
			 latitudeBox.Value = (decimal)manager.Latitude;
			 longitudeBox.Value = (decimal)manager.Longitude;
			 updateSunRiseAndSunSet();
			 updateNowBox();

			 sunriseOffsetBox.Value = (decimal)m_manager.MinutesOffsetToSunrise;
			 sunsetOffsetBox.Value = (decimal)m_manager.MinutesOffsetToSunset;

			 // Selects the preset whose coordinates match the manager's, or clears the selection
			 // if none matches.
			 selectCorrespondingPreset();

			 latitudeBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(latitudeBox_ValueChanged);
			 longitudeBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(longitudeBox_ValueChanged);
			 sunriseOffsetBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(sunriseOffsetBox_ValueChanged);
			 sunsetOffsetBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(sunsetOffsetBox_ValueChanged);

			 // The three shift boxes share one handler, which recomputes the total from all three
			 // boxes each time.
			 addDaysBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(addDaysBox_ValueChanged);
			 addHoursBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(addDaysBox_ValueChanged);
			 addMinutesBox.ValueChanged += new NumericEntryControl.ValueChangedHandler(addDaysBox_ValueChanged);
			 resetAddedTimeBtn.Click += new RoutedEventHandler(resetAddedTimeBtn_Click);
		}

		private void selectCorrespondingPreset()
		{
			// Uses exact double equality, so only a position equal to a preset's stored values
			// selects it. Any other position gives null and clears the selection.
			this.positionPresetBox.SelectedItem =  m_presets.FirstOrDefault<PositionPreset>(p => { return p.lat == m_manager.Latitude && p.lon == m_manager.Longitude; }); ;
		}

		void sunsetOffsetBox_ValueChanged(NumericEntryControl control)
		{
			// Casting the decimal to int truncates fractional minutes, so 12.9 becomes 12.
			m_manager.MinutesOffsetToSunset = (int)control.Value;
			updateSunRiseAndSunSet();
		}

		void sunriseOffsetBox_ValueChanged(NumericEntryControl control)
		{
			m_manager.MinutesOffsetToSunrise = (int)control.Value;
			updateSunRiseAndSunSet();
		}

		void resetAddedTimeBtn_Click(object sender, RoutedEventArgs e)
		{
			// Zeroes the boxes rather than m_manager; the manager's shift changes only through the
			// boxes' shared ValueChanged handler.
			addMinutesBox.Value = 0;
			addHoursBox.Value = 0;
			addDaysBox.Value = 0;
		}

		void addDaysBox_ValueChanged(NumericEntryControl control)
		{
			// Converts the shift to minutes. For example, 1 day, 2 hours and 30 minutes give 1440
			// + 120 + 30 = 1590.
			m_manager.AddedMinutes = (int)((addDaysBox.Value * 1440) + (addHoursBox.Value * 60) + addMinutesBox.Value);
			updateSunRiseAndSunSet();
			// The "now" label is refreshed too, because the shift changes the displayed current
			// time.
			updateNowBox();
		}

		void DateTimeConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible)
			{
				m_refreshTimer.Start();
				// Sunrise and sunset are recomputed when the control is shown. The "now" label
				// waits for the first timer tick, up to one second.
				updateSunRiseAndSunSet();


			}
			else
				m_refreshTimer.Stop();
		}

		void longitudeBox_ValueChanged(NumericEntryControl control)
		{
			m_manager.Longitude = (double)longitudeBox.Value;
			updateSunRiseAndSunSet();
			// Re-selects the preset after the manager changes. If the new coordinates match no
			// preset, the selection is cleared.
			selectCorrespondingPreset();
		}

		void latitudeBox_ValueChanged(NumericEntryControl control)
		{
			m_manager.Latitude = (double)latitudeBox.Value;
			updateSunRiseAndSunSet();
			selectCorrespondingPreset();
		}

		void m_refreshTimer_Tick(object sender, EventArgs e)
		{
			updateNowBox();
		}

		void updateSunRiseAndSunSet()
		{
			// If the computation throws, the previous sunrise and sunset labels stay as they were.
			try
			{
				DateTime sunRise, sunSet;
				m_manager.computeTodaySunRiseAndSunSet(out sunRise, out sunSet);

				sunriseBox.Content = sunRise.ToLongTimeString();
				sunsetBox.Content = sunSet.ToLongTimeString();
			}
			catch
			{
				// do not display in case of problem
			}
		}

		void updateNowBox()
		{
            // Shows the manager's date and time, including any added shift, in the current
            // culture's long formats.
            nowBox.Content = m_manager.DateTime.ToLongDateString() + " " + m_manager.DateTime.ToLongTimeString();
		}

		void positionPresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			PositionPreset preset = this.positionPresetBox.SelectedItem as PositionPreset;
			// SelectedItem is null when selectCorrespondingPreset found no match, and then nothing
			// is changed.
			if (preset != null)
			{
				latitudeBox.Value = (decimal)preset.lat;
				longitudeBox.Value = (decimal)preset.lon;
			}
		}

		/// <summary>
		/// Coordinates are in decimal degrees, with south latitudes and west longitudes negative.
		/// </summary>
		void populatePositionPresets()
		{
             List<PositionPreset> presets = new List<PositionPreset>();

             presets.Add(new PositionPreset("Berlin", 52.5233, 13.4127));
			 presets.Add(new PositionPreset("Canberra", -35.2828, 149.1314));
			 presets.Add(new PositionPreset("Frankfurt", 50.1167, 8.6833));
			 presets.Add(new PositionPreset("Houston", 29.7631, -95.3631));
			 presets.Add(new PositionPreset("London", 51.5171, -0.1062));
			 presets.Add(new PositionPreset("Los Angeles", 34.0522, -118.2428));
			 presets.Add(new PositionPreset("Montreal", 45.5081, -73.5550));
			 presets.Add(new PositionPreset("New York", 40.7142, -74.0064));
			 presets.Add(new PositionPreset("Paris", 48.8742, 2.3470));
			 presets.Add(new PositionPreset("San Francisco", 37.7750, -122.4183));
			 presets.Add(new PositionPreset("Sao Paulo", -23.5000, -46.6167));
			 presets.Add(new PositionPreset("Shangai", 31.2000, 121.5000));
			 presets.Add(new PositionPreset("Stockholm", 59.33, 18.07));
			 presets.Add(new PositionPreset("Tokyo", 35.6833, 139.7667));
			 presets.Add(new PositionPreset("Vancouver", 49.2505, -123.1119));

			 foreach (var p in presets)
			 {
				 this.positionPresetBox.Items.Add(p);
			 }

			 // Replaces the empty list from the field initializer once the combo box is filled.
			 m_presets = presets;
		}


		/// <summary>
		/// ToString returns the name, so the combo box shows city names.
		/// </summary>
		class PositionPreset
		{
			public string name;
			public double lat;
			public double lon;

			public PositionPreset(string name, double lat, double lon)
			{
				this.name = name;
				this.lat = lat;
				this.lon = lon;
			}

			public override string ToString()
			{
				return name;
			}
		}
	}
}
