using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LE2.View.Board
{
    /// <summary>
    /// A glass slider with a name and an error mark; base of FormulaSliderControl. The value is a percentage (0-100):
    /// OnValueChanged tells the moves of the user, OnEnter the first touch (the slider gets selected by its owner).
    /// </summary>
    public partial class SliderControl : UserControl
    {
        public enum EGuideStyle { oneWay, bothWays }

        public delegate void OnValueChangedHandler(SliderControl control, double value);
        public event OnValueChangedHandler OnValueChanged;

        public delegate void OnEnterHandler(SliderControl control);
        public event OnEnterHandler OnEnter;

        public delegate void TextDoubleClickedHandler(SliderControl control);
        public event TextDoubleClickedHandler TextDoubleClicked;

        private bool m_isSelected;
        private EGuideStyle m_guideStyle = EGuideStyle.oneWay;

        public SliderControl()
        {
            InitializeComponent();

            slider.ValueChanged += slider_ValueChanged;
            slider.OnEnter += OnSliderOnEnter;
            slider.MouseEnter += (s, e) => slider.onHover(true);
            slider.MouseLeave += (s, e) => slider.onHover(false);
        }

        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        /// <summary>The error shown on the slider (as a tooltip of the mark); null hides it.</summary>
        public string Error
        {
            get { return errorBox.ToolTip as string; }
            set
            {
                errorBox.ToolTip = value;
                // Only null hides the mark.
                errorBox.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                // Setting the same value returns early, so onSelectedChanged runs only on a real
                // change.
                if (m_isSelected == value) return;
                m_isSelected = value;
                // The glass slider's own selection is kept in step with this control.
                slider.IsSelected = value;
                onSelectedChanged();
            }
        }

        public bool IsLinked
        {
            get { return slider.IsLinked; }
            set { slider.IsLinked = value; }
        }

        public double Percent
        {
            get { return slider.Percent; }
            set { slider.Percent = value; }
        }

        /// <summary>bothWays: the value goes both ways from the middle (negative minimum), a guide marks the middle.</summary>
        public EGuideStyle GuideStyle
        {
            get { return m_guideStyle; }
            set
            {
                m_guideStyle = value;
                // The middle guide is shown only for bothWays.
                guideLine.Visibility = value == EGuideStyle.bothWays ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void fireOnEnter()
        {
            if (OnEnter != null) OnEnter(this);
        }

        protected virtual void onSelectedChanged()
        {
        }

        /// <summary>
        /// This is virtual so a derived slider can act before OnEnter fires; an override must still
        /// call the base for OnEnter to be raised.
        /// </summary>
        protected virtual void OnSliderOnEnter(GlassSliderControl glassSlider)
        {
            fireOnEnter();
        }

        private void slider_ValueChanged(double percent)
        {
            if (OnValueChanged != null) OnValueChanged(this, percent);
        }

        private void textBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click goes to TextDoubleClicked when it has a subscriber. A single click,
            // the first click of a double click, and a double click with no subscriber all count
            // as a first touch.
            if (e.ClickCount > 1 && TextDoubleClicked != null)
            {
                TextDoubleClicked(this);
            }
            else
            {
                fireOnEnter();
            }
        }
    }
}
