/*
 * Builds and runs the lighting model. The constructor wires status groups, the unpatched DMX
 * universes, the fixture registrar, media, the input/output parts and the master formulas in an
 * order in which each part exists before something needs it. Each formula gets its own parser,
 * copied from a template and given the manager functions that exist at creation time. evaluate
 * runs one frame under the shared lock: inputs, masters and board, then several grid steps, then
 * every universe commits and sends. Project load resets everything and then reads the parts in
 * dependency order, while preferences are kept apart from the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Attribute = LE.Model.Fixtures.Attribute;
using LE.Model.Board;
using LE.Model.DmxDevice;
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using LE2.Model;
using LE2.Model.ColorPalette;
using LE2.Model.Grid;
using LE2.Model.Licence;
using LE2.Model.Media;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The program's central model: it makes the formulas (with every formula function), owns the master formulas and
    /// the Player loop that evaluates a frame at the output rate, the grids, board, palette and media, the patch and the
    /// DMX universes it is written into.
    /// </summary>
    public partial class Console : IConsole, FrameRateLimiter
    {
        /// <summary>
        /// One lock for the model: frames, project save/load/new and every formula take it, and it
        /// is handed to the universes, the media manager and the OSC output, so nothing changes
        /// between the steps of a frame.
        /// </summary>
        private readonly object m_lockObject = new object();
        private readonly SubsystemStatus m_globalStatus = new SubsystemStatus();
        /// <summary>
        /// Status tree: m_status (inputs, player, managers) and m_dmxStatus (writers, OSC output)
        /// both sit under m_globalStatus.
        /// </summary>
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly SubsystemStatus m_dmxStatus = new SubsystemStatus();
        private readonly ConsoleEventHandler m_eventHandler = new ConsoleEventHandler();
        private readonly Player m_player;
        private readonly int m_outputRate, m_simulationMultiplier;
        /// <summary>
        /// Holds the formula functions once; each new formula's parser copies it shallowly instead
        /// of defining them all again.
        /// </summary>
        private readonly MTParser m_templateParser = new MTParser();
        /// <summary>
        /// Holds only the two master formulas; getGlobalFormulas starts from these.
        /// </summary>
        private readonly FormulaSystem m_globalFormulas = new FormulaSystem();
        private readonly BaseFormula m_masterIntensityFormula, m_timeMultiplierFormula;
        private bool m_paused;
        /// <summary>
        /// These are the first universes in the list: indexes 0 to 15 with logical ids
        /// "unpatched.1" to "unpatched.16".
        /// </summary>
        public const int NB_UNPATCHED_UNIVERSES = 16;
        private readonly List<DMXUniverse> m_dmxUniverses = new List<DMXUniverse>();
        private readonly FixtureRegistrar m_registrar;
        /// <summary>
        /// Guarded by its own lock, not m_lockObject, so attribute bookkeeping doesn't wait for a
        /// frame.
        /// </summary>
        private readonly HashSet<Attribute> m_unusedAttributes = new HashSet<Attribute>();
        private readonly ColorPaletteManager m_colorPaletteManager = new ColorPaletteManager();
        private readonly MediaManager m_mediaManager;
        private readonly BoardManager m_boardManager;
        private readonly GridManager m_gridManager;
        /// <summary>
        /// Raised with Interlocked only; it sets the order in which grids were activated.
        /// </summary>
        private int m_activationCounter;

        public event Constants.OnDMXUniversesChangedHandler OnDMXUniversesChanged;
        public event UnusedAttributesHandler OnUnusedAttributesAdded;
        public event UnusedAttributesHandler OnUnusedAttributesRemoved;

        /// <summary>
        /// The order matters. The template parser is filled before any formula, media is created
        /// before initDmx/initOsc/initMidi, and those run before the masters so the masters'
        /// parsers get every manager function. The player is created last, once everything it
        /// evaluates exists.
        /// </summary>
        public Console(int outputRate, int simulationMultiplier)
        {
            m_outputRate = outputRate;
            m_simulationMultiplier = simulationMultiplier;
            m_status.Parent = m_globalStatus;
            m_dmxStatus.Parent = m_globalStatus;

            FormulaFunctions.defineAll(m_templateParser);

            for (ushort i = 0; i < NB_UNPATCHED_UNIVERSES; i++)
            {
                addDMXUniverse(new UnpatchedDmxWriter(i), "unpatched." + (i + 1));
            }
            m_registrar = new FixtureRegistrar(this);
            // The fixture lists are ignored; the licence count is recomputed from all universes on
            // every add or delete.
            m_registrar.OnFixturesAdded += fixtures => updateNbUsedChannels();
            m_registrar.OnFixturesDeleted += fixtures => updateNbUsedChannels();
            m_mediaManager = new MediaManager(m_lockObject, this);
            // the input and output managers come before the formulas, which get their functions
            initDmx();
            initOsc();
            initMidi();

            m_masterIntensityFormula = newMasterFormula("master.intensity", "intensity", 100, 0, 100, "%", "Master intensity of every fixture.");
            m_timeMultiplierFormula = newMasterFormula("master.speed", "speed", 20, 0, 5, "x", "Master speed of time.");
            m_boardManager = new BoardManager(this);
            m_gridManager = new GridManager(this);
            // The grid manager is created after the media manager, so it is set here rather than
            // passed in.
            m_mediaManager.GridManager = m_gridManager;   // grid media sources read its grids

            m_player = new Player(this);
            m_player.Status.Parent = m_status;
        }

        private void addDMXUniverse(IDMXWriter writer, string logicalId)
        {
            // The new universe's index is the list's count before the add, so it matches its
            // position. Listeners get the live list, not a copy.
            m_dmxUniverses.Add(new DMXUniverse(m_dmxUniverses.Count, logicalId, writer, m_lockObject));
            writer.Status.Parent = m_dmxStatus;
            OnDMXUniversesChanged?.Invoke(m_dmxUniverses);
        }

        /// <summary>
        /// Both masters keep a raw range of 0-100 with a separate logical range and unit. The given
        /// value is raw, and the formula joins m_globalFormulas so every grid can read it.
        /// </summary>
        private BaseFormula newMasterFormula(string name, string logicalName, double value, double logicalMin, double logicalMax, string unit, string description)
        {
            BaseFormula formula = newFormula(name, null);
            formula.LogicalName = logicalName;
            formula.setMinMax(0, 100);
            formula.ActAsVariable = true;
            formula.Value = value;
            formula.LogicalMinimum = logicalMin;
            formula.LogicalMaximum = logicalMax;
            formula.LogicalUnit = unit;
            formula.Description = description;
            m_globalFormulas.addFormula(formula);
            return formula;
        }

        public object LockObject { get { return m_lockObject; } }
        public SubsystemStatus Status { get { return m_status; } }
        public SubsystemStatus GlobalStatus { get { return m_globalStatus; } }
        public SubsystemStatus DMXStatus { get { return m_dmxStatus; } }
        public ApplicationEventHandler EventHandler { get { return m_eventHandler; } }

        /// <summary>A paused console evaluates no frame.</summary>
        public bool Paused
        {
            get { return m_paused; }
            set { m_paused = value; }
        }

        public int FreeCPUPercent { get { return m_player.FreeCPUPercent; } }

        /// <summary>Grid steps per second: the output rate times the simulation multiplier.</summary>
        public double SimulationFramesPerSecond { get { return m_outputRate * (double)m_simulationMultiplier; } }
        public int SimulationFramesPerSecondMultiplier { get { return m_simulationMultiplier; } }

        #region Formulas

        /// <summary>A formula whose parser knows every formula function, plus the given ones (which win over the others).</summary>
        public BaseFormula newFormula(string name, List<IMTFunction> extraFunctions)
        {
            MTParser parser = new MTParser();
            parser.copyShallow(m_templateParser);
            defineManagerFunctions(parser);
            if (extraFunctions != null)
            {
                foreach (IMTFunction f in extraFunctions) parser.defineFunc(f);
            }
            BaseFormula formula = new ThreadSafeBaseFormula(parser, m_lockObject);
            if (!string.IsNullOrEmpty(name)) formula.Name = name;
            return formula;
        }

        /// <summary>The functions of the managers (media, inputs, outputs) that every formula can call.</summary>
        private void defineManagerFunctions(MTParser parser)
        {
            // Media functions are added only once the media manager exists; the DMX, OSC and MIDI
            // parts each guard their own managers.
            if (m_mediaManager != null)
            {
                foreach (IMTFunction f in new IMTFunction[] {
                    new MediaManager.GetMediaHueFunction(m_mediaManager), new MediaManager.GetMediaSaturationFunction(m_mediaManager),
                    new MediaManager.GetMediaIntensityFunction(m_mediaManager), new MediaManager.GetOverallMediaHueFunction(m_mediaManager),
                    new MediaManager.GetOverallMediaSaturationFunction(m_mediaManager), new MediaManager.GetOverallMediaIntensityFunction(m_mediaManager),
                    new MediaManager.GetMediaPositionFunction(m_mediaManager), new MediaManager.GetMediaTimeFunction(m_mediaManager),
                    new MediaManager.SetMediaTimeFunction(m_mediaManager), new MediaManager.SetMediaModeFunction(m_mediaManager),
                    new MediaManager.GetMediaLengthFunction(m_mediaManager) })
                {
                    parser.defineFunc(f);
                }
            }
            defineDmxFunctions(parser);
            defineOscFunctions(parser);
            defineMidiFunctions(parser);
        }

        public BaseFormula newGlobalHiddenFormula()
        {
            BaseFormula formula = newFormula(null, null);
            formula.Hidden = true;
            return formula;
        }

        /// <summary>The formulas every grid can read: the masters and the board sliders.</summary>
        public IEnumerable<IFormula> getGlobalFormulas()
        {
            // A new list on each call, so callers may change it. The board is skipped while it
            // doesn't exist yet, as during construction.
            List<IFormula> formulas = m_globalFormulas.getAllFormulas().ToList();
            if (m_boardManager != null) formulas.AddRange(m_boardManager.Users);
            addOscGlobalFormulas(formulas);
            addMidiGlobalFormulas(formulas);
            return formulas;
        }

        public BaseFormula MasterIntensityFormula { get { return m_masterIntensityFormula; } }
        /// <summary>
        /// Converts the raw 0-100 value to a factor, e.g. 75 gives 0.75 for use in intensity
        /// products.
        /// </summary>
        public double MasterIntensity { get { return m_masterIntensityFormula.Value / 100.0; } }
        public BaseFormula TimeMultiplierFormula { get { return m_timeMultiplierFormula; } }

        #endregion

        #region Patch

        public FixtureRegistrar Registrar { get { return m_registrar; } }
        public List<DMXUniverse> DMXUniverses { get { return m_dmxUniverses; } }

        public IEnumerable<Attribute> UnusedAttributes
        {
            // A copy taken under the lock, so callers can enumerate it while other threads add or
            // remove.
            get { lock (m_unusedAttributes) return m_unusedAttributes.ToList(); }
        }

        public void addUnusedAttributes(List<Attribute> attributes)
        {
            // Add is the Where predicate, so only attributes new to the set survive, and ToList
            // makes it run inside the lock. Example: set {a}, input [a, b, b] gives set {a, b} and
            // the event gets [b]. The event is raised outside the lock and only when something was
            // added.
            lock (m_unusedAttributes) attributes = attributes.Where(m_unusedAttributes.Add).ToList();
            if (attributes.Count > 0) OnUnusedAttributesAdded?.Invoke(attributes);
        }

        public void removeUnusedAttributes(List<Attribute> attributes)
        {
            // Same pattern with Remove: only attributes that were in the set are reported, and an
            // empty result raises no event.
            lock (m_unusedAttributes) attributes = attributes.Where(m_unusedAttributes.Remove).ToList();
            if (attributes.Count > 0) OnUnusedAttributesRemoved?.Invoke(attributes);
        }

        #endregion

        #region Grids, board, palette, media

        public GridManager GridManager { get { return m_gridManager; } }
        public BoardManager BoardManager { get { return m_boardManager; } }
        public ColorPaletteManager ColorPaletteManager { get { return m_colorPaletteManager; } }
        public MediaManager MediaManager { get { return m_mediaManager; } }

        public void onGridActiveChange(GridSimulation grid)
        {
            // Interlocked makes each activation get a larger number without the console lock, so
            // the grid activated last has the highest order.
            grid.ActivationOrder = Interlocked.Increment(ref m_activationCounter);
        }

        /// <summary>Media play at most at the output rate.</summary>
        public int MaxFrameRate { get { return m_outputRate; } }

        #endregion

        #region Licence

        private readonly SystemInfo m_systemInfo = new SystemInfo();
        private LicenceManager m_licenceManager;

        /// <summary>Thrown when a native runtime the program needs is not installed (the managed formula parser needs none).</summary>
        public class MissingVCRedistException : Exception
        {
        }

        public SystemInfo SystemInfo { get { return m_systemInfo; } }

        /// <summary>The licence in force; the Console keeps it told how many DMX channels the patch uses.</summary>
        public LicenceManager LicenceManager
        {
            get { return m_licenceManager; }
            set
            {
                m_licenceManager = value;
                // A newly set licence gets the current channel count at once rather than waiting
                // for the next patch change.
                updateNbUsedChannels();
            }
        }

        private void updateNbUsedChannels()
        {
            if (m_licenceManager == null) return;
            // Only universes marked for counting are summed; with no licence nothing is computed.
            // The registrar's add and delete events and the licence setter call this.
            m_licenceManager.NbUsedChannels = m_dmxUniverses.Where(u => u.IncludeInUsedChannelsCount).Sum(u => u.AddressSpace.NbUsedChannels);
        }

        #endregion

        #region Project

        /// <summary>The version of the model in project files; a project of another version can't be opened.</summary>
        public const string MODEL_VERSION = "2";

        /// <summary>A project file of a model version this program can't read.</summary>
        public class IncompatibleVersionException : Exception
        {
            public readonly string version, properVersion;

            public IncompatibleVersionException(string version, string properVersion)
                : base("Incompatible project version " + version + ", should be " + properVersion)
            {
                this.version = version;
                this.properVersion = properVersion;
            }
        }

        public event EventHandler OnReset;

        public void newProject()
        {
            lock (m_lockObject)
            {
                reset();
                // A fresh project gets one grid, "fx01", 25 by 20, in the root group, made under
                // the lock so no frame sees the project half-cleared.
                m_gridManager.newGrid("fx01", 25, 20, m_gridManager.RootGroup);
            }
            // Raised after the lock is released, so handlers don't run while holding the frame
            // lock.
            OnReset?.Invoke(this, EventArgs.Empty);
        }

        private void reset()
        {
            m_gridManager.reset();
            m_registrar.reset();
            m_boardManager.reset();
            m_mediaManager.clearSlots();
            m_colorPaletteManager.reset();
            // The masters return to no formula text and the same raw values the constructor gave
            // them (100 and 20).
            m_masterIntensityFormula.Formula = "";
            m_masterIntensityFormula.Value = 100;
            m_timeMultiplierFormula.Formula = "";
            m_timeMultiplierFormula.Value = 20;
            resetDmx();
            resetOsc();
            resetMidi();
        }

        public void save(XmlNode model)
        {
            lock (m_lockObject)
            {
                // The version attribute is what load compares against MODEL_VERSION.
                model.setAttribute("version", MODEL_VERSION);
                m_masterIntensityFormula.save(model.createChild("masterIntensity"));
                m_timeMultiplierFormula.save(model.createChild("masterSpeed"));
                m_colorPaletteManager.save(model.createChild("colorPalette"));
                m_mediaManager.save(model.createChild("medias"));
                m_registrar.save(model.createChild("registrar"));
                m_boardManager.save(model.createChild("board"));
                m_gridManager.save(model.createChild("grids"));
                saveDmx(model);
                saveOsc(model);
                saveMidi(model);
            }
        }

        /// <summary>Loads in the order the parts refer to each other: colours, media and patch before the grids that use them.</summary>
        public void load(XmlNode model, WorkProgress progress)
        {
            // A file without a version counts as the current one. The check comes before the lock
            // and reset, so an incompatible file leaves the open project untouched.
            string version = model.getOptionalAttributeAsString("version", MODEL_VERSION);
            if (version != MODEL_VERSION) throw new IncompatibleVersionException(version, MODEL_VERSION);
            lock (m_lockObject)
            {
                // Resetting first means parts absent from the file keep their defaults instead of
                // the previous project's values.
                reset();
                XmlNode node = model.getOptionalChild("masterIntensity");
                if (node != null) m_masterIntensityFormula.load(node);
                node = model.getOptionalChild("masterSpeed");
                if (node != null) m_timeMultiplierFormula.load(node);
                node = getColorsNode(model);
                if (node != null) m_colorPaletteManager.load(node);
                node = model.getOptionalChild("medias");
                if (node != null) m_mediaManager.load(node, progress);
                node = getRegistrarNode(model);
                if (node != null) m_registrar.load(node, progress);
                loadDmx(model, progress);
                loadOsc(model, progress);
                loadMidi(model, progress);
                node = model.getOptionalChild("board");
                if (node != null) m_boardManager.load(node);
                // Grids come last so the colours, media, patch, inputs and board they refer to are
                // already loaded. Only the grids node is read with getMandatoryChild; the other
                // parts are skipped when absent.
                m_gridManager.load(getGridsNode(model), progress);
            }
            OnReset?.Invoke(this, EventArgs.Empty);
        }

        public XmlNode getGridsNode(XmlNode model) { return model.getMandatoryChild("grids"); }
        public XmlNode getRegistrarNode(XmlNode model) { return model.getOptionalChild("registrar"); }
        public XmlNode getColorsNode(XmlNode model) { return model.getOptionalChild("colorPalette"); }

        #endregion

        #region Frame loop

        public void start()
        {
            // Inputs and outputs start before the grids and the player, so the first frame finds
            // them listening. The player's rate is set before it starts.
            startDmx();
            startOsc();
            startMidi();
            m_gridManager.start();
            m_player.FramesPerSecond = m_outputRate;
            m_player.start();
        }

        public void stop()
        {
            // The frame loop stops first, so no frame evaluates parts that are being stopped.
            m_player.stop();
            m_gridManager.stop();
            m_mediaManager.stop();
            foreach (DMXUniverse universe in m_dmxUniverses) universe.stop();
            stopDmx();
            stopOsc();
            stopMidi();
        }

        public void firstInitialization()
        {
            firstInitializationMidi();
        }

        /// <summary>The settings of the inputs and outputs that belong to this computer, not to a project.</summary>
        public void savePreferences(XmlNode model)
        {
            savePreferencesDmx(model);
            savePreferencesOsc(model);
            savePreferencesMidi(model);
        }

        public void loadPreferences(XmlNode model)
        {
            loadPreferencesDmx(model);
            loadPreferencesOsc(model);
            loadPreferencesMidi(model);
        }

        /// <summary>
        /// One frame: the master formulas and board sliders; the grids, stepped SimulationFramesPerSecondMultiplier times
        /// at the master speed, the last step committing to the attributes; the attributes' merged values into DMX
        /// channels and each universe's frame sent; then the formula time moves on by one frame at the master speed.
        /// </summary>
        public void evaluate()
        {
            // The pause check is outside the lock, so a paused console doesn't even wait for it.
            if (m_paused) return;
            lock (m_lockObject)
            {
                // Inputs come first so the masters, board and grids of this frame all read the
                // same input values.
                evaluateOsc();
                evaluateMidi();
                m_masterIntensityFormula.evaluate();
                m_timeMultiplierFormula.evaluate();
                m_boardManager.evaluate(true);
                // Each step lasts speed / SimulationFramesPerSecond. Example: output rate 40 and
                // multiplier 2 give 80 steps per second; at speed 1 there are two steps of 1/80 s,
                // and only step index 1 commits to the attributes. With a multiplier of 0 no grid
                // step runs.
                double speed = m_timeMultiplierFormula.LogicalValue;
                for (int step = 0; step < m_simulationMultiplier; step++)
                {
                    m_gridManager.evaluate(1.0, speed / SimulationFramesPerSecond, speed, step == m_simulationMultiplier - 1);
                }
                foreach (DMXUniverse universe in m_dmxUniverses)
                {
                    // For each universe: commit, evaluate and send, in that order; evaluateDmx
                    // runs only after every universe has sent.
                    universe.commit();
                    universe.evaluate();
                    universe.sendFrame();
                }
                evaluateDmx();
                // Time moves by speed / output rate, the same span as the grid steps. In the
                // example above that is 1/40 s, equal to two steps of 1/80 s.
                FormulaFunctions.advanceTime(m_timeMultiplierFormula.LogicalValue / m_outputRate);
            }
        }

        #endregion
    }
}
