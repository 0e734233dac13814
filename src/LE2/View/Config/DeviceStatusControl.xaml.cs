/*
 * Shows a device's connection state by making exactly one of three overlaid images visible, and
 * shows a tooltip built from a title and a text. Each setter ignores an unchanged value, and the
 * string setters also ignore null; otherwise the image or tooltip is refreshed. Every tooltip
 * change replaces ToolTip with a new DeviceStatusTooltipControl that holds both strings.
 */
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config
{
	

	/// <summary>
	/// Interaction logic for DeviceStatusControl.xaml
	/// </summary>
	public partial class DeviceStatusControl : UserControl
	{
		public enum EStatus
		{
			connected,
			disconnected,
			error
		}

		string m_toolTipText = "";
		string m_toolTipTitle = "";

		/// <summary>
		/// Starts as disconnected, and the constructor's updateImage call shows the disconnected
		/// image from the start.
		/// </summary>
		EStatus m_status = EStatus.disconnected;

		public DeviceStatusControl()
		{
			InitializeComponent();
			updateImage();
		}

		public EStatus Status
		{
			get { return m_status; }
			set 
			{
				if (m_status == value)
					return;

				m_status = value;
				updateImage();
			}
		}

		public string ToolTipTitle
		{
			get { return m_toolTipTitle; }
			set 
			{
				// Ignoring null keeps both tooltip fields non-null.
				if (m_toolTipTitle == value || value == null)
					return;
				m_toolTipTitle = value;
				updateToolTip();
			}
		}

		public string ToolTipText
		{
			get { return m_toolTipText; }
			set 
			{
				if (m_toolTipText == value || value == null)
					return;
				m_toolTipText = value;
				updateToolTip();
			}
		}

		void updateImage()
		{
			// All three images are hidden first, so only the one chosen below stays visible.
			errorImage.Visibility = System.Windows.Visibility.Hidden;
                    connectedImage.Visibility = System.Windows.Visibility.Hidden;
                    disconnectedImage.Visibility = System.Windows.Visibility.Hidden;

			switch (m_status)
			{
				case EStatus.disconnected:
                        disconnectedImage.Visibility = System.Windows.Visibility.Visible;
					break;

				case EStatus.connected:
                        connectedImage.Visibility = System.Windows.Visibility.Visible;
					break;

				case EStatus.error:
					errorImage.Visibility = System.Windows.Visibility.Visible;
					break;
			}
		}

		void updateToolTip()
		{
			// The constructor does not call this, so no tooltip is set until a title or text is
			// first assigned.
			this.ToolTip = new DeviceStatusTooltipControl(m_toolTipTitle, m_toolTipText);
		}
	}
}
