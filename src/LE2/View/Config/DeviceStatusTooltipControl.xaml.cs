/*
 * Tooltip content that shows a title and a description, filled in once at construction.
 */
using System.Windows.Controls;

namespace LE2.View.Config
{
	/// <summary>
	/// Interaction logic for DeviceStatusTooltipControl.xaml
	/// </summary>
	public partial class DeviceStatusTooltipControl : UserControl
	{
		public DeviceStatusTooltipControl(string title, string desc)
		{
			InitializeComponent();
			nameBox.Text = title;
			descBox.Text = desc;
		}
	}
}
