/*
 * Fills a WPF panel with one TimeLicenceControl per non-null licence from a LicenceManager, or
 * with a "No licenses found." label when the manager has none. Each populate call first releases
 * and clears the existing children, so repeated calls replace the list rather than add to it.
 */
using LE2.Model.Licence;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Licence
{

	/// <summary>
	/// Interaction logic for LicenceListControl.xaml
	/// </summary>
	public partial class LicenceListControl : UserControl
	{
		private LicenceManager m_manager = null;

		public LicenceListControl()
		{
			InitializeComponent();
		}

		public void populate(LicenceManager manager)
		{
			m_manager = manager;
			release();

			var licences = m_manager.Licences;
			// Walks from the last index down, so the last licence in the list shows first in the
			// panel.
			for(int i = licences.Count - 1; i >= 0 ; --i)
			{
				var licence = licences[i];
				if(licence != null)
				{
					TimeLicenceControl control = new TimeLicenceControl(licence);
					control.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
					panel.Children.Add(control);
				}							
			}

			// Tests the list's count rather than the number of controls added, so a list that
			// holds only nulls shows neither controls nor the label.
			if(licences.Count == 0)
			{
				Label label = new Label();
				label.Content = "No licenses found.";
				panel.Children.Add(label);
			}
		}

		public void release()
		{
			foreach(UIElement element in panel.Children)
			{
				TimeLicenceControl control = element as TimeLicenceControl;
				if(control != null)
				{
					control.release();
				}
			}

			panel.Children.Clear();
		}
	}
}
