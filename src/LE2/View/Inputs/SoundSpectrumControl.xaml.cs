/*
 * Draws one bar for each sound analyser band, plus four summary bars (overall, low, mid, hi).
 * Users select bars by click, Shift-range and Ctrl-removal, and the selection is reported through
 * SelectionChanged. Both bar sets are rebuilt in OnRenderSizeChanged from the current size when an
 * analyser is set, and a selection requested before any bar exists is stored and applied after
 * that rebuild. refreshValues pushes amplitudes into the bars and relabels detail bars once the
 * analyser signals a frequency change. Summary bars carry indices offset by OVERALLBANDOFFSET, so
 * one index tells which set a bar belongs to.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LE2.View.Inputs
{
    /// <summary>
    /// Logique d'interaction pour SoundSpectrumControl.xaml
    /// </summary>
   public partial class SoundSpectrumControl : UserControl
    {
        
        /// <summary>
        /// Bar height in pixels, 120 by default; it is reset to the control height minus 10 on
        /// every resize.
        /// </summary>
        public static readonly DependencyProperty BandHeightProperty = DependencyProperty.Register("BandHeight", typeof(double), typeof(SoundSpectrumControl), new FrameworkPropertyMetadata(120.0d, FrameworkPropertyMetadataOptions.AffectsRender));


        public delegate void SelectionChangedHandler(SoundSpectrumControl control, IEnumerable<int> bands, bool overview);

        /// <summary>
        /// Anchor for Shift range selection: the bar of the first Shift click, cleared when the
        /// range is completed or the view switches.
        /// </summary>
        private SoundSpectrumBandControl m_addToSelectionFirstBand = null;
        /// <summary>
        /// Summary bars get indices 200 to 203. Detail and summary indices stay distinct only while
        /// the analyser has fewer than 200 bands.
        /// </summary>
        private const int OVERALLBANDOFFSET = 200;

        public SoundSpectrumControl()
        {
            InitializeComponent();
            notRunningLabel.Visibility = System.Windows.Visibility.Collapsed;

            this.SnapsToDevicePixels = true;
        }

        public bool CanSelect { get; set; } = true;

        public double BandHeight
        {
            get { return (double)GetValue(BandHeightProperty); }
            set { SetValue(BandHeightProperty, value); }
        }

        public event SelectionChangedHandler SelectionChanged;

        /// <summary>
        /// m_isDetailed is the view actually shown, and m_requestedIsDetailed is the last one asked
        /// for. They differ while a selection is pending before the bars exist.
        /// </summary>
        private bool m_isDetailed = true;
        private bool m_requestedIsDetailed = true;
        /// <summary>
        /// Band indices requested before the bars existed, applied on the next resize.
        /// </summary>
        private int[] m_requestedBands = new int[] { };

        private List<SoundSpectrumBandControl> m_selectedBands = new List<SoundSpectrumBandControl>();
        
        public void setSelection(int bandIndex, bool overview)
        {
            setSelection( new int[] { bandIndex }, overview );
        }
        /// <summary>
        /// Indices are positions in the chosen set: 0 to 3 for the summary bars, and 0 to NbBands-1
        /// for detail bars. Out-of-range indices are dropped. The view switches only if at least
        /// one index was valid; otherwise the old view stays and the selection is left empty.
        /// </summary>
        public void setSelection(IEnumerable<int> bands, bool overview)
        {
            // No bars yet, so the request is remembered for OnRenderSizeChanged instead of being
            // lost.
            if(m_overviewBands.Count == 0)
            {
                m_requestedBands = bands.ToArray();
                m_requestedIsDetailed = !overview;
                return;
            }

            if(m_selectedBands.Any())
            {
                m_selectedBands.ForEach(b => b.Selected = false);
                m_selectedBands.Clear();
            }
            if (overview)
            {
                m_selectedBands.AddRange(bands.Where(b => b >= 0 && b < m_overviewBands.Count).Select(b => m_overviewBands[b]));
            }
            else
            {
                m_selectedBands.AddRange(bands.Where(b => b >= 0 && b < m_detailBands.Count).Select(b => m_detailBands[b]));
            }

            if(m_selectedBands.Any())
            {
                IsDetailed = !overview;
            }
            
            m_selectedBands.ForEach(b => b.Selected = true);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // For example, a 130-pixel-high control gives 120-pixel bars.
            BandHeight = sizeInfo.NewSize.Height - 10;
            if (SoundAnalyser != null)
            {
                // Bars are recreated from scratch at the new size, so selection flags on the old
                // bars are lost, and the names must be rebuilt.
                createDetailBands();
                createOverviewBands();
                m_needToUpdateNames = true;
            }

            // A stored request is applied once, now that the bars exist, and then discarded.
            if(m_requestedBands.Any())
            {
                setSelection(m_requestedBands, !m_requestedIsDetailed);
                m_requestedBands = new int[] { };
            }
        }

        /// <summary>
        /// The getter returns the requested view, so it reflects a pending setSelection before any
        /// transition has happened.
        /// </summary>
        public bool IsDetailed
        {
            get { return m_requestedIsDetailed; }
            set
            {
                m_requestedIsDetailed = value;
                if (value != m_isDetailed)
                {
                    // A visible control slides between the two containers. A hidden one just swaps
                    // their visibility, since an animation would not be seen.
                    if (this.IsVisible)
                    {
                        if(value)
                        {

                            // Any running slide is finished first, so the new transition starts
                            // from a settled state.
                            if(transContainer.IsPlaying)
                            {
                                transContainer.FinishTransition();
                            }
                            (transContainer.Transition as FluidKit.Controls.SlideTransition).Direction = FluidKit.Controls.Direction.Right;
                            transContainer.ApplyTransition(overviewBandContainer, bandContainer);
                            
                        }
                        else
                        {
                            if (transContainer.IsPlaying)
                            {
                                transContainer.FinishTransition();
                            }
                            (transContainer.Transition as FluidKit.Controls.SlideTransition).Direction = FluidKit.Controls.Direction.Left;
                            transContainer.ApplyTransition(bandContainer, overviewBandContainer);
                           
                        }
                        
                    }
                    else
                    {
                        bandContainer.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                        overviewBandContainer.Visibility = value ? Visibility.Hidden : Visibility.Visible;
                    }

                    m_isDetailed = value;
                    // The range anchor belongs to the set being left, so it is dropped.
                    m_addToSelectionFirstBand = null;
                }
            }
        }

        private ISoundAnalyser m_soundAnalyser = null;

        public ISoundAnalyser SoundAnalyser
        {
            get { return m_soundAnalyser; }
            set 
            {
                // A null analyser is ignored and the current one is kept.
                if (value == null) return;
                if (m_soundAnalyser != null)
                {
                    // Unsubscribes from the old analyser so it no longer marks names as stale
                    // here.
                    m_soundAnalyser.FrequencyRangeChanged -= M_soundAnalyser_FrequencyChanged;
                }
                m_soundAnalyser = value; 

                if (m_soundAnalyser != null)
                {
                    m_soundAnalyser.FrequencyRangeChanged += M_soundAnalyser_FrequencyChanged;
                    m_needToUpdateNames = true;
                }

            }
        }

        private void M_soundAnalyser_FrequencyChanged(object sender, EventArgs e)
        {
            m_needToUpdateNames = true;
        }

        private bool m_needToUpdateNames = true;

        /// <summary>
        /// Labels each detail bar with its rounded frequency range, e.g. band 0 spanning 43.2 to
        /// 86.6 Hz becomes "Band 1 (43-87Hz)". When both ends round to the same value, only one is
        /// shown. Requires the detail bars to exist, one per analyser band.
        /// </summary>
        private void updateNames()
        {
            m_needToUpdateNames = false;
  
            for (int a = 0; a < SoundAnalyser.NbBands; a++ )
            {
                double lo; double hi;
                m_soundAnalyser.getFrequencies(a, out lo, out hi);
                lo = Math.Round(lo);
                hi = Math.Round(hi);
                string freqString = lo != hi ? lo.ToString() + "-" + hi.ToString() : lo.ToString();
                m_detailBands[a].setName(string.Format("Band {0} ({1}Hz)", a + 1, freqString));
            }
        }

        public void refreshValues()
        {
            // Returns until the bars have been built by a resize.
            if (SoundAnalyser == null || m_detailBands.Count == 0 ) return;

            // The bar whose index equals StarBand gets the highlight flag.
            int beatBand = SoundAnalyser.StarBand;
            for (int a = 0; a < SoundAnalyser.NbBands; a++)
            {
                double avg = 0;
                m_detailBands[a].setValue(SoundAnalyser.getAmplitude(a, out avg), avg, beatBand == a);
            }
            // The four summary bars, in creation order: overall RMS, low, mid and hi.
            m_overviewBands[0].setValue(SoundAnalyser.RMS, SoundAnalyser.RMSAvg, false);
            m_overviewBands[1].setValue(SoundAnalyser.Low, SoundAnalyser.LowAvg, false);
            m_overviewBands[2].setValue(SoundAnalyser.Mid, SoundAnalyser.MidAvg, false);
            m_overviewBands[3].setValue(SoundAnalyser.Hi, SoundAnalyser.HiAvg, false);

            if (!SoundAnalyser.IsRunning)
            {
                // The label text is set only when the label is first shown, not on every refresh.
                if (notRunningLabel.Visibility == Visibility.Collapsed)
                {
                    if (SoundAnalyser.IsSoundCardDetected)
                    {
                        notRunningLabel.Content = "Disabled. Go in the config panel.";
                    }
                    else
                    {
                        notRunningLabel.Content = "No music input detected.";
                    }
                    notRunningLabel.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // Names are refreshed only while the analyser runs, so a frequency change made
                // while it is stopped is applied after it starts.
                if (m_needToUpdateNames)
                {
                    updateNames();
                }
                if (notRunningLabel.Visibility == Visibility.Visible)
                {
                    notRunningLabel.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        private void createDetailBands()
        {
            bandContainer.Children.Clear();
            bandContainer.SnapsToDevicePixels = true;
            m_detailBands.Clear();

            double gap = 0;
            // The width is split evenly with no gap, e.g. 400 pixels across 16 bands gives
            // 25-pixel bars at x = 0, 25, 50, and so on.
            double width = ( ActualWidth / (SoundAnalyser.NbBands)) - (gap);
            double x = 0;


            for (int a = 0; a < SoundAnalyser.NbBands; a++)
            {
                // Every bar after the first reuses the first bar's background image.
                SoundSpectrumBandControl band = new SoundSpectrumBandControl(a, width, BandHeight, a > 0 ? m_detailBands[0].BackgroundImage : null);
                Canvas.SetLeft(band, x);

                band.MouseDown += band_MouseDown;

                m_detailBands.Add(band);
                bandContainer.Children.Add(band);
                x += width + gap;
            }
        }
        private List<SoundSpectrumBandControl> m_detailBands = new List<SoundSpectrumBandControl>();

        private List<SoundSpectrumBandControl> m_overviewBands = new List<SoundSpectrumBandControl>();
        private void createOverviewBands()
        {

            overviewBandContainer.Children.Clear();
            m_overviewBands.Clear();

            int nbBands = 4;
            string[] bandNames = new string[] { "Overall", "Low", "Mid", "Hi" };

            double width = 25;
            double gap = 3;
            // The four 25-pixel bars with 3-pixel gaps take 112 pixels and are centred, e.g. a
            // width of 400 starts them at x = 144.
            double x = (this.ActualWidth - nbBands * (width + gap)) / 2;


            for (int a = 0; a < nbBands; a++)
            {
                SoundSpectrumBandControl band = new SoundSpectrumBandControl(OVERALLBANDOFFSET + a, width, BandHeight, a > 0 ? m_overviewBands[0].BackgroundImage : null);
                band.setName(bandNames[a]);
                Canvas.SetLeft(band, x);

                band.MouseDown += band_MouseDown;

                m_overviewBands.Add(band);
                overviewBandContainer.Children.Add(band);
                x += width + gap;
            }
 
        }

        /// <summary>
        /// A plain click, or a click in the other bar set, replaces the selection. Ctrl-click on a
        /// selected bar removes it, unless it is the only one selected. Shift-click with an anchor
        /// set selects every bar from the anchor through the clicked bar. For example,
        /// Shift-clicking band 3 then band 6 selects 3, 4, 5 and 6 and clears the anchor.
        /// </summary>
        private void band_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!CanSelect) return;
            SoundSpectrumBandControl band = sender as SoundSpectrumBandControl;

            bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool soustractive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // True when the clicked bar is in a different set from the current selection; the old
            // selection is cleared so detail and summary bars never mix.
            bool overviewSwitch = m_selectedBands.Any() && isOverviewBand(m_selectedBands.First().Index) != isOverviewBand(band.Index);

            if (!soustractive && !additive || overviewSwitch )
            {
                m_selectedBands.ForEach(b => b.Selected = false);
                m_selectedBands.Clear();
            }

            if (soustractive && band.Selected && m_selectedBands.Count() > 1)
            {
                band.Selected = false;
                m_selectedBands.Remove(band);
            }
            else
            {
                if (additive)
                {
                    SoundSpectrumBandControl firstCtrl = m_addToSelectionFirstBand;
                    if (firstCtrl != null)
                    {
                        int inct = firstCtrl.Index < band.Index ? 1 : -1;
                        for (int a = firstCtrl.Index; a != band.Index; a += inct )
                        {
                            // Anchor indices are raw bar indices, so summary indices are shifted
                            // back by the offset to find the bar in its list.
                            SoundSpectrumBandControl btn = IsDetailed ? m_detailBands[a] : m_overviewBands[a - OVERALLBANDOFFSET];
                            if(!btn.Selected)
                            {
                                btn.Selected = true;
                                m_selectedBands.Add(btn);
                            }
                        }

                        if (!band.Selected)
                        {
                            band.Selected = true;
                            m_selectedBands.Add(band);
                        }
                    }
                    else
                    {
                        // Without an anchor, Shift alone starts a new selection, while Shift with
                        // Ctrl keeps the existing one and adds the clicked bar.
                        if (!soustractive)
                        {
                            m_selectedBands.ForEach(b => b.Selected = false);
                            m_selectedBands.Clear();
                        }
                        if (!band.Selected)
                        {
                            band.Selected = true;
                            m_selectedBands.Add(band);
                        }
                    }
                }
                else
                {
                    if (!band.Selected)
                    {
                        band.Selected = true;
                        m_selectedBands.Add(band);
                    }
                }
            }

            // The first Shift click sets the anchor. A Shift click on another bar completes a
            // range and clears it, and a repeated Shift click on the anchor keeps it.
            if (additive)
            {
                if (m_addToSelectionFirstBand == null)
                {
                    m_addToSelectionFirstBand = band;
                }
                else if (m_addToSelectionFirstBand != band)
                {
                    m_addToSelectionFirstBand = null;
                }
            }

            fireSelectionChanged();
        }

        /// <summary>
        /// Reports the selected indices in ascending order, with summary bars rebased to 0 to 3,
        /// e.g. selected bars 202 and 200 are reported as 0 and 2 with overview set. An empty
        /// selection reports no indices and the current view mode.
        /// </summary>
        private void fireSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                if (m_selectedBands.Any())
                {
                    bool overview = isOverviewBand(m_selectedBands.First().Index);
                    SelectionChanged(this, m_selectedBands.OrderBy(b => b.Index).Select(b => overview ? b.Index - OVERALLBANDOFFSET : b.Index), overview);
                }
                else
                {
                    SelectionChanged(this, new int[] { }, !IsDetailed);
                }
            }
        }

        private bool isOverviewBand(int index)
        {
            return index >= OVERALLBANDOFFSET;
        }
    }
}
