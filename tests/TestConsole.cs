/*
 * Implements IConsole for tests with a lazily made FixtureRegistrar, real DMXUniverses and an
 * event recorder, and throws NotSupportedException from members the tests don't use. Each universe
 * made by the default constructor writes through a FrameWriter that keeps a copy of its last
 * frame. frame() drives every universe through commit, evaluate and sendFrame, in list order.
 * TemporaryDataDirectory points ProgramData at a new temporary folder holding copies of the
 * default templates, and restores the variable on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LE.Model;
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using MTPARSERCOMLib;

namespace Jalromex.Tests
{
    /// <summary>
    /// The parts of the Console that the patch uses, for tests: the real Console can't be built here (its status tree
    /// needs the WPF dispatcher). Universes are real DMXUniverses whose frames are kept by a FrameWriter.
    /// </summary>
    public partial class TestConsole : IConsole
    {
        /// <summary>
        /// Universe i in this list has id i, as both constructors build them.
        /// </summary>
        private readonly List<DMXUniverse> m_universes = new List<DMXUniverse>();
        /// <summary>
        /// Writers[i] is the writer of universe i when the default constructor is used; empty for
        /// the writer constructor.
        /// </summary>
        public readonly List<FrameWriter> Writers = new List<FrameWriter>();
        public readonly RecordingEventHandler Events = new RecordingEventHandler();
        /// <summary>
        /// Made on first use of Registrar, with this console as its owner.
        /// </summary>
        private FixtureRegistrar m_registrar;

        public TestConsole(int nbUniverses = 2)
        {
            // Ids run from 0 to nbUniverses - 1; the default 2 gives "test.1" with writer "U1" and
            // "test.2" with writer "U2".
            for (int i = 0; i < nbUniverses; i++)
            {
                var writer = new FrameWriter("U" + (i + 1));
                Writers.Add(writer);
                // Every universe shares the console's one LockObject.
                m_universes.Add(new DMXUniverse(i, "test." + (i + 1), writer, LockObject));
            }
        }

        public FixtureRegistrar Registrar { get { return m_registrar ?? (m_registrar = new FixtureRegistrar(this)); } }
        public object LockObject { get; } = new object();
        public List<DMXUniverse> DMXUniverses { get { return m_universes; } }
        /// <summary>
        /// Starts at 1.
        /// </summary>
        public double MasterIntensity { get; set; } = 1;
        public ApplicationEventHandler EventHandler { get { return Events; } }

        /// <summary>Merges, writes and sends one frame of every universe, as the Console's frame loop does.</summary>
        public void frame()
        {
            // For each universe: commit, then evaluate, then sendFrame, the only step that updates
            // a FrameWriter's LastFrame.
            foreach (var u in m_universes) { u.commit(); u.evaluate(); u.sendFrame(); }
        }

        public SubsystemStatus Status => throw new NotSupportedException();
        public SubsystemStatus GlobalStatus => throw new NotSupportedException();
        public SubsystemStatus DMXStatus => throw new NotSupportedException();
        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        public bool Paused { get; set; }
        public int FreeCPUPercent => 100;
        public double SimulationFramesPerSecond => 40;
        public int SimulationFramesPerSecondMultiplier => 1;
        public BaseFormula newFormula(string name, List<IMTFunction> extraFunctions) => throw new NotSupportedException();
        public BaseFormula newGlobalHiddenFormula() => throw new NotSupportedException();
        /// <summary>
        /// An empty array, so callers find no global formulas.
        /// </summary>
        public IEnumerable<IFormula> getGlobalFormulas() => new IFormula[0];
        public BaseFormula MasterIntensityFormula => throw new NotSupportedException();
        public BaseFormula TimeMultiplierFormula => throw new NotSupportedException();
        /// <summary>
        /// Handlers are dropped, so these events never fire.
        /// </summary>
        public event Constants.OnDMXUniversesChangedHandler OnDMXUniversesChanged { add { } remove { } }
        public IEnumerable<LE.Model.Fixtures.Attribute> UnusedAttributes => new LE.Model.Fixtures.Attribute[0];
        public event UnusedAttributesHandler OnUnusedAttributesAdded { add { } remove { } }
        public event UnusedAttributesHandler OnUnusedAttributesRemoved { add { } remove { } }
        /// <summary>
        /// Both calls ignore their lists, so UnusedAttributes stays empty.
        /// </summary>
        public void addUnusedAttributes(List<LE.Model.Fixtures.Attribute> attributes) { }
        public void removeUnusedAttributes(List<LE.Model.Fixtures.Attribute> attributes) { }
        public LE2.Model.Grid.GridManager GridManager => throw new NotSupportedException();
        public LE.Model.Board.BoardManager BoardManager => throw new NotSupportedException();
        public LE2.Model.ColorPalette.ColorPaletteManager ColorPaletteManager => throw new NotSupportedException();
        public LE2.Model.Media.MediaManager MediaManager => throw new NotSupportedException();
        public void onGridActiveChange(LE2.Model.Grid.GridSimulation grid) { }
        public void newProject() => throw new NotSupportedException();
        public void save(System.Xml.XmlNode model) => throw new NotSupportedException();
        public void load(System.Xml.XmlNode model, WorkProgress progress) => throw new NotSupportedException();
        public System.Xml.XmlNode getGridsNode(System.Xml.XmlNode model) => throw new NotSupportedException();
        public System.Xml.XmlNode getRegistrarNode(System.Xml.XmlNode model) => throw new NotSupportedException();
        public System.Xml.XmlNode getColorsNode(System.Xml.XmlNode model) => throw new NotSupportedException();
        public event EventHandler OnReset { add { } remove { } }
        public LE2.Model.SystemInfo SystemInfo { get; } = new LE2.Model.SystemInfo();
        /// <summary>
        /// Null unless a test sets it.
        /// </summary>
        public LE2.Model.Licence.LicenceManager LicenceManager { get; set; }
        public void savePreferences(System.Xml.XmlNode model) => throw new NotSupportedException();
        public void loadPreferences(System.Xml.XmlNode model) => throw new NotSupportedException();
        public void firstInitialization() { }
        /// <summary>
        /// evaluate is the same as one frame().
        /// </summary>
        public void evaluate() => frame();
        public void start() { }
        public void stop() { }
    }

    /// <summary>Keeps the last frame a universe sent.</summary>
    public class FrameWriter : IDMXWriter
    {
        /// <summary>
        /// Null until the first sendFrame.
        /// </summary>
        public byte[] LastFrame;
        public FrameWriter(string name) { Name = name; }
        public event Constants.DMXWriterNameChangeHandler NameChange { add { } remove { } }
        public string Name { get; }
        public string Group => "Test";
        public void open() { }
        public bool CanSendFrame => true;
        public bool AlwaysSend => true;
        /// <summary>
        /// A copy is kept, so the stored frame doesn't change if the sender reuses its buffer.
        /// </summary>
        public void sendFrame(byte[] buffer) { LastFrame = (byte[])buffer.Clone(); }
        public int MaxFramesPerSecond => 40;
        public int FramesPerSecond { get; set; } = 40;
        public SubsystemStatus Status { get; } = new SubsystemStatus();
        public void stop() { }
    }

    public class RecordingEventHandler : ApplicationEventHandler
    {
        /// <summary>
        /// Only titles are kept; the details are dropped.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public event ApplicationEventListener Event { add { } remove { } }
        public void onInfo(string title, string details) { Messages.Add(title); }
        public void onWarning(string title, Exception details) { Messages.Add(title); }
        public void onWarning(string title, string details) { Messages.Add(title); }
        public void onError(string title, string details) { Messages.Add(title); }
        public void onError(string title, Exception details) { Messages.Add(title); }
    }

    /// <summary>Points the program's data directory (ProgramData) at a new temporary folder holding the default fixture templates.</summary>
    public sealed class TemporaryDataDirectory : IDisposable
    {
        /// <summary>
        /// Read by the field initializer, before the constructor changes the variable; it may be
        /// null when ProgramData isn't set.
        /// </summary>
        private readonly string m_saved = Environment.GetEnvironmentVariable("ProgramData");
        /// <summary>
        /// A Guid in "N" format gives each instance its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "jalromex-tests-" + Guid.NewGuid().ToString("N"));

        public TemporaryDataDirectory()
        {
            // Set before Constants.getDataDirectory is called below, so the Fixtures folder is
            // placed under the new root.
            Environment.SetEnvironmentVariable("ProgramData", Root);
            // Resolved against the test output directory, four levels up into the source tree.
            string templates = Path.Combine(AppContext.BaseDirectory, "../../../../src/fixtures/default");
            string fixtures = Path.Combine(Constants.getDataDirectory(), "Fixtures");
            Directory.CreateDirectory(fixtures);
            // File.Copy throws if a file already exists; the folder is new, so there are no
            // duplicates.
            foreach (string file in Directory.GetFiles(templates, "*.xml")) File.Copy(file, Path.Combine(fixtures, Path.GetFileName(file)));
        }

        /// <summary>
        /// Recomputed on each read from Constants.getDataDirectory.
        /// </summary>
        public string FixturesDirectory => Path.Combine(Constants.getDataDirectory(), "Fixtures");

        public void Dispose()
        {
            // Restored before the delete; restoring null removes the variable.
            Environment.SetEnvironmentVariable("ProgramData", m_saved);
            // Only IOException is ignored, so a locked file leaves the folder behind without
            // failing the test; other exceptions still propagate.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
