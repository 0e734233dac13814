/*
 * Exposes one model fixture as WPF dependency properties for a fixture list, and writes the user's
 * edits back to the model. The constructor copies the model values while m_isUpdateSuspended is
 * set, then subscribes to the fixture's and universe's change events. Model-to-view handlers also
 * set properties under that flag, so the property-changed callbacks do not send the value back.
 * User edits to id, position, group and DMX address run undoable commands through CommandKeeper on
 * every selected fixture. Pan/tilt settings are written straight into each selected fixture's
 * mode. DMX addresses are shown 1-based relative to the fixture's logical part of the universe,
 * and delete() must be called to drop the event subscriptions.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LE.Model;
using LE2.Controller.Command;

namespace LE2.View.Fixtures
{
  /// <summary>
  /// Validation through IDataErrorInfo reports an error only when the shown Id or DMXAddress
  /// differs from the model. That happens after an edit was rejected or coerced and the model kept
  /// its old value.
  /// </summary>
  public class FixtureViewModel : DependencyObject, IDataErrorInfo
  {
    /// <summary>
    /// Id defaults to "A" and passes through onCoerceId before onIdChanged sees it.
    /// </summary>
    public static readonly DependencyProperty IdProperty = DependencyProperty.Register("Id", typeof(string), typeof(FixtureViewModel), new PropertyMetadata("A", onIdChanged, onCoerceId));
    public static readonly DependencyProperty IdOrderProperty = DependencyProperty.Register("IdOrder", typeof(ulong), typeof(FixtureViewModel), new PropertyMetadata(onIdOrderChanged));
    public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(FixtureViewModel));
    public static readonly DependencyProperty ManufacturerProperty = DependencyProperty.Register("Manufacturer", typeof(string), typeof(FixtureViewModel));
    /// <summary>
    /// DMXAddress defaults to -1 and is clamped above by MaxAddressValue in onCoerceDMXAddress.
    /// </summary>
    public static readonly DependencyProperty DMXAddressProperty = DependencyProperty.Register("DMXAddress", typeof(int), typeof(FixtureViewModel), new PropertyMetadata(-1, onDMXAddressChanged, onCoerceDMXAddress));
    public static readonly DependencyProperty DMXUniverseTextProperty = DependencyProperty.Register("DMXUniverseText", typeof(string), typeof(FixtureViewModel));
    public static readonly DependencyProperty DMXUniverseIdProperty = DependencyProperty.Register("DMXUniverseId", typeof(int), typeof(FixtureViewModel));
    public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(int), typeof(FixtureViewModel), new PropertyMetadata(0, onPositionChanged));
    public static readonly DependencyProperty GroupProperty = DependencyProperty.Register("Group", typeof(string), typeof(FixtureViewModel), new PropertyMetadata("", onGroupChanged));
    public static readonly DependencyProperty ModeTextProperty = DependencyProperty.Register("ModeText", typeof(string), typeof(FixtureViewModel));
    public static readonly DependencyProperty MaxAddressValueProperty = DependencyProperty.Register("MaxAddressValue", typeof(int), typeof(FixtureViewModel));
    public static readonly DependencyProperty IsPanInvertedProperty = DependencyProperty.Register("IsPanInverted", typeof(bool), typeof(FixtureViewModel),
                                                                                                  new PropertyMetadata(false, onIsPanInvertedChanged));
    public static readonly DependencyProperty IsTiltInvertedProperty = DependencyProperty.Register("IsTiltInverted", typeof(bool), typeof(FixtureViewModel),
                                                                                                   new PropertyMetadata(false, onIsTiltInvertedChanged));
    public static readonly DependencyProperty PanOffsetProperty = DependencyProperty.Register("PanOffset", typeof(double), typeof(FixtureViewModel),
                                                                                              new PropertyMetadata(0.0, onPanOffsetChanged));
    public static readonly DependencyProperty MonitorPanOffsetProperty = DependencyProperty.Register("MonitorPanOffset", typeof(double), typeof(FixtureViewModel),
                                                                                                     new PropertyMetadata(0.0, onMonitorPanOffsetChanged));
    public static readonly DependencyProperty TiltOffsetProperty = DependencyProperty.Register("TiltOffset", typeof(double), typeof(FixtureViewModel),
                                                                                               new PropertyMetadata(0.0, onTiltOffsetChanged));

    /// <summary>
    /// Offset and address count of the fixture's part of its universe, used to convert between
    /// absolute and displayed addresses. It is refreshed by updateUniverseLogicalPart.
    /// </summary>
    private DMXUniverse.LogicalPart m_universeLogicalPart;
    /// <summary>
    /// Universe whose NameChange is currently subscribed, kept so it can be unsubscribed when the
    /// fixture moves to another universe.
    /// </summary>
    private DMXUniverse m_dmxUniverse;
    /// <summary>
    /// While true, property-changed callbacks return early instead of pushing values into the model
    /// or running commands.
    /// </summary>
    private bool m_isUpdateSuspended;
    private FixtureRegistrarViewModel m_viewModel;
    private LE.Model.Fixtures.Fixture m_fixture;

    public FixtureViewModel(LE.Model.Fixtures.Fixture fixture, FixtureRegistrarViewModel viewModel)
    {
      m_fixture = fixture;
      m_viewModel = viewModel;
      // Suspended so the SetValue calls below only fill the view and trigger no commands.
      m_isUpdateSuspended = true;
      // Must run before MaxAddressValue and DMXAddress are set, because both read
      // m_universeLogicalPart.
      updateUniverseLogicalPart();
      SetValue(NameProperty, Fixture.Name);
      SetValue(ManufacturerProperty, Fixture.Manufacturer);
      SetValue(ModeTextProperty, string.Format("{0} ({1}ch.)", Fixture.Mode.Name, Fixture.Mode.NbChannels));
      SetValue(IdProperty, Fixture.Id);
      SetValue(IdOrderProperty, Fixture.IdOrder);
      // Set before DMXAddress so coercion clamps against the real maximum. With the default 0, a
      // displayed address of 1 would be coerced to 0.
      SetValue(MaxAddressValueProperty, m_universeLogicalPart.nbAddresses);
      SetValue(DMXAddressProperty, displayedDMXAddressFromFixtureAddress(Fixture.DMXAddress));
      SetValue(DMXUniverseTextProperty, m_universeLogicalPart.ToString());
      SetValue(DMXUniverseIdProperty, Fixture.DMXUniverse.Id);
      SetValue(PositionProperty, Fixture.Position);
      SetValue(GroupProperty, Fixture.Group);
      // Pan/tilt values are copied only for modes that have them; otherwise the properties keep
      // their defaults of false and 0.0.
      if (Fixture.Mode.HasPanOrTilt)
      {
        SetValue(IsPanInvertedProperty, Fixture.Mode.IsPanInverted);
        SetValue(IsTiltInvertedProperty, Fixture.Mode.IsTiltInverted);
        SetValue(PanOffsetProperty, Fixture.Mode.PanOffsetDegrees);
        SetValue(MonitorPanOffsetProperty, Fixture.Mode.MonitorPanOffsetDegrees);
        SetValue(TiltOffsetProperty, Fixture.Mode.TiltOffsetDegrees);
      }
      m_dmxUniverse = fixture.DMXUniverse;
      fixture.IdChange += fixture_IdChange;
      fixture.PositionChange += fixture_PositionChange;
      fixture.GroupChange += fixture_GroupChange;
      fixture.DMXAddressChange += fixture_DMXAddressChange;
      fixture.DMXUniverseChange += fixture_DMXUniverseChange;
      m_dmxUniverse.NameChange += DMXUniverse_NameChange;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Detaches every handler attached in the constructor or in fixture_DMXUniverseChange, so the
    /// model no longer holds this view model.
    /// </summary>
    public void delete()
    {
      m_fixture.IdChange -= fixture_IdChange;
      m_fixture.PositionChange -= fixture_PositionChange;
      m_fixture.GroupChange -= fixture_GroupChange;
      m_fixture.DMXAddressChange -= fixture_DMXAddressChange;
      m_fixture.DMXUniverseChange -= fixture_DMXUniverseChange;
      m_fixture.DMXUniverse.NameChange -= DMXUniverse_NameChange;
    }

    public string Error
    {
      get { return null; }
    }

    /// <summary>
    /// Example: the user types "ABC", the command is rejected and the model keeps "AB", so this
    /// returns "Invalid id" for "Id".
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        string result = null;
        if (columnName == "DMXAddress")
        {
          if (DMXAddress != displayedDMXAddressFromFixtureAddress(Fixture.DMXAddress))
          {
            result = "Invalid address";
          }
        }
        else if (columnName == "Id")
        {
          if (Id != Fixture.Id)
          {
            result = "Invalid id";
          }
        }
        return result;
      }
    }

    /// <summary>
    /// Puts the model's values back into the two validated properties. The change callbacks still
    /// run with updates enabled; for DMXAddress the shift comes out zero and it returns without a
    /// command.
    /// </summary>
    public void revertErrors()
    {
      if (DMXAddress != displayedDMXAddressFromFixtureAddress(Fixture.DMXAddress))
      {
        DMXAddress = displayedDMXAddressFromFixtureAddress(Fixture.DMXAddress);
      }
      if (Id != Fixture.Id)
      {
        Id = Fixture.Id;
      }
    }

    public LE.Model.Fixtures.Fixture Fixture
    {
      get { return m_fixture; }
    }

    public string Id
    {
      get { return GetValue(IdProperty) as string; }
      set { SetValue(IdProperty, value); }
    }

    public int MaxAddressValue
    {
      get { return (int)GetValue(MaxAddressValueProperty); }
      set { SetValue(MaxAddressValueProperty, value); }
    }

    public bool ShowPan
    {
      get { return m_fixture.Mode.HasPan; }
    }

    public bool ShowTilt
    {
      get { return m_fixture.Mode.HasTilt; }
    }

    public bool IsPanInverted
    {
      get { return (bool) GetValue(IsPanInvertedProperty); }
      set { SetValue(IsPanInvertedProperty, value); }
    }

    /// <summary>
    /// Static callbacks like this one forward to the instance method of the same name with the
    /// typed new value.
    /// </summary>
    private static void onIsPanInvertedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onIsPanInvertedChanged((bool) e.NewValue);
    }

    /// <summary>
    /// Writes the property and the mode together under suspension, so this view model's own
    /// callback does not broadcast the value again.
    /// </summary>
    private void rawSetPanInverted(bool inverted)
    {
      m_isUpdateSuspended = true;
      IsPanInverted = inverted;
      Fixture.Mode.IsPanInverted = inverted;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Copies the new value to every selected view model and its fixture mode directly, not through
    /// a command, and then only flags the document as modified. Errors are reported to the
    /// console's event handler.
    /// </summary>
    private void onIsPanInvertedChanged(bool value)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        this.m_viewModel.SelectedItems.ForEach(f => f.rawSetPanInverted(value));
        CommandKeeper.IsModified = true;
      }
      catch (System.Exception ex)
      {
        this.Fixture.Console.EventHandler.onError("Error changing pan inverted", ex);
      }
    }

    public bool IsTiltInverted
    {
      get { return (bool) GetValue(IsTiltInvertedProperty); }
      set { SetValue(IsTiltInvertedProperty, value); }
    }

    private static void onIsTiltInvertedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onIsTiltInvertedChanged((bool) e.NewValue);
    }

    /// <summary>
    /// Same pattern as rawSetPanInverted, for tilt.
    /// </summary>
    private void rawSetTiltInverted(bool inverted)
    {
      m_isUpdateSuspended = true;
      IsTiltInverted = inverted;
      Fixture.Mode.IsTiltInverted = inverted;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Same broadcast to the selection as onIsPanInvertedChanged, for tilt.
    /// </summary>
    private void onIsTiltInvertedChanged(bool value)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        this.m_viewModel.SelectedItems.ForEach(f => f.rawSetTiltInverted(value));
        CommandKeeper.IsModified = true;
      }
      catch (System.Exception ex)
      {
        this.Fixture.Console.EventHandler.onError("Error changing tilt inverted", ex);
      }
    }

    public double PanOffset
    {
      get { return (double) GetValue(PanOffsetProperty); }
      set { SetValue(PanOffsetProperty, value); }
    }

    private static void onPanOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onPanOffsetChanged((double) e.NewValue);
    }

    /// <summary>
    /// Same pattern as rawSetPanInverted, for the pan offset in degrees.
    /// </summary>
    private void rawSetPanOffset(double value)
    {
      m_isUpdateSuspended = true;
      PanOffset = value;
      Fixture.Mode.PanOffsetDegrees = value;
      m_isUpdateSuspended = false;
    }

    private void onPanOffsetChanged(double value)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        this.m_viewModel.SelectedItems.ForEach(f => f.rawSetPanOffset(value));
        CommandKeeper.IsModified = true;
      }
      catch (System.Exception ex)
      {
        this.Fixture.Console.EventHandler.onError("Error changing pan offset", ex);
      }
    }

    public double MonitorPanOffset
    {
      get { return (double) GetValue(MonitorPanOffsetProperty); }
      set { SetValue(MonitorPanOffsetProperty, value); }
    }

    private static void onMonitorPanOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onMonitorPanOffsetChanged((double) e.NewValue);
    }

    /// <summary>
    /// Same pattern, for the monitor pan offset in degrees.
    /// </summary>
    private void rawSetMonitorPanOffset(double value)
    {
      m_isUpdateSuspended = true;
      MonitorPanOffset = value;
      Fixture.Mode.MonitorPanOffsetDegrees = value;
      m_isUpdateSuspended = false;
    }

    private void onMonitorPanOffsetChanged(double value)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        this.m_viewModel.SelectedItems.ForEach(f => f.rawSetMonitorPanOffset(value));
        CommandKeeper.IsModified = true;
      }
      catch (System.Exception ex)
      {
        this.Fixture.Console.EventHandler.onError("Error changing monitor pan offset", ex);
      }
    }

    public double TiltOffset
    {
      get { return (double) GetValue(TiltOffsetProperty); }
      set { SetValue(TiltOffsetProperty, value); }
    }

    private static void onTiltOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onTiltOffsetChanged((double) e.NewValue);
    }

    /// <summary>
    /// Same pattern, for the tilt offset in degrees.
    /// </summary>
    private void rawSetTiltOffset(double value)
    {
      m_isUpdateSuspended = true;
      TiltOffset = value;
      Fixture.Mode.TiltOffsetDegrees = value;
      m_isUpdateSuspended = false;
    }

    private void onTiltOffsetChanged(double value)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        this.m_viewModel.SelectedItems.ForEach(f => f.rawSetTiltOffset(value));
        CommandKeeper.IsModified = true;
      }
      catch (System.Exception ex)
      {
        this.Fixture.Console.EventHandler.onError("Error changing Tilt offset", ex);
      }
    }

    /// <summary>
    /// Keeps only letters, truncates to 4 and upper-cases. Example: "a1b-cde" gives "abcde", then
    /// "abcd", then "ABCD".
    /// </summary>
    private static object onCoerceId(DependencyObject d, object value)
    {
      var id = value as string;
      var newId = "";
      foreach (var c in id)
      {
        if (char.IsLetter(c))
        {
          newId += c.ToString();
        }
      }
      if (newId.Length > 4)
      {
        newId = newId.Substring(0, 4);
      }
      newId = newId.ToUpper();
      return newId;
    }

    /// <summary>
    /// Runs the id command for this fixture only, then copies the fixture's resulting IdOrder. A
    /// ValidationException is shown as info, and the view keeps the typed id, which the indexer
    /// then flags.
    /// </summary>
    private static void onIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      if (viewModel.m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        CommandKeeper.execute(new SetFixtureIdCommand(viewModel.Fixture, e.NewValue as string));
        viewModel.IdOrder = viewModel.Fixture.IdOrder;
      }
      catch (LE.Model.ValidationException ex)
      {
        viewModel.Fixture.Console.EventHandler.onInfo(ex.Title, ex.Message);
      }
      catch (System.Exception ex)
      {
        viewModel.Fixture.Console.EventHandler.onError("Fixture id cannot be changed", ex);
      }
    }

    public ulong IdOrder
    {
      get { return (ulong)GetValue(IdOrderProperty); }
      set { SetValue(IdOrderProperty, value); }
    }

    private static void onIdOrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    public int Position
    {
      get { return (int) GetValue(PositionProperty); }
      set { SetValue(PositionProperty, value); }
    }

    private static void onPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onPositionChanged((int) e.NewValue);
    }

    /// <summary>
    /// The new position is turned into a shift that is applied to every selected fixture. Example:
    /// this fixture at 3, user enters 5, shift 2, so each selected fixture moves by 2.
    /// </summary>
    private void onPositionChanged(int position)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      var shiftValue = position - Fixture.Position;
      if (shiftValue == 0)
      {
        return;
      }
      try
      {
        // The selection is copied into a new list of model fixtures for the command.
        CommandKeeper.execute(new SetFixturePositionCommand(new System.Collections.Generic.List<LE.Model.Fixtures.Fixture>(this.m_viewModel.SelectedItems.Select(
                                                                                                                             fixtureViewModel => fixtureViewModel.Fixture)),
                                                            shiftValue));
          }
      catch (System.Exception ex)
      {
        Fixture.Console.EventHandler.onError("Error changing position", ex);
      }
    }

    public string Group
    {
      get { return GetValue(GroupProperty) as string; }
      set { SetValue(GroupProperty, value); }
    }

    private static void onGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onGroupChanged(e.NewValue as string);
    }

    /// <summary>
    /// Sets the same group string on all selected fixtures through one command.
    /// </summary>
    private void onGroupChanged(string group)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        CommandKeeper.execute(new SetFixtureGroupCommand(new System.Collections.Generic.List<LE.Model.Fixtures.Fixture>(this.m_viewModel.SelectedItems.Select(
                                                                                                                            fixtureViewModel => fixtureViewModel.Fixture)),
                                                          group));
          }
      catch (System.Exception ex)
      {
        Fixture.Console.EventHandler.onError("Error changing group", ex);
      }
    }

    public string Manufacturer
    {
      get { return GetValue(ManufacturerProperty) as string; }
    }

    public string Name
    {
      get { return GetValue(NameProperty) as string; }
    }

    public string ModeText
    {
      get { return GetValue(ModeTextProperty) as string; }
    }

    public int DMXAddress
    {
      get { return (int) GetValue(DMXAddressProperty); }
      set { SetValue(DMXAddressProperty, value); }
    }

    /// <summary>
    /// Clamps only from above. Example: MaxAddressValue 512 and input 600 give 512. Lower values
    /// pass through unchanged.
    /// </summary>
    private static object onCoerceDMXAddress(DependencyObject d, object value)
    {
      var address = (int) value;
      var viewModel = d as FixtureViewModel;
      if (address > viewModel.MaxAddressValue)
      {
        address = viewModel.MaxAddressValue;
      }
      return address;
    }

    private static void onDMXAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var viewModel = d as FixtureViewModel;
      if (viewModel == null)
      {
        return;
      }
      viewModel.onDMXAddressChanged((int) e.NewValue);
    }

    private void onDMXAddressChanged(int address)
    {
      if (m_isUpdateSuspended)
      {
        return;
      }
      try
      {
        // Converts the 1-based displayed address to an absolute one. Example: offset 512,
        // displayed 1 gives 1 - 1 + 512 = 512. The shift from the fixture's current address is
        // then applied to every selected fixture.
        address = address - 1 + m_universeLogicalPart.addressOffset;
        var shiftValue = address - Fixture.DMXAddress;
        if (shiftValue == 0)
        {
          return;
        }
        CommandKeeper.execute(new SetFixtureDMXAddressCommand(new System.Collections.Generic.List<LE.Model.Fixtures.Fixture>(this.m_viewModel.SelectedItems.Select(
                                                                                                                              fixtureViewModel => fixtureViewModel.Fixture)),
                                                              shiftValue));
          }
      catch (System.Exception ex)
      {
        Fixture.Console.EventHandler.onError("Error changing DMX address", ex);
      }
    }

    public int DMXUniverseId
    {
      get { return (int) GetValue(DMXUniverseIdProperty); }
      set { SetValue(DMXUniverseIdProperty, value); }
    }

    /// <summary>
    /// The setter re-posts itself to the dispatcher when called off the UI thread, since it can be
    /// reached from model events through updateUniverseLogicalPart.
    /// </summary>
    public string DMXUniverseText
    {
      get { return GetValue(DMXUniverseTextProperty) as string; }
      set
      {
        if (!Dispatcher.CheckAccess())
        {
          Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => DMXUniverseText = value));
          return;
        }
        SetValue(DMXUniverseTextProperty, value);
      }
    }

    /// <summary>
    /// Inverse of the conversion in onDMXAddressChanged. Example: absolute 514 with offset 512
    /// shows as 3.
    /// </summary>
    private int displayedDMXAddressFromFixtureAddress(int address)
    {
      return address + 1 - m_universeLogicalPart.addressOffset;
    }

    /// <summary>
    /// Marshals to the UI thread before touching the dependency property.
    /// </summary>
    private void fixture_PositionChange(LE.Model.Fixtures.Fixture fixture)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => fixture_PositionChange(fixture)));
        return;
      }
      // Suspended so setting Position does not start a new position command for the selection.
      m_isUpdateSuspended = true;
      Position = fixture.Position;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Mirrors the model's group without running SetFixtureGroupCommand again.
    /// </summary>
    private void fixture_GroupChange(LE.Model.Fixtures.Fixture fixture)
    {
      m_isUpdateSuspended = true;
      Group = fixture.Group;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Copies both id and order. The suspension stops onIdChanged from issuing a new id command.
    /// </summary>
    private void fixture_IdChange(LE.Model.Fixtures.Fixture fixture)
    {
      m_isUpdateSuspended = true;
      Id = fixture.Id;
      IdOrder = fixture.IdOrder;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// The logical part is recomputed first because the displayed address is relative to its
    /// offset.
    /// </summary>
    private void fixture_DMXAddressChange(LE.Model.Fixtures.Fixture fixture)
    {
      m_isUpdateSuspended = true;
      updateUniverseLogicalPart();
      DMXAddress = displayedDMXAddressFromFixtureAddress(fixture.DMXAddress);
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Moves the NameChange subscription from the old universe to the new one and refreshes the
    /// universe id, the text and the address maximum.
    /// </summary>
    private void fixture_DMXUniverseChange(LE.Model.Fixtures.Fixture fixture)
    {
      if (m_dmxUniverse != null)
      {
        m_dmxUniverse.NameChange -= DMXUniverse_NameChange;
      }
      m_isUpdateSuspended = true;
      updateUniverseLogicalPart();
      m_dmxUniverse = fixture.DMXUniverse;
      DMXUniverseId = m_dmxUniverse.Id;
      MaxAddressValue = m_universeLogicalPart.nbAddresses;
      m_dmxUniverse.NameChange += DMXUniverse_NameChange;
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// A universe the fixture no longer belongs to unsubscribes itself here. Otherwise the logical
    /// part and its text are rebuilt.
    /// </summary>
    private void DMXUniverse_NameChange(DMXUniverse universe, string name)
    {
      if (universe != m_fixture.DMXUniverse)
      {
        universe.NameChange -= DMXUniverse_NameChange;
        return;
      }
      m_isUpdateSuspended = true;
      updateUniverseLogicalPart();
      m_isUpdateSuspended = false;
    }

    /// <summary>
    /// Recomputes the logical part from the fixture and updates the shown universe text; the text
    /// setter handles thread marshalling.
    /// </summary>
    private void updateUniverseLogicalPart()
    {
      m_universeLogicalPart = Fixture.computeDMXUniverseLogicialPart();
      DMXUniverseText = m_universeLogicalPart.ToString();
    }
  }
}
