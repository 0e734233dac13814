/*
 * Hosts a formula text editor and shows the state of the first formula in the assigned list. The
 * editor is created only once the control is visible, 100 ms later, through DeferredAction. Until
 * then the loading box stays visible. Each edit passes from the editor's BeforeFormulaChange into
 * m_inputMode, and becomes a FormulaInputModeCommand when set reports a change. The formula's
 * FormulaChange and FormulaError events come back, are moved onto the UI thread, and drive the
 * good and error storyboards and the message and help panels. Undo, redo, Tab and Control
 * shortcuts typed in the editor go to the WPF undo and redo commands or to the main view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LE.Model;
using LE.View;
using LE2.Controller.Command;
using LE2.Model;
using SnappyFiltering;

namespace LE2.View.Grid
{
    /// <summary>
    /// Interaction logic for FormulaFormulaInputModeControl.xaml
    /// </summary>
    public partial class FormulaFormulaInputModeControl : UserControl, FormulaInputModeControl
    {
        private LE.Model.FormulaFormulaInputMode m_inputMode = new LE.Model.FormulaFormulaInputMode();
        /// <summary>
        /// Holds the list assigned through Formulas; only element 0 is shown in the editor and has
        /// its events subscribed.
        /// </summary>
        private List<BaseFormula> m_formulas = new List<BaseFormula>();
        /// <summary>
        /// Flipped by the expand button, and also by Tab pressed with Control inside the editor.
        /// </summary>
        private bool m_isExpanded;
        private IMainView m_view;

        public FormulaFormulaInputModeControl(IMainView mainView)
        {
            InitializeComponent();
            m_view = mainView;
            messagePanel.Visibility = Visibility.Hidden;
            helpPanel.Visibility = Visibility.Hidden;
            titleBox.Text = "";
            showFormulaIndexBtn.Click += showFormulaIndexBtn_Click;
            this.IsVisibleChanged += FormulaFormulaInputModeControl_IsVisibleChanged;
            expandBtn.Click += ExpandBtn_Click;
        }

        private void ExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            m_isExpanded = !m_isExpanded;
            // Expanded: a fixed height of 300 with a top margin of -238, which pulls the grid up
            // over the content above it. Collapsed: a NaN height means automatic size, and the
            // margin returns to zero.
            formulaGrid.Height = m_isExpanded ? 300 : double.NaN;
            formulaGrid.Margin = m_isExpanded ? new Thickness(0, -238, 0, 0) : new Thickness();
            m_view.setFormulaEditorExpanded(m_isExpanded);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Tab would normally move keyboard focus. Here it is passed to the editor as a tab
            // character and marked handled, but only once the editor exists.
            if (e.Key == Key.Tab && m_formulaControl != null)
            {
                m_formulaControl.onTabCharacter();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        public bool IsFormulaControlVisible
        {
            get
            {
                return (formulaHost.Visibility == System.Windows.Visibility.Visible);
            }
            set
            {
                if (value)
                {
                    formulaHost.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    formulaHost.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        private void showFormulaIndexBtn_Click(object sender, RoutedEventArgs e)
        {
            m_view.showFormulaIndex(this.Formula);
        }

        public string Name
        {
            get
            {
                return "Formula";
            }
        }

        public void refreshValues()
        {
        }

        public BaseFormula Formula
        {
            get
            {
                // Null when the list is null or empty.
                if (m_formulas != null && m_formulas.Count > 0)
                {
                    return m_formulas[0];
                }
                return null;
            }
        }

        public List<BaseFormula> Formulas
        {
            get
            {
                return m_inputMode.Formulas;
            }
            set
            {
                // The previous first formula is kept so its handlers can be detached before the
                // list changes; otherwise it would go on driving this control's panels.
                BaseFormula oldFormula = this.Formula;
                if (this.Formula != null)
                {
                    this.Formula.FormulaChange -= m_formula_FormulaChange;
                    this.Formula.FormulaError -= m_formula_FormulaError;
                }
                m_formulas = value;
                if (this.Formula != null)
                {
                    // A new instruction label is picked only when the first formula really
                    // changed, not when the same formula is assigned again.
                    if (this.Formula != oldFormula)
                    {
                        updateInstructionLabel();
                    }
                    this.Formula.FormulaChange += m_formula_FormulaChange;
                    this.Formula.FormulaError += m_formula_FormulaError;
                    refreshStateFromFormula(Formula);
                }
                // Clearing the title makes isContextualHelpAvailable false until the editor
                // reports new help.
                titleBox.Text = "";
                updateFormulaControlFormula();
                // The model gets the same list, so Formulas and Formula read the same data after
                // this setter.
                m_inputMode.Formulas = value;
            }
        }

        private void FormulaFormulaInputModeControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateFormulaControlFormula();
        }

        /// <summary>
        /// Does nothing while hidden; the IsVisibleChanged handler calls it again when the control
        /// is shown.
        /// </summary>
        private void updateFormulaControlFormula()
        {
            if (this.IsVisible)
            {
                if (m_formulaControl == null)
                {
                    // On first display the editor is built 100 ms later. Errors are reported
                    // through the main view's error handler and not rethrown, and in that case the
                    // loading box stays visible.
                    DeferredAction.Create(() =>
                    {
                        try
                        {
                            createFormulaControl();
                            m_formulaControl.Formula = Formula;
                            loadingBox.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        catch (Exception exc)
                        {
                            m_view.EventHandler.onError("Error loading the formula editor", exc);
                        }
                    }).Defer(TimeSpan.FromMilliseconds(100));
                }
                else
                {
                    m_formulaControl.Formula = Formula;
                }
            }
        }

        private void updateInstructionLabel()
        {
            string[] messages = {
            "May the force be with you.",
            "Keep up the good work.",
            "Hope you like it.",
            "Feel the power?",
            "Math loves you.",
            "Enjoy!",
            "Don't look at me like this.",
            "You're good. You're really good.",
            "I feel pain for you.",
            "I'm with you",
            "Karouumba!",
            "Hey! I know you. You're the math zen master.",
            "Mathematics is like love; a simple idea, but it can get complicated." ,
            "I have hardly ever known a mathematician who was capable of reasoning - Plato" ,
            "You know we all became mathematicians for the same reason: we were lazy - Max Rosenlicht" ,
            "Trigonometry is a sine of the times." ,
            "A mathematician is a device for turning coffee into theorems." ,
            "Cheer up, the worst is yet to come." ,
            "I don't believe in mathematics - Albert Einstein" ,
            "In mathematics you don't understand things. You just get used to them - John Von Neumann" ,
            "Mathematics is a collection of cheap tricks and dirty jokes - Lipman Bers" ,
            "5 out of 4 people have trouble with fractions - Board in Danby, NY" ,
            "We all agree that your theory is crazy, but is it crazy enough? - Niels Bohr" ,
            "I have not failed. I've just found 10,000 ways that won't work - Thomas Edison" ,
            "Mathematics consists in proving the most obvious thing in the least obvious way - George Polya" ,
            "If two wrongs don't make a right, try three" ,
            "Sometimes it is useful to recognize how large your zero is." ,
            "There's a crack in everything. That's how the light gets in - Leonard Cohen"
            };
            Random rand = new Random();
            // r falls in 0 to 3n−1, so a message shows one time in three. With the 28 messages
            // here, r ranges over 0–83, and only 0–27 pick a message; the rest leave the label
            // empty.
            int r = rand.Next(messages.Length * 3);
            if (r < messages.Length)
            {
                instructionLabel.Text = messages[r];
            }
            else
            {
                instructionLabel.Text = "";
            }
        }

        /// <summary>
        /// An error is handled the same way as a change, since both paths read formula.Error.
        /// </summary>
        private void m_formula_FormulaError(IFormula formula)
        {
            m_formula_FormulaChange(formula);
        }

        private void m_formula_FormulaChange(IFormula formula)
        {
            // Formula events can arrive off the UI thread. In that case the handler queues itself
            // on the dispatcher and returns, and runs again on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    m_formula_FormulaChange(formula);
                }));
                return;
            }
            // The good storyboard plays when the formula has no error and is removed when it has
            // one.
            if (formula.Error != null)
            {
                (this.Resources["GoodFormulaOn"] as Storyboard).Remove(GoodFormulaBorder);
            }
            else
            {
                (this.Resources["GoodFormulaOn"] as Storyboard).Begin(GoodFormulaBorder);
            }
            refreshStateFromFormula(formula);
        }

        private void refreshStateFromFormula(IFormula formula)
        {
            // Any exception raised while updating is caught and discarded, which leaves the panels
            // as they were at that point.
            try
            {
                if (formula.Error != null)
                {
                    (this.Resources["ErrorOn"] as Storyboard).Begin(ErrorBorder, true);
                    String errorMessage = formula.Error;
                    // The error text may end with "%%" and a number; only the text before the
                    // marker is shown. For example "Bad token%%12" shows "Bad token". A
                    // non-numeric suffix makes Convert throw, so the catch below is reached and
                    // the message panel is not updated.
                    int ampamp = formula.Error.IndexOf("%%");
                    if (ampamp != -1)
                    {
                        int col = Convert.ToInt32(formula.Error.Substring(ampamp + 2));
                        errorMessage = formula.Error.Substring(0, ampamp);
                    }
                    messageBox.Text = errorMessage;
                    messagePanel.Visibility = Visibility.Visible;
                }
                else
                {
                    (this.Resources["ErrorOn"] as Storyboard).Remove(ErrorBorder);
                    messagePanel.Visibility = Visibility.Hidden;
                }
                updateHelpPanelVisibility();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The help panel shows only when the first formula has no error and a help title is
        /// present; with no formula, nothing changes.
        /// </summary>
        private void updateHelpPanelVisibility()
        {
            if (Formula == null)
            {
                return;
            }

            if (Formula.Error == null)
            {
                if (isContextualHelpAvailable())
                {
                    helpPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    helpPanel.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                helpPanel.Visibility = Visibility.Hidden;
            }
        }

        private void m_formulaControl_BeforeFormulaChange(IFormula formula, string expression)
        {
            // A command is issued only when set returns true.
            if (m_inputMode.set(expression))
            {
                CommandKeeper.execute(new LE2.Controller.Command.FormulaInputModeCommand(m_inputMode));
            }
        }

        /// <summary>
        /// Null until the deferred callback runs createFormulaControl; every method that uses it
        /// checks for null first.
        /// </summary>
        LE.FormulaControl m_formulaControl = null;

        private void createFormulaControl()
        {
            m_formulaControl = new LE.FormulaControl();
            m_formulaControl.AllowEdit = true;
            m_formulaControl.BeforeFormulaChange += m_formulaControl_BeforeFormulaChange;
            m_formulaControl.Undo += m_formulaControl_Undo;
            m_formulaControl.Redo += m_formulaControl_Redo;
            m_formulaControl.ControlKeyDown += m_formulaControl_ControlKeyDown;
            m_formulaControl.ContextualHelpChange += m_formulaControl_ContextualHelpChange;
            formulaHost.Child = m_formulaControl;
        }

        private void m_formulaControl_ContextualHelpChange(string title, string desc, AutoCompleteItemType type)
        {
            titleBox.Text = title;
            descBox.Text = desc;
            updateHelpPanelVisibility();
            // Contextual help takes over the message area: the message panel is hidden while help
            // is shown.
            if (isContextualHelpAvailable())
            {
                helpPanel.Visibility = Visibility.Visible;
                messagePanel.Visibility = Visibility.Hidden;
            }
        }

        private bool isContextualHelpAvailable()
        {
            // The title text is the only test; the Formulas setter clears it.
            return (titleBox.Text != "");
        }

        private void m_formulaControl_ControlKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            // Tab with Control toggles the expanded editor. Any other Control key is converted
            // from its Forms key code through KeyInterop and passed to the main view as a Control
            // shortcut.
            if (e.KeyCode == System.Windows.Forms.Keys.Tab)
            {
                ExpandBtn_Click(null, null);
            }
            else
            {
                this.m_view.handleShortcutKey(ModifierKeys.Control, KeyInterop.KeyFromVirtualKey((int)e.KeyCode));
            }
        }

        private void m_formulaControl_Redo()
        {
            // Executed with this control as target, so the routed command is handled by a binding
            // on this control or one of its ancestors.
            ApplicationCommands.Redo.Execute(null, this);
        }

        private void m_formulaControl_Undo()
        {
            ApplicationCommands.Undo.Execute(null, this);
        }

        public LE.Model.FormulaInputModeType InputModeType
        {
            get
            {
                return LE.Model.FormulaInputModeType.formula;
            }
        }

        /// <summary>
        /// Resets the model, then stores the current expression of the first formula in it. Focus
        /// waits the same 100 ms as editor creation; if the editor still does not exist then,
        /// focusFormulaText does nothing.
        /// </summary>
        public void use()
        {
            m_inputMode.use();
            m_inputMode.set(Formulas[0].Formula);
            DeferredAction.Create(() =>
            {
                focusFormulaText();
            }).Defer(TimeSpan.FromMilliseconds(100));
        }

        private void focusFormulaText()
        {
            if (m_formulaControl != null)
            {
                m_formulaControl.Select();
                m_formulaControl.Focus();
                // Selecting all of the text means the next typed input replaces the whole
                // expression.
                m_formulaControl.selectAllText();
            }
        }
    }
}
