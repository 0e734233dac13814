/*
 * Runs the fixture patch screen. The user first picks a fixture template from a library, and the
 * control then loads that template and switches to a panel that adds fixtures either as a count of
 * fixtures or as a matrix. The Console setter must run before anything else, because it wires the
 * main view, the registrar view model and the library, and it subscribes to fixture and DMX
 * universe changes; the handlers use m_mainView and m_console without null checks. Each add builds
 * a configuration from its input control and runs a command through CommandKeeper. Validation
 * failures are shown as info and other failures as errors.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LE.Model;
using LE.Model.Fixtures;
using LE.View;

namespace LE2.View.Fixtures;

public partial class FixturePatchOverallControl : UserControl
{
    /// <summary>
    /// Null until the Console property is assigned.
    /// </summary>
    private Console.ConsoleViewModel m_console;
    private IMainView m_mainView;
    /// <summary>
    /// The template picked in the library; both add paths hand it to their command, so addFixture
    /// must have run before either add path is used.
    /// </summary>
    private FixtureTemplateDescriptor m_fixtureTemplateDesc;

    public FixturePatchOverallControl()
    {
      this.InitializeComponent();
      this.fixtureLibraryControl.AfterSelect += new FixtureLibraryControl2.AfterSelectDelegate(this.fixtureLibraryControl_AfterSelect);
      this.closeBtn.Click += new RoutedEventHandler(this.closeBtn_Click);
      this.addFixturesBtn.Click += new RoutedEventHandler(this.addFixturesBtn_Click);
      this.cancelAddFixturesBtn.Click += new RoutedEventHandler(this.cancelAddFixturesBtn_Click);
      // The control starts with the library shown and the add panel hidden; addFixture and the
      // cancel button switch these two together.
      this.addFixturesPanel.Visibility = Visibility.Collapsed;
      this.fixtureLibraryControl.Visibility = Visibility.Visible;
      this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.FixturePatchOverallControl_IsVisibleChanged);
    }

    private void fixtureLibraryControl_AfterSelect()
    {
      // A selection event with nothing selected is ignored.
      if (this.fixtureLibraryControl.SelectedFixture == null)
        return;
      this.addFixture(this.fixtureLibraryControl.SelectedFixture);
    }

    private void cancelAddFixturesBtn_Click(object sender, RoutedEventArgs e)
    {
      this.addFixturesPanel.Visibility = Visibility.Collapsed;
      this.fixtureLibraryControl.Visibility = Visibility.Visible;
    }

    private void addFixturesBtn_Click(object sender, RoutedEventArgs e)
    {
      // The visible input control decides the path: the manual add control when it is visible,
      // otherwise the matrix control's settings.
      if (this.addFixturesControl.IsVisible)
      {
        this.addFixturesManually();
      }
      else
      {
        this.addFixturesMatrix();
      }
    }

    private void addFixturesManually()
    {
      // Every field is copied from the manual add control, while the number of fixtures to create
      // is passed to the command separately.
      NewFixtureConfiguration newFixtureConfig = new NewFixtureConfiguration
      {
        id = this.addFixturesControl.Id,
        group = this.addFixturesControl.Group,
        modeId = this.addFixturesControl.Mode.Id,
        useNextAvailableAddress = this.addFixturesControl.AutoDmxAddress,
        dmxUniverseId = this.addFixturesControl.Universe,
        dmxAddress = this.addFixturesControl.UserDmxAddress,
        alignment = this.addFixturesControl.Alignment,
        position = this.addFixturesControl.Position
      };
      try
      {
        this.fixturePatchControl.deselectAll();
        Controller.Command.NewFixtureCommand command = new Controller.Command.NewFixtureCommand(this.Console.Registrar.Model, this.m_fixtureTemplateDesc, newFixtureConfig, this.addFixturesControl.NbFixtures);
        Controller.Command.CommandKeeper.execute(command);
        // On failure the position stays unchanged, so the same values can be submitted again.
        if (!command.Succeeded)
          return;
        // Moves the position past the fixtures just created, e.g. position 10 with 4 fixtures
        // becomes 14, so the next add continues after them.
        this.addFixturesControl.Position += this.addFixturesControl.NbFixtures;
      }
      catch (ValidationException ex)
      {
        // Validation errors are reported as information carrying only the exception message.
        this.m_mainView.EventHandler.onInfo(ex.Message, "");
      }
      catch (Exception ex)
      {
        this.m_mainView.EventHandler.onError("Error creating fixtures", ex);
      }
    }

    private void addFixturesMatrix()
    {
      NewFixturesMatrixConfiguration cfg = new NewFixturesMatrixConfiguration
      {
        name = this.createMatrixControl.MatrixName,
        modeId = this.createMatrixControl.Mode.Id,
        dmxUniverseId = this.createMatrixControl.Universe,
        dmxAddress = this.createMatrixControl.UserDmxAddress
      };
      // The gap fields are set only for a positive break count; zero or less leaves them at their
      // defaults.
      if (this.createMatrixControl.UniverseBreakNbFixtures > 0)
      {
        cfg.gapNbFixtures = this.createMatrixControl.UniverseBreakNbFixtures;
        cfg.gapToInsertAfterNbFixtures = 512;
      }
      // The int casts truncate, e.g. a width of 4.9 becomes 4.
      cfg.width = (int) this.createMatrixControl.Dimensions.Width;
      cfg.height = (int) this.createMatrixControl.Dimensions.Height;
      cfg.orientation = this.createMatrixControl.IsHorizontal ? NewFixturesMatrixConfiguration.Orientation.horizontal : NewFixturesMatrixConfiguration.Orientation.vertical;
      // This cast maps by underlying value, so the two StartCorner enumerations must keep matching
      // values.
      cfg.startCorner = (NewFixturesMatrixConfiguration.StartCorner) this.createMatrixControl.StartCorner;
      cfg.snake = this.createMatrixControl.Snake;
      try
      {
        this.fixturePatchControl.deselectAll();
        // Unlike the manual path, this command also receives the main view, and no success check
        // or position update follows it.
        Controller.Command.NewFixturesMatrixCommand command = new Controller.Command.NewFixturesMatrixCommand(this.m_mainView, this.Console.Registrar.Model, this.m_fixtureTemplateDesc, cfg);
        Controller.Command.CommandKeeper.execute(command);
      }
      catch (ValidationException ex)
      {
        this.m_mainView.EventHandler.onInfo(ex.Message, "");
      }
      catch (Exception ex)
      {
        this.m_mainView.EventHandler.onError("Error creating fixtures", ex);
      }
    }

    private void addFixture(FixtureTemplateDescriptor fixtureTemplateDesc)
    {
      // The descriptor is stored before loading, so it is kept even when the template then fails
      // to load.
      this.m_fixtureTemplateDesc = fixtureTemplateDesc;
      try
      {
        FixtureTemplate fixtureTemplate = new FixtureTemplate();
        // If loading or any later step throws, the remaining steps are skipped and the error is
        // reported, so the add panel is not shown.
        fixtureTemplate.load(fixtureTemplateDesc.FilePath, false);
        this.fixtureName.Text = fixtureTemplate.Manufacturer + " - " + fixtureTemplate.Name;
        // The position defaults to the current fixture count, e.g. with 12 fixtures the first new
        // one gets position 12.
        this.addFixturesControl.Position = this.Console.Registrar.NbFixtures;
        // Each add control gets its own copy of the mode list and starts on the template's default
        // mode.
        this.addFixturesControl.Modes = new List<Mode>((IEnumerable<Mode>) fixtureTemplate.Modes);
        this.addFixturesControl.Mode = fixtureTemplate.DefaultMode;
        this.createMatrixControl.Modes = new List<Mode>((IEnumerable<Mode>) fixtureTemplate.Modes);
        this.createMatrixControl.Mode = fixtureTemplate.DefaultMode;
        this.addFixturesPanel.Visibility = Visibility.Visible;
        this.fixtureLibraryControl.Visibility = Visibility.Collapsed;
        this.addFixturesControl.setFocus();
      }
      catch (Exception ex)
      {
        this.m_mainView.EventHandler.onError("Error loading fixture template", ex);
      }
    }

    public void selectFixtures(IEnumerable<Fixture> fixtures)
    {
      this.fixturePatchControl.selectFixtures(fixtures);
    }

    public void onCreateFixturePersonality()
    {
      this.m_mainView.createNewFixtureTemplate();
    }

    public void onEditFixturePersonality(FixtureTemplateDescriptor desc)
    {
      this.m_mainView.editFixtureTemplate(desc);
    }

    public Console.ConsoleViewModel Console
    {
      get => this.m_console;
      set
      {
        this.m_console = value;
        // The main view is reached through the console's overall control, and every later info or
        // error report goes through its EventHandler.
        this.m_mainView = this.m_console.OverallControl.MainView;
        this.fixturePatchControl.Registrar = this.m_console.Registrar;
        this.fixtureLibraryControl.setFixturePatchOverallControl(this);
        this.fixtureLibraryControl.Library = this.m_console.Model.Registrar.FixtureLibrary;
        this.addFixturesControl.EventHandler = this.m_mainView.EventHandler;
        this.addFixturesControl.Registrar = this.m_console.Registrar;
        // Added and deleted fixtures both refresh the empty-state panels, and universe changes
        // rebuild the universe menus.
        this.m_console.Registrar.OnFixturesAdded += new FixtureRegistrarViewModel.OnFixturesAddedHandler(this.Registrar_OnFixturesAdded);
        this.m_console.Registrar.OnFixturesDeleted += new FixtureRegistrarViewModel.OnFixturesDeletedHandler(this.Registrar_OnFixturesDeleted);
        this.m_console.Model.OnDMXUniversesChanged += new Constants.OnDMXUniversesChangedHandler(this.Model_OnDMXUniversesChanged);
        this.updateNoFixtureVisibility();
      }
    }

    private void Model_OnDMXUniversesChanged(List<DMXUniverse> universes)
    {
      // The rebuild is queued on this control's dispatcher instead of running directly on the
      // calling thread.
      this.Dispatcher.BeginInvoke((Delegate) new System.Windows.Forms.MethodInvoker((() =>
      {
        List<MenuItem> universeMenuItems;
        // The add and matrix controls share one menu and item list; the patch control gets a
        // second, separately built menu so its items are separate objects.
        ContextMenu menu = FixturePatchOverallControl.createMenuForDMXUniverses(out universeMenuItems, universes);
        this.addFixturesControl.setUniverseMenu(menu, universeMenuItems);
        this.createMatrixControl.setUniverseMenu(menu, universeMenuItems);
        menu = FixturePatchOverallControl.createMenuForDMXUniverses(out universeMenuItems, universes);
        this.fixturePatchControl.setUniverseMenu(menu, universeMenuItems);
      })));
    }

    /// <summary>
    /// Groups universes by their Group text and adds one item per logical part, with a
    /// DMXUniversePatchInfo in its Tag. A group with a non-empty name becomes a submenu, while
    /// parts of universes with an empty group go at the top level. For example, universe A (group
    /// "") with parts p1 and p2 and universe B (group "Stage") with one part give p1, p2 and a
    /// "Stage" submenu holding B's part.
    /// </summary>
    public static ContextMenu createMenuForDMXUniverses(
      out List<MenuItem> universeMenuItems,
      List<DMXUniverse> universes)
    {
      // Receives every part item in the order it was created, whatever its nesting, and holds no
      // group headers.
      universeMenuItems = new List<MenuItem>();
      ContextMenu contextMenu = new ContextMenu();
      Dictionary<string, List<FixturePatchOverallControl.DMXUniversePatchInfo>> dictionary = new Dictionary<string, List<FixturePatchOverallControl.DMXUniversePatchInfo>>();
      foreach (DMXUniverse universe in universes)
      {
        if (!dictionary.ContainsKey(universe.Group))
          dictionary[universe.Group] = new List<FixturePatchOverallControl.DMXUniversePatchInfo>();
        foreach (DMXUniverse.LogicalPart logicalPart in universe.LogicalParts)
        {
          FixturePatchOverallControl.DMXUniversePatchInfo universePatchInfo = new FixturePatchOverallControl.DMXUniversePatchInfo();
          universePatchInfo.universe = universe;
          universePatchInfo.part = logicalPart;
          dictionary[universe.Group].Add(universePatchInfo);
        }
      }
      foreach (KeyValuePair<string, List<FixturePatchOverallControl.DMXUniversePatchInfo>> keyValuePair in dictionary)
      {
        // Items go to the menu root unless the group name creates a submenu below.
        ItemCollection items = contextMenu.Items;
        if (keyValuePair.Key.Length > 0)
        {
          MenuItem menuItem = new MenuItem();
          menuItem.Header = (object) keyValuePair.Key;
          items = menuItem.Items;
          contextMenu.Items.Add((object) menuItem);
        }
        foreach (FixturePatchOverallControl.DMXUniversePatchInfo universePatchInfo in keyValuePair.Value)
        {
          MenuItem menuItem = new MenuItem();
          menuItem.Header = (object) universePatchInfo.part.name;
          menuItem.Tag = (object) universePatchInfo;
          universeMenuItems.Add(menuItem);
          items.Add((object) menuItem);
        }
      }
      return contextMenu;
    }

    private void closeBtn_Click(object sender, RoutedEventArgs e)
    {
      // Closing hides the whole patch form through the main view.
      this.m_mainView.PatchFormVisible = false;
    }

    private void Registrar_OnFixturesDeleted(List<Fixture> fixtures)
    {
      this.updateNoFixtureVisibility();
    }

    private void Registrar_OnFixturesAdded(List<Fixture> fixtures)
    {
      this.updateNoFixtureVisibility();
    }

    /// <summary>
    /// Exactly one of the empty-state panel and the patch control is visible, chosen from the
    /// registrar's current fixture count.
    /// </summary>
    private void updateNoFixtureVisibility()
    {
      if (this.Console.Registrar.NbFixtures > 0)
      {
        this.noFixturePanel.Visibility = Visibility.Collapsed;
        this.fixturePatchControl.Visibility = Visibility.Visible;
      }
      else
      {
        this.noFixturePanel.Visibility = Visibility.Visible;
        this.fixturePatchControl.Visibility = Visibility.Collapsed;
      }
    }

    private void FixturePatchOverallControl_IsVisibleChanged(
      object sender,
      DependencyPropertyChangedEventArgs e)
    {
      // Becoming hidden does nothing.
      if (!this.IsVisible)
        return;
      // The menus are rebuilt from a copy of the model's current universe list, because they may
      // be out of date while the control was hidden.
      this.Model_OnDMXUniversesChanged(new List<DMXUniverse>((IEnumerable<DMXUniverse>) this.m_console.Model.DMXUniverses));
      // Focus is set through the dispatcher, queued after the menu rebuild. It goes to the patch
      // control when fixtures exist, otherwise to the library.
      this.Dispatcher.BeginInvoke((Delegate) new System.Action((() =>
      {
        if (this.fixturePatchControl.Visibility == Visibility.Visible)
          this.fixturePatchControl.setFocus();
        else
          this.fixtureLibraryControl.setFocus();
      })));
    }

    /// <summary>
    /// Pairs a universe with one of its logical parts and is stored as the Tag of each universe
    /// menu item.
    /// </summary>
    public class DMXUniversePatchInfo
    {
      public DMXUniverse universe;
      public DMXUniverse.LogicalPart part;

      public override string ToString()
      {
        // Uses the group plus the part name when the group is non-empty, otherwise the universe's
        // own text; every "MIDI " is then removed, e.g. group "Stage" and part "MIDI 1" give
        // "Stage 1".
        return (this.universe.Group != "" ? this.universe.Group + " " + this.part.name : this.universe.ToString()).Replace("MIDI ", "");
      }
    }
  }
