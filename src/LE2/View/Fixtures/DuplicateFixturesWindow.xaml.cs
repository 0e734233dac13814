/*
 * Modal dialog, centred on the main window, that asks the user for a universe offset and an
 * address offset. The caller first seeds the value ranges with setUniverseAndAddressOffsets, then
 * shows the dialog, and after OK reads UniverseOffset and AddressOffset.
 */
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Fixtures
{
  /// <summary>
  /// Interaction logic for DuplicateFixturesWindow.xaml
  /// </summary>
  public partial class DuplicateFixturesWindow : Window
  {
    public DuplicateFixturesWindow()
    {
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Owner = Application.Current.MainWindow;
      okBtn.Click += okBtn_Click;
      cancelBtn.Click += cancelBtn_Click;
    }

    public int UniverseOffset
    {
      get { return (int)universeBox.Value; }
    }

    public int AddressOffset
    {
      get { return (int)addressBox.Value; }
    }

    /// <summary>
    /// Sets the bounds before the values, so each value is checked against its final range. For the
    /// address box only the maximum is set.
    /// </summary>
    public void setUniverseAndAddressOffsets(int universeOffset, int minUniverseOffset, int maxUniverseOffset, int addressOffset, int maxAddressOffset)
    {
      universeBox.MinValue = minUniverseOffset;
      universeBox.MaxValue = maxUniverseOffset;
      universeBox.Value = universeOffset;
      // With min == max there is only one possible universe offset, so the universe row is
      // collapsed. The box still holds that value for UniverseOffset.
      if (minUniverseOffset == maxUniverseOffset)
      {
        universeContainer.Visibility = Visibility.Collapsed;
      }
      addressBox.MaxValue = maxAddressOffset;
      addressBox.Value = addressOffset;
    }

    private void cancelBtn_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
      Close();
    }

    private void okBtn_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
      Close();
    }
  }
}
