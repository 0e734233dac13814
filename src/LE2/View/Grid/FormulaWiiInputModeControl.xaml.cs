/*
 * Binds a grid of toggle buttons to a FormulaWiiInputMode. Each attribute button stands for one
 * remote attribute string and each remote-number button for a remote index. Clicks write the pair
 * into the input mode and then issue a FormulaInputModeCommand through CommandKeeper. After each
 * click, and whenever formulas are assigned, check states are rebuilt from the input mode, so the
 * buttons mirror the model rather than the raw click. refreshValues polls the WiiManager for the
 * selected remote and pushes each attribute's current state into its paired activation level
 * display.
 */
using LE.Model.Wii;
using LE2.Controller.Command;
using WiimoteLib;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

using LE.Model;

namespace LE2.View.Grid
{
	/// <summary>
	/// Interaction logic for FormulaWiiInputModeControl.xaml
	/// </summary>
	public partial class FormulaWiiInputModeControl : UserControl, FormulaInputModeControl
	{
		private WiiManager m_manager;
		/// <summary>
		/// One-based, matching the remote button tags 1 to 4; calls into WiiManager subtract one.
		/// </summary>
		private int m_selectedRemoteIndex = 1;
		private FormulaWiiInputMode m_inputMode = new FormulaWiiInputMode();
		private List<ToggleButton> m_buttons = new List<ToggleButton>();
		/// <summary>
		/// Parallel to m_buttons: entry i displays the live level for button i's attribute, so both
		/// lists must grow together, as registerButton does.
		/// </summary>
		private List<ActivationLevelControl> m_activationLevelControls = new List<ActivationLevelControl>();
		private List<ToggleButton> m_remoteIndexButtons = new List<ToggleButton>();

		public FormulaWiiInputModeControl(WiiManager manager)
		{
			InitializeComponent();
			m_manager = manager;

			registerButton(this.xAxisBtn, "x", this.xAxisActivation);
			registerButton(this.yAxisBtn, "y", this.yAxisActivation);
			registerButton(this.zAxisBtn, "z", this.zAxisActivation);
			registerButton(this.aButtonBtn, "a", this.aBtnActivation);
			registerButton(this.bButtonBtn, "b", this.bBtnActivation);
			registerButton(this.oneButtonBtn, "1", this.oneBtnActivation);
			registerButton(this.twoButtonBtn, "2", this.twoBtnActivation);
			registerButton(this.upButtonBtn, "up", this.upBtnActivation);
			registerButton(this.downButtonBtn, "down", this.downBtnActivation);
			registerButton(this.leftButtonBtn, "left", this.leftBtnActivation);
			registerButton(this.rightButtonBtn, "right", this.rightBtnActivation);
			registerButton(this.nunXAxisBtn, "nunchuk.x", this.nunXAxisActivation);
			registerButton(this.nunYAxisBtn, "nunchuk.y", this.nunYAxisActivation);
			registerButton(this.nunAButtonBtn, "nunchuk.c", this.nunCBtnActivation);
			registerButton(this.nunBButtonBtn, "nunchuk.z", this.nunZBtnActivation);

			registerRemoteIndexButton(this.remote1Btn, 1);
			registerRemoteIndexButton(this.remote2Btn, 2);
			registerRemoteIndexButton(this.remote3Btn, 3);
			registerRemoteIndexButton(this.remote4Btn, 4);
		}

		public List<BaseFormula> Formulas
		{
			get
			{
				return m_inputMode.Formulas;
			}
			set
			{
				m_inputMode.Formulas = value;
				useCurrentConfigFromFormula();
			}
		}

		public FormulaInputModeType InputModeType
		{
			get
			{
				return FormulaInputModeType.wii;
			}
		}

		public string Name
		{
			get
			{
				return m_inputMode.Name;
			}
		}

		public void use()
		{
			useCurrentConfigFromFormula();
		}


		public void refreshValues()
		{
			int i = 0;
			foreach (ToggleButton btn in m_buttons)
			{
				// Example: with remote 2 selected and the x-axis button at index 0, this asks the
				// manager for remote 1 (zero-based) under "x" and shows the result in
				// xAxisActivation.
				m_activationLevelControls[i].Value = m_manager.getState(m_selectedRemoteIndex - 1, (string)btn.Tag);
				i++;
			}
		}

		private void useCurrentConfigFromFormula()
		{
			// Without a formula there is nothing to mirror, so the check states are left as they
			// are.
			if (m_inputMode.Formula == null)
			{
				return;
			}
			int remoteIndex = m_inputMode.RemoteIndex;
			// A value of -1 means the input mode has no remote yet, so the previous selection
			// (initially 1) stays.
			if (remoteIndex != -1)
			{
				m_selectedRemoteIndex = remoteIndex;
			}

			foreach (ToggleButton btn in m_remoteIndexButtons)
			{
				// Only the button whose tag equals the selected index ends up checked, overriding
				// the toggle's own click state.
				btn.IsChecked = ((int)btn.Tag == m_selectedRemoteIndex);
			}

			string inputModeAttribute = m_inputMode.Attribute;
			foreach (ToggleButton btn in m_buttons)
			{
				btn.IsChecked = (btn.Tag as string == inputModeAttribute);
			}
		}

		private void registerButton(ToggleButton button, string attribute, ActivationLevelControl activationLevelControl)
		{
			button.Tag = attribute;
			m_buttons.Add(button);
			m_activationLevelControls.Add(activationLevelControl);
			button.Click += button_Click;
		}

		private void registerRemoteIndexButton(ToggleButton button, int index)
		{
			button.Tag = index;
			m_remoteIndexButtons.Add(button);
			button.Click += remoteIndexButton_Click;
		}

		private void button_Click(object sender, RoutedEventArgs e)
		{
			string attribute = (sender as ToggleButton).Tag as string;
			m_inputMode.set(m_selectedRemoteIndex, attribute);
			executeCommand();
		}

		private void remoteIndexButton_Click(object sender, RoutedEventArgs e)
		{
			int remoteIndex = (int)(sender as ToggleButton).Tag;
			// Keeps the current attribute and swaps only the remote; the selection field is then
			// taken from the input mode in useCurrentConfigFromFormula.
			m_inputMode.set(remoteIndex, m_inputMode.Attribute);
			executeCommand();
		}

		private void executeCommand()
		{
			// The command is issued only once a remote is set and the attribute is non-empty; the
			// resync below runs either way, so the toggles are redrawn from the input mode after
			// every click.
			if (m_inputMode.RemoteIndex != -1 && m_inputMode.Attribute != "")
			{
				CommandKeeper.execute(new FormulaInputModeCommand(m_inputMode));
			}
			useCurrentConfigFromFormula();
		}
	}

}
