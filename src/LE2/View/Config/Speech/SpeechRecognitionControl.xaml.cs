/*
 * Edits a speech recognition manager's language, enabled state, grammar prefix and keyword
 * phrases. setModel stores the manager and attaches the handlers, so it is called once, before the
 * control is shown. populate reloads every field each time the control becomes visible. Language
 * and enabled changes reach the manager at once. Phrase edits only mark apply as needed, and the
 * refresh button writes the prefix and phrases back. Recognized phrases are moved onto the UI
 * thread and flashed in the last-recognized panel, and each phrase's button simulates that phrase
 * by index.
 */
using LE.View;
using LE2.Model.Speech;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config.Speech
{
    public partial class SpeechRecognitionControl : UserControl
    {

        LE.View.IMainView m_view;
        SpeechRecognitionManager m_manager;
        List<KeywordItem> m_keywords = new List<KeywordItem>();

        public SpeechRecognitionControl(IMainView view)
        {
            InitializeComponent();
            m_view = view;
        }

        public void setModel(SpeechRecognitionManager manager)
        {
            m_manager = manager;
            refreshBtn.Click += refreshBtn_Click;
            enabledBtn.Click += enabledBtn_Click;
            clearAllPhrasesBtn.Click += clearAllPhrasesBtn_Click;

            languageBox.ItemsSource = m_manager.Languages;

            m_manager.SpeechRecognized += m_manager_SpeechRecognized;

            languageBox.SelectionChanged += languageBox_SelectionChanged;

            IsVisibleChanged += SpeechRecognitionControl_IsVisibleChanged;
        }

        private void SpeechRecognitionControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                populate();
            }
        }

        private void m_manager_SpeechRecognized(string phrase)
        {
            // The event may be raised off the UI thread. In that case the handler queues itself on
            // the dispatcher and returns, so the text box and storyboard are touched only on the
            // UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)delegate ()
                {
                    m_manager_SpeechRecognized(phrase);
                });
                return;
            }
            lastRecognizedBox.Text = phrase;
            var anim = this.Resources["RecognizedAnimation"] as System.Windows.Media.Animation.Storyboard;
            anim.Begin(lastRecognizedPanel);

        }

        private void onApplyNeeded()
        {
            refreshBtn.IsEnabled = true;
            var anim = this.Resources["ApplyNeededAnimation"] as System.Windows.Media.Animation.Storyboard;
            // Passing true makes the storyboard controllable, which the Remove call in
            // onApplyNotNeeded needs in order to stop it on the same element.
            anim.Begin(refreshBorder, true);
        }

        private void onApplyNotNeeded()
        {
            refreshBtn.IsEnabled = false;
            var anim = this.Resources["ApplyNeededAnimation"] as System.Windows.Media.Animation.Storyboard;
            anim.Remove(refreshBorder);
        }

        private void populate()
        {
            // If this changes the selection, languageBox_SelectionChanged runs and writes the same
            // language back to the manager.
            languageBox.SelectedItem = m_manager.Language;
            enabledBtn.IsChecked = m_manager.IsEnabled;
            grammarPrefixBox.Text = m_manager.GrammarPrefix;

            m_keywords.Clear();
            // Each item keeps its position in the manager's Words, which refreshBtn_Click and
            // keyword_Click use to map an edit or a test back to the right phrase.
            m_keywords = new List<KeywordItem>(m_manager.Words.Select((text, index) => new KeywordItem(text, index)));
            keywordsBox.DataContext = m_keywords;
            keywordsBox.ItemsSource = m_keywords;

            onApplyNotNeeded();
        }

        private void keyword_TextChanged(object sender, TextChangedEventArgs e)
        {
            onApplyNeeded();
        }

        private void keyword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag must hold its KeywordItem. A wrong Tag or a failure in the
                // manager is reported through the view's error handler.
                m_manager.simulateSpeechRecognized((((Button)sender).Tag as KeywordItem).index);
            }
            catch (Exception err)
            {
                m_view.EventHandler.onError("Unable simulate speech recognition", err);
            }

        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_manager.GrammarPrefix = grammarPrefixBox.Text;
                // Item i of keywordsBox is taken as phrase i, which holds because populate built
                // the items from Words in order. The array is then assigned back through the Words
                // setter. If the list has fewer items than Words, the exception is reported and
                // apply stays marked as needed.
                var words = m_manager.Words;
                for (int i = 0; i < words.Length; i++)
                {
                    words[i] = (keywordsBox.Items[i] as KeywordItem).Text;
                }
                m_manager.Words = words;
                onApplyNotNeeded();
            }
            catch (Exception err)
            {
                m_view.EventHandler.onError("Unable to simulate speech recognition", err);
            }
        }

        private void languageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                m_manager.Language = languageBox.SelectedItem as string;
            }
            catch (Exception err)
            {
                m_view.EventHandler.onError("Unable to set speech recognition language", err);
            }
        }

        private void enabledBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_manager.IsEnabled = enabledBtn.IsChecked.Value;
            }
            catch (Exception err)
            {
                m_view.EventHandler.onError("Unable to enable speech recognition", err);
            }
        }

        private void clearAllPhrasesBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in m_keywords)
            {
                // Emptying each phrase also turns off its CanTest through onTextChanged. The
                // manager is unchanged until the refresh button applies the edits.
                item.Text = "";
            }
            onApplyNeeded();
        }

        private class KeywordItem : DependencyObject
        {
            public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(KeywordItem), new PropertyMetadata("", onTextChanged));

            public static readonly DependencyProperty CanTestProperty = DependencyProperty.Register("CanTest", typeof(bool), typeof(KeywordItem));

            public int index;

            public KeywordItem(string text, int index)
            {
                this.index = index;
                Text = text;
            }

            public string Text { get { return GetValue(TextProperty) as string; } set { SetValue(TextProperty, value); } }
            public bool CanTest { get { return (bool)GetValue(CanTestProperty); } set { SetValue(CanTestProperty, value); } }
            /// <summary>
            /// The shown number is one-based with two digits: index 0 gives "01" and index 11 gives
            /// "12".
            /// </summary>
            public string IndexText { get { return string.Format("{0:00}", index + 1); } }


            private static void onTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
                var item = d as KeywordItem;
                if (item == null)
                {
                    return;
                }
                // Testing is offered only for phrases with non-blank text, so a phrase of spaces
                // counts as empty.
                item.CanTest = (e.NewValue as string).Trim() != "";
            }

        }
    }
}
