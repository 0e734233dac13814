/*
 * Simulates a fixed-size grid of emitters and receptors and turns each frame's emitter output into
 * values for fixture attributes. evaluate derives this grid's activation and speed from its own
 * formulas scaled by the parent's values. It then runs every emitter simulation into a shared
 * result buffer, optionally mixes in a media background, and applies per-cell fade-in and fade-out
 * formulas while writing into a temp buffer. Three buffers rotate so that Values holds the frame
 * just swapped in; commitToAttributes pushes those values to the receptors. The grid saves to and
 * loads from XML, and it can mirror another grid's receptors through the master's events. Custom
 * parser functions give formulas read access to grid cells and a shared 100-slot memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using LE.Model;
using LE.Model.Color;

using LE2.Model.ColorPalette;
using MTPARSERCOMLib;
using LE2.Model.Fixtures;
using LE2.Model.Media;

namespace LE2.Model.Grid
{
	/// <summary>
	/// Acts as the EmitterPositionChangeController for its emitters, so every emitter move goes
	/// through trySetEmitterPosition and keeps m_emitterSimulationGrid in step.
	/// </summary>
	public sealed class GridSimulation : EmitterPositionChangeController, ActivableItem
	{
		#region Save/Load

		/// <summary>
		/// Identity written as "ID" on save. generateNewId replaces it, and load overwrites it with
		/// the stored ID only when loadActivableId is set and that ID is not empty.
		/// </summary>
		private System.Guid m_guid;
		/// <summary>
		/// Master id read from XML by load. It stays here when no grid with that id is found, and
		/// setMaster clears it once the link exists.
		/// </summary>
		private System.Guid m_candidateMasterId = System.Guid.Empty;
		/// <summary>
		/// The saved "receptors" node of a linked grid, kept so that setMaster can copy saved
		/// positions onto the linked receptors by index.
		/// </summary>
		private System.Xml.XmlNode m_candidateMasterLinkedNode = null;
		/// <summary>
		/// Finds the nearest free cell for a new emitter and lays out batches of loaded emitters
		/// after a relayout.
		/// </summary>
		private EmitterGridSimulationInserter m_emitterInserter;
		private ReceptorGridSimulationInserter m_receptorInserter;
		/// <summary>
		/// Holds the emitters' output for the current frame plus its history. It is replaced when
		/// the grid deactivates and when the grid is restored, and it is null after onDelete.
		/// </summary>
		private GridSimulationResultBuffer m_resultBuffer;
		private LE.Model.IConsole m_console;
		/// <summary>
		/// Set by resetTime and consumed by the next setIsActive call that runs with isActive true.
		/// </summary>
		private bool m_isResetTimePending;
		private GridGroup m_group = null;
        private string m_name;

        private LE.Model.BaseFormula m_activationFormula;
		private LE.Model.BaseFormula m_timeMultiplierFormula;
		private int m_activationOrder = 0;
		private LE.Model.VariableFormula m_onActivatedVariable;
		/// <summary>
		/// Parent activation times this grid's activation fraction. A value above zero gates
		/// emitter evaluation, background sampling and the commit to receptors.
		/// </summary>
		private double m_activation = 0f;
		private double m_timeMultiplier = 1.0;
		/// <summary>
		/// Starts true, and the constructor sets it true again, so the first evaluate with zero
		/// activation still runs the reset path in evaluateAsNotActivated.
		/// </summary>
		bool m_wasActive = false;
		bool m_wasPaused = false;
		private const byte FIRST_EVALUATE_INITIAL_COUNT = 2;
		/// <summary>
		/// Counts down over the first active, unpaused frames after construction or restore; during
		/// those frames grid.onactivated is left at 100.
		/// </summary>
		private byte m_firstEvaluateCountdown = FIRST_EVALUATE_INITIAL_COUNT;
		private const double RESET_TIME_VALUE = 0;
		/// <summary>
		/// Upper bound for fade times in seconds, applied to the grid.fadeintime and
		/// grid.fadeouttime variables and in the two fade-time parser functions.
		/// </summary>
		private const double MAX_FADE_TIME = 99999;

		private byte m_priority = 0;
		private GridBackground m_background = null;
		/// <summary>
		/// Built from m_background by updateBackgroundComputer and disposed whenever the background
		/// changes or the grid is deleted.
		/// </summary>
		private IGridBackgroundComputer m_backgroundComputer = null;
		/// <summary>
		/// Grid whose receptors this grid mirrors. It can only be set once, through setMaster.
		/// </summary>
		private GridSimulation m_master = null;
		private List<GridNote> m_notes = new List<GridNote>();
		private bool m_isNotesVisible = false;

		public double ZoomFactor { get; set; } = 1.0;

		/// <summary>
		/// The three Parent wrappers feed the activation and speed formulas with the parent's
		/// timing. The three wrappers without Parent use the same symbol names but carry this
		/// grid's scaled timing for every other formula.
		/// </summary>
		VariableWrapperFunction m_timeIncParentFct;
		VariableWrapperFunction m_fpsOnSpeedParentFct;
		VariableWrapperFunction m_speedParentFct;
		VariableWrapperFunction m_timeIncFct;
		VariableWrapperFunction m_fpsOnSpeedFct;
		VariableWrapperFunction m_speedFct;

		/// <summary>
		/// Written from FadeInDelay and FadeOutDelay at the start of each evaluate, so formulas can
		/// read the current fade times.
		/// </summary>
		private LE.Model.VariableFormula m_fadeInTime;
		private LE.Model.VariableFormula m_fadeOutTime;

		// Width and height don't support dynamic resize yet
		private readonly int m_width;
		private readonly int m_height;

		/// <summary>
		/// The list sets the order in which emitter simulations are evaluated. The grid indexed [y,
		/// x] gives lookup by cell and must agree with each emitter's Position.
		/// </summary>
		private List<EmitterSimulation> m_emitterSimulations = new List<EmitterSimulation>();
		private EmitterSimulation[,] m_emitterSimulationGrid;

		private List<Emitter> m_emitters = new List<Emitter>();
		private List<Receptor> m_receptors = new List<Receptor>();
		/// <summary>
		/// Indexed [y, x]; a null entry means the cell holds no receptor.
		/// </summary>
		private Receptor[,] m_receptorGrid;

		// Fading
		private FadeOutFormula[,] m_fadeoutFormulas = null;
		private GridSimulation.EFadeMode m_fadeOutMode = EFadeMode.none;
		private double m_fadeOutDelay = 0.4f; // in seconds
		private FadeInFormula[,] m_fadeinFormulas = null;
		private GridSimulation.EFadeMode m_fadeInMode = EFadeMode.none;
		private double m_fadeInDelay = 0.4f; // in seconds

		// Swap buffers. No need to create new ones each time
		private const int BUFFER_COUNT = 3;
		private List<double[,]> m_buffers = new List<double[,]>();
		private int m_curBufferIndex = 0;
		private double[,] m_currentBufferValues;
		private double[,] m_tempBufferValues;

		/// <summary>
		/// Parser of the first formula made without parent time, with all variables undefined.
		/// Later formulas shallow-copy it instead of registering every function again.
		/// </summary>
		MTPARSERCOMLib.MTParser m_templateParser = null;

		private SubsystemStatus m_status = new SubsystemStatus();
		/// <summary>
		/// Created once by configureParser and shared by every parser of this grid. onDelete and
		/// restore rebind these functions to null and back to this grid.
		/// </summary>
		private List<IGridFunction> m_gridFunctions = new List<IGridFunction>();
		private bool m_isDeleted = false;

		// List of custom global vars
		private double[] m_memValues = new double[100];

		public delegate void EmitterAddedHandler(Emitter emitter);
		public event EmitterAddedHandler EmitterAdded;

		public delegate void EmitterDeletedHandler(Emitter emitter);
		public event EmitterDeletedHandler EmitterDeleted;
		/// <summary>
		/// Uses delegate types declared further down in the class, in the emitters and receptors
		/// region.
		/// </summary>
		public event ReceptorAddedHandler ReceptorAdded;
		public event ReceptorsDeletedHandler ReceptorsDeleted;

		public delegate void ReceptorsMovedHandler(System.Collections.Generic.List<Receptor> receptors);
		public event ReceptorsMovedHandler ReceptorsMoved;

		public delegate void ReceptorPositionChangedHandler(Receptor receptor, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue);
		public event ReceptorPositionChangedHandler ReceptorPositionChanged;

		public delegate void GroupChangeHandler(GridSimulation grid, GridGroup oldGroup);
		public event GroupChangeHandler GroupChange;

		public delegate void FadeInModeChangeHandler(GridSimulation grid);
		public event FadeInModeChangeHandler FadeInModeChange;
		public delegate void FadeOutModeChangeHandler(GridSimulation grid);
		public event FadeOutModeChangeHandler FadeOutModeChange;
		public delegate void FadeInDelayChangeHandler(GridSimulation grid);
		public event FadeInDelayChangeHandler FadeInDelayChange;
		public delegate void FadeOutDelayChangeHandler(GridSimulation grid);
		public event FadeOutDelayChangeHandler FadeOutDelayChange;

		public delegate void PriorityChangeHandler(GridSimulation grid);
		public event PriorityChangeHandler PriorityChange;

		public delegate void BackgroundChangeHandler(GridSimulation grid);
		public event BackgroundChangeHandler BackgroundChange;

		/// <summary>
		/// Holds the console's global formulas plus this grid's own variables and formulas.
		/// Formulas enumerates it.
		/// </summary>
		private readonly LE.Model.FormulaSystem m_formulaSystem = new LE.Model.FormulaSystem();

		/// <summary>
		/// The construction order matters. The result buffer must exist before initBuffers copies
		/// it, and initActivationFormula creates the wrapper functions that newFormula registers
		/// into parsers.
		/// </summary>
		public GridSimulation(LE.Model.IConsole console, int width, int height)
		{
			m_guid = System.Guid.NewGuid();
			m_console = console;
			m_width = width;
			m_height = height;
			m_wasActive = true;
			m_firstEvaluateCountdown = FIRST_EVALUATE_INITIAL_COUNT;
			m_resultBuffer = new GridSimulationResultBuffer(width, height);
			// Status
			m_status.Parent = console.Status;

			// Both grids are indexed [row, column], that is [y, x], with height rows and width
			// columns.
			m_emitterSimulationGrid = new EmitterSimulation[height, width];
			m_receptorGrid = new Receptor[height, width];

			m_emitterInserter = new EmitterGridSimulationInserter(this);
			m_receptorInserter = new ReceptorGridSimulationInserter(this);

			initBuffers();
			initFadeFormulas();
			initActivationFormula();
		}
		public System.Guid Id { get { return m_guid; } }
		public void generateNewId()
		{
			m_guid = System.Guid.NewGuid();
		}
		/// <summary>
		/// Writes the grid as child elements of gridNode. With forceNoMaster set, the master link
		/// is omitted and every receptor is written, so the grid loads back as a standalone grid.
		/// </summary>
		public void save(System.Xml.XmlNode gridNode, bool forceNoMaster = false)
		{
			try
			{
				LE.Model.XmlHelpers.setChildValue(gridNode, "ID", Id.ToString());
				LE.Model.XmlHelpers.setChildValue(gridNode, "name", Name);
				LE.Model.XmlHelpers.setChildValue(gridNode, "width", Width);
				LE.Model.XmlHelpers.setChildValue(gridNode, "height", Height);
				LE.Model.XmlHelpers.setChildValue(gridNode, "priority", Priority);
				LE.Model.XmlHelpers.setChildValue(gridNode, "activableID", m_activableId);
				// Zoom is stored as an attribute rather than a child element; load reads it back
				// with the current value as the default.
				LE.Model.XmlHelpers.setAttribute(gridNode, "zoomFactor", ZoomFactor);

				// Notes
				if (m_notes.Count > 0)
				{
					System.Xml.XmlNode notesNode = LE.Model.XmlHelpers.createChild(gridNode, "notes");
					foreach (GridNote note in m_notes)
					{
						System.Xml.XmlNode subNoteNode = LE.Model.XmlHelpers.createChild(notesNode, "note");
						note.save(subNoteNode);
					}
					LE.Model.XmlHelpers.setAttribute(notesNode, "visible", IsNotesVisible);
				}

				// Save the master before fading values. If this is a linked grid and has no receptors,
				// they will be created based on the master. Their values depend on fading values
				if (Master != null && !forceNoMaster)
				{
					forceSaveMaster(IsMasterPosOnly, gridNode, m_master.Id);
				}

				// Fade vals
				LE.Model.XmlHelpers.setChildValue(gridNode, "fadeInMode", (int)FadeInMode);
				LE.Model.XmlHelpers.setChildValue(gridNode, "fadeOutMode", (int)FadeOutMode);
				LE.Model.XmlHelpers.setChildValue(gridNode, "fadeInDelay", FadeInDelay);
				LE.Model.XmlHelpers.setChildValue(gridNode, "fadeOutDelay", FadeOutDelay);

				// Activation
                System.Xml.XmlNode activationFormulaNode = LE.Model.XmlHelpers.createChild(gridNode, "activationFormula");
                m_activationFormula.save(activationFormulaNode);

                // Time multiplier
                System.Xml.XmlNode timeMultiplierFormulaNode = LE.Model.XmlHelpers.createChild(gridNode, "timeMultiplierFormula");
                m_timeMultiplierFormula.save(timeMultiplierFormulaNode);

                // Background
                if (m_background != null)
				{
					m_background.save(LE.Model.XmlHelpers.createChild(gridNode, "background"));
				}

				// Emitters
				System.Xml.XmlNode emitters = LE.Model.XmlHelpers.createChild(gridNode, "emitters");
				saveEmitters(emitters);

				// Receptors
				System.Xml.XmlNode receptorsNode = LE.Model.XmlHelpers.createChild(gridNode, "receptors");
				// Receptors are written for standalone grids and for position-only links. A fully
				// linked grid keeps an empty receptors element because setMaster rebuilds its
				// receptors from the master.
				if (Master == null || forceNoMaster || IsMasterPosOnly)
				{
					saveReceptors(receptorsNode);
				}
			}
			catch (System.Exception e)
			{
				// Any failure is wrapped, with the original exception kept as the inner exception.
				throw new System.Exception("Error saving grid", e);
			}
		}
		/// <summary>
		/// Writes the masterID child. The isMasterPosOnly attribute is written only when true,
		/// because loadMasterId reads a missing attribute as false.
		/// </summary>
		public void forceSaveMaster(bool isMasterPosOnly, System.Xml.XmlNode gridNode, System.Guid masterId)
		{
			LE.Model.XmlHelpers.setChildValue(gridNode, "masterID", masterId.ToString());
			if (isMasterPosOnly)
			{
				LE.Model.XmlHelpers.setAttribute(LE.Model.XmlHelpers.getMandatoryChild(gridNode, "masterID"), "isMasterPosOnly", true);
			}
		}
		/// <summary>
		/// Scans row by row, so saved emitters are ordered by y and then x rather than by their
		/// order in m_emitters.
		/// </summary>
		private void saveEmitters(System.Xml.XmlNode emittersNode)
		{
			for (int y = 0; y < m_height; y++)
			{
				for (int x = 0; x < m_width; x++)
				{
					Emitter emitter = getEmitterAtPoint(x, y);
					if (emitter != null)
					{
						System.Xml.XmlNode emitterNode = LE.Model.XmlHelpers.createChild(emittersNode, "emitter");
						emitter.save(emitterNode);
					}
				}
			}
		}
		private void saveReceptors(System.Xml.XmlNode receptorsNode)
		{
			for (int y = 0; y < m_height; y++)
			{
				for (int x = 0; x < m_width; x++)
				{
					Receptor receptor = getReceptorAtPoint(x, y);
					if (receptor != null)
					{
						System.Xml.XmlNode receptorNode = LE.Model.XmlHelpers.createChild(receptorsNode, "receptor");
						receptor.save(receptorNode);
					}
				}
			}
		}
		static public string loadName(System.Xml.XmlNode gridNode)
		{
			return LE.Model.XmlHelpers.getMandatoryChildAsString(gridNode, "name");
		}
		/// <summary>
		/// A missing ID yields Guid.Empty; a malformed string makes the Guid constructor throw.
		/// </summary>
		static public System.Guid loadId(System.Xml.XmlNode gridNode)
		{
			return new System.Guid(LE.Model.XmlHelpers.getOptionalChildAsString(gridNode, "ID", System.Guid.Empty.ToString()));
		}
		/// <summary>
		/// Returns Guid.Empty and sets isMasterPosOnly to false when there is no masterID child.
		/// </summary>
		static public System.Guid loadMasterId(System.Xml.XmlNode gridNode, out bool isMasterPosOnly)
		{
			isMasterPosOnly = false;
			System.Guid candidateMasterId = System.Guid.Empty;
			string masterStr = LE.Model.XmlHelpers.getOptionalChildAsString(gridNode, "masterID", null);
			if (masterStr != null)
			{
				candidateMasterId = new System.Guid(masterStr);
				isMasterPosOnly = LE.Model.XmlHelpers.getOptionalAttributeAsBool(LE.Model.XmlHelpers.getMandatoryChild(gridNode, "masterID"), "isMasterPosOnly", false);
			}
			return candidateMasterId;
		}
		/// <summary>
		/// Builds a grid of the stored size and then fills it through the instance load. Any error
		/// is rethrown with the grid name, which stays empty if reading the name failed.
		/// </summary>
		static public GridSimulation load(LE.Model.IConsole console, System.Xml.XmlNode gridNode, bool canLoadReceptors, bool loadActivableId, LE.Model.WorkProgress progress)
		{
			GridSimulation grid;
			string name = "";
			try
			{
				name = loadName(gridNode);
				int width = (int)LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "width");
				int height = (int)LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "height");
				// Sizes are clamped before allocation, so a stored width of 5000 becomes 3000 and
				// a height of 0 becomes 1.
				width = (int)(Constants.restrainValue(width, 1, 3000));
				height = (int)(Constants.restrainValue(height, 1, 1500));

				// Create
				progress.SubTitle = "Loading " + name;
				grid = new GridSimulation(console, width, height);
				grid.Name = name;
				grid.load(gridNode, canLoadReceptors, loadActivableId, progress);

				return grid;
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error loading grid " + name, e);
			}
		}
		public System.Guid CandidateMasterId { get { return m_candidateMasterId; } }
		/// <summary>
		/// Defaults to true; load and setMaster overwrite it whenever a master link is present.
		/// </summary>
		public bool IsMasterPosOnly { get; private set; } = true;
		/// <summary>
		/// Reads the settings, the master link, the id, the formulas, the background, the notes,
		/// the emitters and finally the receptors. Emitters are added to whatever this grid already
		/// contains.
		/// </summary>
		void load(System.Xml.XmlNode gridNode, bool canLoadReceptors, bool loadActivableId, LE.Model.WorkProgress progress)
		{
			// Vals
			FadeInMode = (EFadeMode)LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "fadeInMode");
			FadeOutMode = (EFadeMode)LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "fadeOutMode");
			FadeInDelay = LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "fadeInDelay");
			FadeOutDelay = LE.Model.XmlHelpers.getMandatoryChildAsDouble(gridNode, "fadeOutDelay");
			Priority = (byte)LE.Model.XmlHelpers.getOptionalChildAsDouble(gridNode, "priority", 0);
			ZoomFactor = LE.Model.XmlHelpers.getOptionalAttributeAsDouble(gridNode, "zoomFactor", ZoomFactor);

			// Master
            bool isMasterPosOnly = false;
			m_candidateMasterId = loadMasterId(gridNode, out isMasterPosOnly);
			if (m_candidateMasterId != System.Guid.Empty)
			{
				// A missing receptors node leaves this null, and setMaster then skips restoring
				// positions.
				m_candidateMasterLinkedNode = LE.Model.XmlHelpers.getOptionalChild(gridNode, "receptors");
				IsMasterPosOnly = isMasterPosOnly;
			}

			// Id - must be done after the master check as we want to keep the same id than the master (and override the child id)
			if (loadActivableId)
			{
				Guid id = loadId(gridNode);
				if (id != Guid.Empty)
				{
					m_guid = id;
				}
				try
				{
					// The ActivableId setter can reject a value. A ValidationException raised
					// there becomes a warning when progress tolerates errors and is rethrown
					// otherwise.
					ActivableId = LE.Model.XmlHelpers.getOptionalChildAsString(gridNode, "activableID", ActivableId);
				}
				catch (LE.Model.ValidationException e)
				{
					// If we don't handle warnings in progress, rethrow this exception because it is critical
					if (progress.IsErrorTolerant)
					{
						progress.logWarning("Grid Id ignored: " + e.Message);
					}
					else
					{
						throw;
					}
				}
			}

			// Activation formula
			System.Xml.XmlNode activationFormulaNode = LE.Model.XmlHelpers.getMandatoryChild(gridNode, "activationFormula");
			m_activationFormula.load(activationFormulaNode);

			// Time multiplier formula
			System.Xml.XmlNode timeMultiplierFormulaNode = LE.Model.XmlHelpers.getOptionalChild(gridNode, "timeMultiplierFormula");
            if(timeMultiplierFormulaNode != null)
			{
				m_timeMultiplierFormula.load(timeMultiplierFormulaNode);
			}

			// Background
			System.Xml.XmlNode backgroundNode = LE.Model.XmlHelpers.getOptionalChild(gridNode, "background");
			if (backgroundNode != null)
			{
				Background = GridBackground.load(backgroundNode, m_console.MediaManager);
			}

			System.Xml.XmlNode notesNode = LE.Model.XmlHelpers.getOptionalChild(gridNode, "notes");
			if (notesNode != null)
			{
				foreach (System.Xml.XmlNode noteNode in notesNode.ChildNodes)
				{
					if(noteNode.Name == "note")
					{
						GridNote note = new GridNote();
						note.load(noteNode);
						addNote(note);
					}
				}
				// The visible attribute is mandatory whenever a notes element exists.
				IsNotesVisible = LE.Model.XmlHelpers.getMandatoryAttributeAsBool(notesNode, "visible");
			}

			// Notes - backward compatible
			string noteText = LE.Model.XmlHelpers.getOptionalChildAsString(gridNode, "note", "");
			if (noteText != "")
			{
				addNote(new GridNote { X = 0, Y = Constants.restrainValue(440, 20, Height * 40.0 - 20), Text = noteText });
			}

			// Compute symbol table
			double emittersPercent = 1;
			if (canLoadReceptors)
			{
				emittersPercent = 0.2;
			}

			// Emitters
			LE.Model.WorkProgress emitterProgress = new LE.Model.WorkProgress();
			emitterProgress.Parent = progress;
			emitterProgress.setParentTransform(0, emittersPercent);
			System.Xml.XmlNode emittersNode = LE.Model.XmlHelpers.getMandatoryChild(gridNode, "emitters");
			loadEmitters(emittersNode, emitterProgress);

			if (canLoadReceptors)
			{
				LE.Model.WorkProgress receptorProgress = new LE.Model.WorkProgress();
				receptorProgress.Parent = progress;
				receptorProgress.setParentTransform(20, 0.8);
				// Master here
				if(m_candidateMasterId != Guid.Empty)
                {
					GridSimulation master = m_console.GridManager.findGridById(m_candidateMasterId);
					if (master != null)
					{
						setMaster(master, isMasterPosOnly, receptorProgress);
					}
				}
				else
                {
					// Receptors
					System.Xml.XmlNode receptorsNode = LE.Model.XmlHelpers.getMandatoryChild(gridNode, "receptors");
					loadReceptors(receptorsNode, receptorProgress);
				}
			}
			progress.Percent = 100;
		}
		public GridSimulation Master { get { return m_master; } }
		/// <summary>
		/// Links this grid to master. It throws if a master is already set or if receptors already
		/// exist, creates one linked receptor per master receptor, and for a position-only link
		/// loads the i-th saved receptor node onto the i-th receptor. Extra saved nodes are
		/// ignored.
		/// </summary>
		public void setMaster(GridSimulation master, bool isMasterPosOnly, LE.Model.WorkProgress progress)
		{
			if (m_master != null || m_receptors.Count > 0)
			{
				throw new System.Exception("The master grid must be set from the start and only once");
			}

			if (master == null)
			{
				throw new System.Exception("Cannot set a null master grid");
			}

			m_master = master;
            IsMasterPosOnly = isMasterPosOnly;

            // Add a link receptor for each receptor on the master
            addReceptors(m_master.Receptors.Select((r) => LinkedReceptor.createLinkedFromMaster(this, r)));

			// Candidate part for restoring positions (links are done in setIsMasterPosOnly)
			if (IsMasterPosOnly && m_candidateMasterLinkedNode != null)
			{
				int i = 0;
				foreach (System.Xml.XmlNode node in m_candidateMasterLinkedNode.ChildNodes)
				{
					// Pairing is purely by index, so positions restore correctly only when the
					// master's receptor order matches the order in which they were saved.
					if (m_receptors.Count > i)
					{
						m_receptors[i].load(node, this);
					}
					i++;
				}
			}

			// Clearing the candidate stops a later call from applying the saved positions again.
			m_candidateMasterId = System.Guid.Empty;
			m_candidateMasterLinkedNode = null;

			// Connect to master events
			registerToMasterEvents();
		}
		/// <summary>
		/// Copies by saving grid to a throwaway XML document and loading it into this grid with
		/// receptors enabled. Width and height are never read by the instance load, so this grid
		/// keeps its own size.
		/// </summary>
		public void copyGridContentButNotSize(GridSimulation grid, bool loadActivableId, LE.Model.WorkProgress progress)
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			System.Xml.XmlNode gridNode = doc.CreateElement("grid");
			grid.save(gridNode, false);
			Group = grid.Group;
			this.load(gridNode, true, loadActivableId, progress);
		}
		/// <summary>
		/// Deferred: the reset runs inside setIsActive on the next frame in which the grid is
		/// active.
		/// </summary>
		public void resetTime()
		{
			m_isResetTimePending = true;
		}
		#endregion
		#region Properties

		public double Activation { get { return m_activation; } }
		public int ActivationOrder { get { return m_activationOrder; } set { m_activationOrder = value; } }
		/// <summary>
		/// Moves the ParentChange subscription from the old group to the new one and raises
		/// GroupChange with the previous group. Assigning the current group does nothing.
		/// </summary>
		public GridGroup Group
		{
			get
			{
				return m_group;
			}
			set
			{
				if (m_group == value)
					return;
				if (m_group != null)
				{
					m_group.ParentChange -= m_group_ParentChange;
				}
				GridGroup oldGroup = m_group;
				m_group = value;
				if (m_group != null)
				{
					m_group.ParentChange += m_group_ParentChange;
				}
				if (GroupChange != null) { GroupChange(this, oldGroup); }
			}
		}
		#endregion
		#region Addition of itmes

		/// <summary>
		/// Loads with no progress reporting; bestInsertPoint is used only if a relayout is needed.
		/// </summary>
		public List<Emitter> loadEmitters(System.Xml.XmlNode emittersNode, LE.Model.IntPoint bestInsertPoint)
		{
			return loadEmitters(emittersNode, bestInsertPoint, new LE.Model.WorkProgress());
		}
		/// <summary>
		/// (-1, -1) means no preferred insert point; a relayout then starts at (0, 0).
		/// </summary>
		public List<Emitter> loadEmitters(System.Xml.XmlNode emittersNode, LE.Model.WorkProgress progress)
		{
			return loadEmitters(emittersNode, new LE.Model.IntPoint(-1, -1), progress);
		}
		/// <summary>
		/// Adds one emitter per child node at the nearest free cell to (0, 0), and Emitter.load
		/// returns the position stored in the node. If any emitter is not at its stored position,
		/// all of them are removed and handed to the emitter inserter with their stored positions.
		/// If any step throws, every emitter added so far is deleted before rethrowing, so the load
		/// is all or nothing.
		/// </summary>
		List<Emitter> loadEmitters(System.Xml.XmlNode emittersNode, LE.Model.IntPoint bestInsertPoint, LE.Model.WorkProgress progress)
		{
			List<Emitter> emitters = new List<Emitter>();
			List<LE.Model.IntPoint> originalPositions = new List<LE.Model.IntPoint>();
			bool positionChanged = false;
			int n = emittersNode.ChildNodes.Count;
			int index = 0;
			try
			{
				foreach (System.Xml.XmlNode node in emittersNode.ChildNodes)
				{
					Emitter capturedEmitter = addEmitter(0, 0);
					if (capturedEmitter == null)
					{
						if (emitters.Count == 0)
						{
							throw new LE.Model.ValidationException("No more space on the grid to add source.", "");
						}
						break;
					}
					LE.Model.IntPoint originalPosition = capturedEmitter.load(node);
					originalPositions.Add(originalPosition);

					if (capturedEmitter.Position.X != originalPosition.X || capturedEmitter.Position.Y != originalPosition.Y)
					{
						positionChanged = true;
					}
					emitters.Add(capturedEmitter);
					index++;
					// For example, after the third of four nodes the progress is (3 / 4) * 100 =
					// 75.
					progress.Percent = (int)(((double)index / n) * 100);
				}

				// Need a relayout to the upper left corner
				if (positionChanged)
				{
					foreach (Emitter emitter in emitters)
					{
						deleteEmitter(emitter);
					}
					if (bestInsertPoint.X == -1)
					{
						bestInsertPoint = new LE.Model.IntPoint(0, 0);
					}
					m_emitterInserter.insertItems(emitters, originalPositions, bestInsertPoint);
				}
			}
			catch (System.Exception e)
			{
				foreach (Emitter emitter in emitters)
				{
					deleteEmitter(emitter);
				}
				throw;
			}
			return emitters;
		}

		public List<Receptor> loadReceptors(System.Xml.XmlNode receptorsNode)
		{
			return loadReceptors(receptorsNode, new LE.Model.IntPoint(-1, -1), new LE.Model.WorkProgress());
		}
		public List<Receptor> loadReceptors(System.Xml.XmlNode receptorsNode, LE.Model.WorkProgress progress)
		{
			return loadReceptors(receptorsNode, new LE.Model.IntPoint(-1, -1), progress);
		}
		public List<Receptor> loadReceptors(System.Xml.XmlNode receptorsNode, LE.Model.IntPoint bestInsertPoint)
		{
			return loadReceptors(receptorsNode, bestInsertPoint, new LE.Model.WorkProgress());
		}
		/// <summary>
		/// MasterReceptor.load may return null for a node. Such nodes are skipped but still count
		/// toward progress. The relayout and rollback rules match loadEmitters.
		/// </summary>
		List<Receptor> loadReceptors(System.Xml.XmlNode receptorsNode, LE.Model.IntPoint bestInsertPoint, LE.Model.WorkProgress progress)
		{
			List<Receptor> receptors = new List<Receptor>();
			List<LE.Model.IntPoint> originalPositions = new List<LE.Model.IntPoint>();
			bool positionChanged = false;
			int n = receptorsNode.ChildNodes.Count;
			int index = 0;
			try
			{
				foreach (System.Xml.XmlNode node in receptorsNode.ChildNodes)
				{
					Receptor capturedReceptor = MasterReceptor.load(Console.Registrar, node, this);
					if (capturedReceptor != null)
					{
						receptors.Add(capturedReceptor);
						// Captured before addReceptor, which may move the receptor to the nearest
						// free cell and so change Position.
						LE.Model.IntPoint originalPos = new LE.Model.IntPoint(capturedReceptor.Position.X, capturedReceptor.Position.Y);
						originalPositions.Add(capturedReceptor.Position);
						addReceptor(capturedReceptor);
						if (capturedReceptor.Position.X != originalPos.X || capturedReceptor.Position.Y != originalPos.Y)
						{
							positionChanged = true;
						}
					}
					index++;
					progress.Percent = (int)(((double)index / n) * 100);
				}

				// Need a relayout to the upper left corner
				if (positionChanged)
				{
					foreach (Receptor receptor in receptors)
					{
						deleteReceptor(receptor);
					}
					if (bestInsertPoint.X == -1)
					{
						bestInsertPoint = new LE.Model.IntPoint(0, 0);
					}
					m_receptorInserter.insertItems(receptors, originalPositions, bestInsertPoint);
				}
			}
			catch (System.Exception e)
			{
				foreach (Receptor receptor in receptors)
				{
					deleteReceptor(receptor);
				}
				throw;
			}
			return receptors;
		}
		#endregion
		#region Activation functions
		public double TimeMultiplier
		{
			get { return m_timeMultiplier; }
		}
		// Public
		public byte Priority
		{
			get
			{
				return m_priority;
			}
			set
			{
				value = (byte)LE.Model.Constants.restrainValue(value, 0, 255);
				if (value != m_priority)
				{
					m_priority = value;
					if (PriorityChange != null) PriorityChange(this);
				}
			}
		}
		/// <summary>
		/// Setting a new mode replaces every per-cell fade-in formula with a fresh one, discarding
		/// any fade in progress, before raising FadeInModeChange.
		/// </summary>
		public EFadeMode FadeInMode
		{
			get
			{
				return m_fadeInMode;
			}
			set
			{
				if (value != m_fadeInMode)
				{
					m_fadeInMode = value;
					updateFadeInFormulas();
					if (FadeInModeChange != null) FadeInModeChange(this);
				}
			}
		}
		public EFadeMode FadeOutMode
		{
			get
			{
				return m_fadeOutMode;
			}
			set
			{
				if (value != m_fadeOutMode)
				{
					m_fadeOutMode = value;
					updateFadeOutFormulas();
					if (FadeOutModeChange != null) FadeOutModeChange(this);
				}
			}
		}
		/// <summary>
		/// Only stores the value and raises the event. The per-cell formulas pick up the delay
		/// through the lerp step computed in fillTempBufferWithResultsAndFades on the next frame.
		/// </summary>
		public double FadeInDelay
		{
			get
			{
				return m_fadeInDelay;
			}
			set
			{
				if (m_fadeInDelay == value)
				{
					return;
				}
				m_fadeInDelay = value;
				if (FadeInDelayChange != null)
					FadeInDelayChange(this);
			}
		}
		public double FadeOutDelay
		{
			get
			{
				return m_fadeOutDelay;
			}
			set
			{
				if (m_fadeOutDelay == value)
				{
					return;
				}
				m_fadeOutDelay = value;
				if (FadeOutDelayChange != null)
					FadeOutDelayChange(this);
			}
		}
		public LE.Model.BaseFormula ActivationFormula
		{
			get
			{
				return m_activationFormula;
			}
		}
		public LE.Model.BaseFormula TimeMultiplierFormula
		{
			get
			{
				return m_timeMultiplierFormula;
			}
		}
		private void updateFadeFormulas()
		{
			updateFadeInFormulas();
			updateFadeOutFormulas();
		}
		/// <summary>
		/// Holds the console lock while the array is filled or dropped. An existing array is
		/// reused, but every cell receives a new formula object.
		/// </summary>
		private void updateFadeOutFormulas()
		{
			try
			{
				lock (Console.LockObject)
				{
					if (m_fadeOutMode != EFadeMode.none)
					{
						if (m_fadeoutFormulas == null)
						{
							m_fadeoutFormulas = new FadeOutFormula[Height, Width];
						}

						for (int y = 0; y < Height; y++)
						{
							for (int x = 0; x < Width; x++)
							{
								m_fadeoutFormulas[y, x] = createFadeOutFormula(m_fadeOutMode);
							}
						}
					}
					else
					{
						m_fadeoutFormulas = null;
					}
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error setting fade formula", e);
			}
		}
		/// <summary>
		/// Mirror of updateFadeOutFormulas for the fade-in stage; a mode of none sets the array to
		/// null.
		/// </summary>
		private void updateFadeInFormulas()
		{
			try
			{
				lock (Console.LockObject)
				{
					if (m_fadeInMode != EFadeMode.none)
					{
						if (m_fadeinFormulas == null)
						{
							m_fadeinFormulas = new FadeInFormula[Height, Width];
						}

						for (int y = 0; y < Height; y++)
						{
							for (int x = 0; x < Width; x++)
							{
								m_fadeinFormulas[y, x] = createFadeInFormula(m_fadeInMode);
							}
						}
					}
					else
					{
						m_fadeinFormulas = null;
					}
				}
			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error setting fade formula", e);
			}
		}
		/// <summary>
		/// The none mode and unknown values throw, so it is called only for modes other than none.
		/// </summary>
		public static FadeOutFormula createFadeOutFormula(EFadeMode mode)
		{
			switch (mode)
			{
				case EFadeMode.exp:
					return new FadeoutExpFormula();
				case EFadeMode.linear:
					return new FadeoutLinearFormula();
				case EFadeMode.sigmoid:
					return new FadeoutSigmoidFormula();
				case EFadeMode.log:
					return new FadeoutLogFormula();
				default:
					throw new System.Exception("Unknown fadeout mode");
			}

		}
		public static FadeInFormula createFadeInFormula(EFadeMode mode)
		{
			switch (mode)
			{
				case EFadeMode.exp:
					return new FadeinExpFormula();
				case EFadeMode.linear:
					return new FadeinLinearFormula();
				case EFadeMode.sigmoid:
					return new FadeinSigmoidFormula();
				case EFadeMode.log:
					return new FadeinLogFormula();
				default:
					throw new System.Exception("Unknown fadein mode");
			}

		}
		/// <summary>
		/// Allocates three [height, width] buffers and swaps once from index 0, which makes buffer
		/// 1 current and buffer 2 temp. The result buffer's initial contents are then copied into
		/// the current buffer.
		/// </summary>
		private void initBuffers()
		{
			for (int i = 0; i < BUFFER_COUNT; i++)
			{
				double[,] buffer = new double[m_height, m_width];
				m_buffers.Add(buffer);
			}
			m_curBufferIndex = 0;
			swapBuffers();
			m_resultBuffer.copyBufferTo(m_currentBufferValues);
		}
		private void initFadeFormulas()
		{
			updateFadeFormulas();
		}

		/// <summary>
		/// Modes are stored in XML as their integer values, so reordering these members would
		/// change how saved files load.
		/// </summary>
		public enum EFadeMode { none = 0, linear, exp, log, sigmoid };
		#endregion
		#region Formulas

		/// <summary>
		/// Creates the wrapper functions before newFormula(..., true) registers them, then fills
		/// the formula system inside beginUpdate/endUpdate: global formulas first, then this grid's
		/// own variables and formulas.
		/// </summary>
		private void initActivationFormula()
		{
            // Inside functions
            m_timeIncParentFct = new VariableWrapperFunction("__timeInc");
            m_fpsOnSpeedParentFct = new VariableWrapperFunction("__fpsOnSpeed");
            m_speedParentFct = new VariableWrapperFunction("__speed");

            m_timeIncFct = new VariableWrapperFunction("__timeInc");
            m_fpsOnSpeedFct = new VariableWrapperFunction("__fpsOnSpeed");
            m_speedFct = new VariableWrapperFunction("__speed");

            // Formulas
            m_activationFormula = newFormula("grid.activation", true);
            m_activationFormula.LogicalName = "activation";
            m_activationFormula.ScopeLevel = 3;
            // Raw range 0..100 and default 100. evaluate turns this value into a 0..1 fraction of
            // the parent activation.
            m_activationFormula.setMinMax(0, 100);
            m_activationFormula.ActAsVariable = true;
            m_activationFormula.Value = 100;
            m_activationFormula.LogicalMinimum = 0;
            m_activationFormula.LogicalMaximum = 100;
            m_activationFormula.Description = "Activation and intensity sub-master. 0% means deactivated.";
            m_activationFormula.FormulaError += M_Formula_FormulaError;
            m_activationFormula.FormulaChange += M_Formula_FormulaChange;

            // Global
            m_formulaSystem.beginUpdate();
            foreach (LE.Model.IFormula formula in m_console.getGlobalFormulas())
			{
				m_formulaSystem.addFormula(formula, false);
			}

            m_onActivatedVariable = new LE.Model.VariableFormula("grid.onactivated");
            m_onActivatedVariable.ScopeLevel = 3;
			m_onActivatedVariable.Value = 0;
            m_onActivatedVariable.Description = "Pulse once when the grid becomes active. Handy to start/reset a sequence.";

            // Raw range 0..100 with a default of 20, shown as 0..5x. evaluate maps
            // Minimum..Maximum onto 0..5, so for a linear scale 20 gives 1x.
            m_timeMultiplierFormula = newFormula("grid.speed", true);
            m_timeMultiplierFormula.LogicalName = "speed";
            m_timeMultiplierFormula.setMinMax(0, 100);
            m_timeMultiplierFormula.ActAsVariable = true;
            m_timeMultiplierFormula.Value = 20;
            m_timeMultiplierFormula.ScopeLevel = 3;
            m_timeMultiplierFormula.LogicalUnit = "x";
            m_timeMultiplierFormula.LogicalMinimum = 0;
            m_timeMultiplierFormula.LogicalMaximum = 5;
            m_timeMultiplierFormula.Description = "Speed sub-master.";
            m_timeMultiplierFormula.FormulaError += M_Formula_FormulaError;
            m_timeMultiplierFormula.FormulaChange += M_Formula_FormulaChange;

            m_fadeInTime = new LE.Model.VariableFormula("grid.fadeintime");
			m_fadeInTime.ScopeLevel = 3;
			m_fadeInTime.setMinMax(0, MAX_FADE_TIME);
			m_fadeInTime.Description = "BETA The grid fade in time in seconds.";

			m_fadeOutTime = new LE.Model.VariableFormula("grid.fadeouttime");
			m_fadeOutTime.ScopeLevel = 3;
			m_fadeOutTime.setMinMax(0, MAX_FADE_TIME);
			m_fadeOutTime.Description = "BETA The grid fade out time in seconds.";

			m_formulaSystem.addFormula(m_onActivatedVariable);
			m_formulaSystem.addFormula(m_activationFormula);
            m_formulaSystem.addFormula(m_timeMultiplierFormula);
            m_formulaSystem.addFormula(m_fadeInTime);
			m_formulaSystem.addFormula(m_fadeOutTime);

			m_formulaSystem.endUpdate();
		}
		/// <summary>
		/// A change clears any error event registered under the formula's Guid in the global
		/// status.
		/// </summary>
		private void M_Formula_FormulaChange(LE.Model.IFormula formula)
		{
			m_console.GlobalStatus.onChildEventCleared(formula.Guid, LE.Model.SubsystemStatus.EventLevel.error);
		}
		/// <summary>
		/// Reports the formula error under the formula's Guid unless the grid is deleted; restore
		/// reports it again afterwards.
		/// </summary>
		private void M_Formula_FormulaError(LE.Model.IFormula formula)
		{
			if (m_isDeleted)
				return;
			m_console.GlobalStatus.onChildEvent(formula.Guid, new LE.Model.SubsystemStatus.Event(LE.Model.SubsystemStatus.EventClass.formula, formula.Error, "") { Level = LE.Model.SubsystemStatus.EventLevel.error });
		}
		public override string ToString()
		{
			return Name;
		}
		public System.Collections.Generic.IEnumerable<LE.Model.IFormula> Formulas
		{
			get
			{
				return m_formulaSystem.getAllFormulas();
			}
		}
		#endregion
		#region ActivableItem

		public event ActivableItemDef.ActivationChangeHandler ActivationChange;
		/// <summary>
		/// Reflects the last state passed to setIsActive, so a paused grid reads as not activated.
		/// </summary>
		public bool IsActivated
		{
			get { return m_wasActive; }
		}
		public event ActivableItemDef.NameChangedHandler NameChanged;
		/// <summary>
		/// The simulation name
		/// </summary>
		public string Name
		{
			get { return m_name; }
			set
			{
				m_name = value;
				if (NameChanged != null) NameChanged(this, m_name);
			}
		}
		/// <summary>
		/// Does nothing unless the grid is deleted. It rebuilds what onDelete released, rebinds
		/// grid functions, restores emitters, resubscribes to the master and group, reports
		/// existing formula errors again, and restarts the onactivated pulse countdown.
		/// </summary>
		public void restore(LE.Model.IConsole console)
		{
			if (!m_isDeleted)
				return;
			m_console = console;
			m_resultBuffer = new GridSimulationResultBuffer(m_width, m_height);
			initBuffers();
			initFadeFormulas();
			foreach (var function in m_gridFunctions)
			{
				function.setGrid(this);
			}

			foreach (Emitter emitter in m_emitters)
			{
				emitter.restore();
			}

			if (m_background != null)
			{
				updateBackgroundComputer();
			}

			if (m_master != null)
			{
				registerToMasterEvents();
			}

			if (m_group != null)
			{
				m_group.ParentChange += m_group_ParentChange;
			}

			m_isDeleted = false;

			// Refresh the status (which model is not deleted anymore)
			if (m_activationFormula.Error != null)
				M_Formula_FormulaError(m_activationFormula);
			if (m_timeMultiplierFormula.Error != null)
				M_Formula_FormulaError(m_timeMultiplierFormula);
			m_wasActive = true;
			m_firstEvaluateCountdown = FIRST_EVALUATE_INITIAL_COUNT;
		}
		/// <summary>
		/// Clears formula errors from the global status while m_console is still set, then releases
		/// buffers, fades and the background computer, unsubscribes from the master and group, and
		/// unbinds grid functions. The emitter and receptor lists are kept so that restore can
		/// bring them back.
		/// </summary>
		public void onDelete()
		{
			// Refresh the status (which model is deleted)
			if (m_activationFormula.Error != null)
				M_Formula_FormulaChange(m_activationFormula);
			if (m_timeMultiplierFormula.Error != null)
				M_Formula_FormulaChange(m_timeMultiplierFormula);

			foreach (Emitter emitter in m_emitters)
			{
				emitter.onDelete();
			}

			// Clearing the list lets restore call initBuffers again and end up with exactly three
			// buffers.
			m_buffers.Clear();
			m_currentBufferValues = null;
			m_tempBufferValues = null;
			m_resultBuffer.onDelete();
			m_resultBuffer = null;
			m_fadeinFormulas = null;
			m_fadeoutFormulas = null;
			if (m_backgroundComputer != null)
			{
				m_backgroundComputer.Dispose();
				m_backgroundComputer = null;
			}

			if (m_master != null)
			{
				unregisterToMasterEvents();
			}

			if (m_group != null)
			{
				m_group.ParentChange -= m_group_ParentChange;
			}

			foreach (var function in m_gridFunctions)
			{
				function.setGrid(null);
			}

			m_console = null;
			m_isDeleted = true;
		}
		public LE.Model.IConsole Console
		{
			get { return m_console; }
		}
		public LE.Model.SubsystemStatus Status
		{
			get { return m_status; }
		}
		#endregion
		#region Emitters and Receptors
		public delegate void ReceptorAddedHandler(Receptor receptor);
		public delegate void ReceptorsDeletedHandler(System.Collections.Generic.IEnumerable<Receptor> receptors);

		/// <summary>
		/// Add an emitter to the simulation at the specified location. If the location is not free, the emitter will be moved 
		/// as close as possible to the specified position.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public Emitter addEmitter(int x, int y)
		{
			Emitter emitter = null;
			lock (m_console.LockObject)
			{
				// Get closest free position
				LE.Model.IntPoint newPos = m_emitterInserter.findFreePositionNear(x, y);
				x = newPos.X;
				y = newPos.Y;
				if (x == -1)
				{
					throw new GridFullException();
				}

				// Pass it on the children
				EmitterSimulation emitterSimulation = new EmitterSimulation(this);
				emitterSimulation.Emitter.Position = new LE.Model.IntPoint(x, y);
				m_emitterSimulationGrid[y, x] = emitterSimulation;
				m_emitterSimulations.Add(emitterSimulation);
				emitter = emitterSimulation.Emitter;
				emitter.Direction = Emitter.EDirections.all;
				// The list has its own lock so that EmittersCopy can take a consistent snapshot
				// without the console lock.
				lock (m_emitters)
				{
					m_emitters.Add(emitter);
				}
			}
			if (EmitterAdded != null) { EmitterAdded(emitter); }
			return emitter;
		}
		/// <summary>
		/// Re-adds an existing emitter. Its stored position is first clamped into the grid, so X =
		/// 40 on a 32-wide grid becomes 31, and the emitter then takes the nearest free cell to
		/// that point.
		/// </summary>
		public void addEmitter(Emitter emitter)
		{
			// Pass it on the children
			int x = (int)LE.Model.Constants.restrainValue(emitter.Position.X, 0, Width - 1);
			int y = (int)LE.Model.Constants.restrainValue(emitter.Position.Y, 0, Height - 1);

			lock (m_console.LockObject)
			{
				// Get closest free position
				LE.Model.IntPoint newPos = m_emitterInserter.findFreePositionNear(x, y);
				x = newPos.X;
				y = newPos.Y;
				if (x == -1)
				{
					throw new GridFullException();
				}
				emitter.Position = new LE.Model.IntPoint(x, y);
				m_emitterSimulationGrid[y, x] = emitter.EmitterSimulation;
				m_emitterSimulations.Add(emitter.EmitterSimulation);

				// Force style update to have the right dynamic width
				emitter.restore();

				lock (m_emitters)
				{
					m_emitters.Add(emitter);
				}
			}
			if (EmitterAdded != null) { EmitterAdded(emitter); }
		}

		/// <summary>
		/// Removes the emitter's simulation, cell and list entry under the console lock, then
		/// raises EmitterDeleted outside it.
		/// </summary>
		public void deleteEmitter(Emitter emitter)
		{
			lock (m_console.LockObject)
			{
				for (int i = 0; i < m_emitterSimulations.Count; i++)
				{
					if (m_emitterSimulations[i].Emitter == emitter)
					{
						m_emitterSimulations.RemoveAt(i);
						break;
					}
				}

				// onDelete before resetting its position, to avoid checks on grid dimensions
				emitter.onDelete();
				// Skips clearing a cell when the stored position lies beyond this grid's width or
				// height.
				if (emitter.Position.X < Width && emitter.Position.Y < Height)
				{
					m_emitterSimulationGrid[emitter.Position.Y, emitter.Position.X] = null;
				}
				lock (m_emitters)
				{
					m_emitters.Remove(emitter);
				}
			}
			if (EmitterDeleted != null) { EmitterDeleted(emitter); }
		}
		/// <summary>
		/// Live lists shared with the evaluation code; EmittersCopy and ReceptorsCopy return
		/// snapshots taken under each list's lock.
		/// </summary>
		public System.Collections.Generic.List<Emitter> Emitters { get { return m_emitters; } }
		public System.Collections.Generic.List<Receptor> Receptors { get { return m_receptors; } }
		public System.Collections.Generic.List<Emitter> EmittersCopy
		{
			get
			{
				lock (m_emitters)
				{
					return new List<Emitter>(m_emitters);
				}
			}
		}
		public System.Collections.Generic.List<Receptor> ReceptorsCopy
		{
			get
			{
				lock (m_receptors)
				{
					return new List<Receptor>(m_receptors);
				}
			}
		}
		#endregion
		#region MTParser functions

		/// <summary>
		/// Lets onDelete and restore rebind every grid-aware parser function to null or back to
		/// this grid.
		/// </summary>
		private interface IGridFunction
		{
			void setGrid(GridSimulation simulation);
		}

		public BaseFormula newFormula(string name)
		{
			return newFormula(name, false);
		}
		/// <summary>
		/// With useParentTime, a full parser is built per call with the parent wrappers. Otherwise
		/// the first call builds a configured template parser, whose formula is then discarded, and
		/// every call shallow-copies the template into a ThreadSafeBaseFormula guarded by the
		/// console lock.
		/// </summary>
		private BaseFormula newFormula(string name, bool useParentTime)
		{
			BaseFormula formula = null;
            if(useParentTime)
            {
                System.Collections.Generic.List<MTPARSERCOMLib.IMTFunction> gridFunctions = new List<MTPARSERCOMLib.IMTFunction>();
                gridFunctions.Add(m_fpsOnSpeedParentFct);
                gridFunctions.Add(m_speedParentFct);
                gridFunctions.Add(m_timeIncParentFct);
                formula = Console.newFormula(name, gridFunctions);
                configureParser(formula.getParser());
            }
            else
            {
    			if (m_templateParser == null)
    			{
    				System.Collections.Generic.List<MTPARSERCOMLib.IMTFunction> gridFunctions = new List<MTPARSERCOMLib.IMTFunction>();
                    gridFunctions.Add(m_fpsOnSpeedFct);
                    gridFunctions.Add(m_speedFct);
                    gridFunctions.Add(m_timeIncFct);
                    formula = Console.newFormula(name, gridFunctions);
    				configureParser(formula.getParser());
    				m_templateParser = formula.getParser();
    				// The template keeps the function and constant definitions but no variables,
    				// so each copy starts without variables.
    				m_templateParser.undefineAllVars();
    			}
    			var p = new MTPARSERCOMLib.MTParser();
    			p.copyShallow(m_templateParser);
    			formula = new ThreadSafeBaseFormula(p, Console.LockObject);
    		}
			formula.Name = name;
			return formula;
		}

		/// <summary>
		/// Grid functions are created on the first call only and registered in every parser. A new
		/// mem/recall pair is defined per parser, but all pairs share m_memValues. The constants
		/// grid.lastx and grid.lasty are the last valid indices, so a 32-wide grid gives grid.lastx
		/// = 31.
		/// </summary>
		private void configureParser(MTParser parser)
		{
			// Grid functions
			if (m_gridFunctions.Count == 0)
			{
				m_gridFunctions.Add(new FadeInTimeFunction(this));
				m_gridFunctions.Add(new FadeOutTimeFunction(this));
				m_gridFunctions.Add(new PowerAtFunction(this));
				m_gridFunctions.Add(new BackgroundAtFunction(this));
				m_gridFunctions.Add(new FixturePosAtFunction(this));
				m_gridFunctions.Add(new SetGridBackgroundFunction(this));
				m_gridFunctions.Add(new AttributeValueAtFunction(this));
				m_gridFunctions.Add(new ColorIndexPercentAtFunction(this));
				m_gridFunctions.Add(new ColorCountAtFunction(this));
				m_gridFunctions.Add(new ColorHueAtFunction(this));
				m_gridFunctions.Add(new ColorSaturationAtFunction(this));
				m_gridFunctions.Add(new ColorIntensityAtFunction(this));
				m_gridFunctions.Add(new BestPresetForColorFunction(this));
                m_gridFunctions.Add(new ConvertXToPercentFunction(this));
                m_gridFunctions.Add(new ConvertYToPercentFunction(this));
            }
			foreach (IGridFunction simFunction in m_gridFunctions)
			{
				parser.defineFunc(simFunction as MTPARSERCOMLib.IMTFunction);
			}

			// Extra function for storing and recalling custom variables shared amongst all formulas in the grid and accross renderings
			parser.defineFunc(new GridSimulation.MemFunction(m_memValues));
			parser.defineFunc(new GridSimulation.RecallFunction(m_memValues));

			parser.defineConst("grid.lastx", m_width - 1);
			parser.defineConst("grid.lasty", m_height - 1);

            // Macros
            parser.defineMacro("grid.colorgradient.loop(x, y, goNext)",
				"grid.colorgradient(x,y, counter(1,grid.colorgradient(x,y)-1, goNext) )",
				"Cycle through the color gradient (with last = first color)  of the attribute at the specified position. Go to the next color when goNext is positive.");
        }

		/// <summary>
		/// Sets FadeInDelay from a formula and returns it. The argument is clamped to
		/// 0..MAX_FADE_TIME, so -5 becomes 0. Only the one-argument form is implemented, matching
		/// getNbArgs.
		/// </summary>
		private class FadeInTimeFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public FadeInTimeFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				m_simulation.FadeInDelay = LE.Model.Constants.restrainValue(arg, 0, MAX_FADE_TIME);
                return m_simulation.FadeInDelay;
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "BETA Set the grid fade in time in seconds.";
			}

			public string getHelpString()
			{
				return "grid.fadeInTime(time)";
			}

			public int getNbArgs()
			{
				return 1;
			}

			public string getSymbol()
			{
				return "grid.fadeintime";
			}
		}

		/// <summary>
		/// Same as FadeInTimeFunction, but sets FadeOutDelay through its setter, which raises
		/// FadeOutDelayChange only when the value changes.
		/// </summary>
		private class FadeOutTimeFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public FadeOutTimeFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				m_simulation.FadeOutDelay = LE.Model.Constants.restrainValue(arg, 0, MAX_FADE_TIME);
                return m_simulation.FadeOutDelay;
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "BETA Set the grid fade ou time in seconds.";
			}

			public string getHelpString()
			{
				return "grid.fadeOutTime(time)";
			}

			public int getNbArgs()
			{
				return 1;
			}

			public string getSymbol()
			{
				return "grid.fadeouttime";
			}
		}

		/// <summary>
		/// mem(id, value) stores value in slot id and returns it. The id is truncated, so mem(3.7,
		/// 12) writes slot 3. An id outside 0..99 returns 0 without storing, and a NaN or infinite
		/// value leaves the slot as it is and returns its current content.
		/// </summary>
		private class MemFunction : MTPARSERCOMLib.IMTFunction
		{
			private double[] m_values;
			public int isConstant()
			{
				return 0;
			}
			public MemFunction(double[] values)
			{
				m_values = values;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double arg, double value)
			{
				int i = (int)arg;
				if (i < 0 || i > m_values.Length - 1)
				{
					return 0;
				}
				if (double.IsNaN(value) || double.IsInfinity(value))
				{
					return m_values[i];
				}
				m_values[i] = value;
				return value;
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return string.Format("Set grid memory value. Id from 0 to {0}", m_values.Length - 1);
			}

			public string getHelpString()
			{
				return "mem(id, value)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "mem";
			}
		}

		/// <summary>
		/// recall(id) reads the slot shared with mem. An unwritten slot returns 0 because the array
		/// starts zeroed, and an out-of-range id also returns 0.
		/// </summary>
		private class RecallFunction : MTPARSERCOMLib.IMTFunction
		{
			private double[] m_values;
			public int isConstant()
			{
				return 0;
			}
			public RecallFunction(double[] values)
			{
				m_values = values;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				int i = (int)arg;
				if (i < 0 || i > m_values.Length - 1)
				{
					return 0;
				}
				return m_values[i];
			}

			public double evaluate2(double value, double delay)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return string.Format("Get grid memory value. Id from 0 to {0}.", m_values.Length - 1);
			}

			public string getHelpString()
			{
				return "recall(id)";
			}

			public int getNbArgs()
			{
				return 1;
			}

			public string getSymbol()
			{
				return "recall";
			}
		}

		/// <summary>
		/// grid.powerat(x, y) reads Values, the most recently swapped-in frame. The bounds test
		/// runs on the raw doubles, so -0.5 returns 0 instead of reading column 0. A
		/// double.MinValue cell means empty and is reported as 0.
		/// </summary>
		private class PowerAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public PowerAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				if (x < 0 || x >= m_simulation.Width || y < 0 || y >= m_simulation.Height)
				{
					return 0;
				}
				double val = m_simulation.Values[(int)y, (int)x];
				if (val == double.MinValue)
				{
					return 0;
				}
				else
				{
					return val;
				}
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the power at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.powerAt(x, y)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.powerat";
			}
		}

		/// <summary>
		/// Same bounds and empty-cell rules as PowerAtFunction. getBackgroundValueAt returns 0 when
		/// the grid has no background computer.
		/// </summary>
		private class BackgroundAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public BackgroundAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				if (x < 0 || x >= m_simulation.Width || y < 0 || y >= m_simulation.Height)
				{
					return 0;
				}
				double val = m_simulation.getBackgroundValueAt((int)x, (int)y);
				if (val == double.MinValue)
				{
					return 0;
				}
				else
				{
					return val;
				}
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the background value at the specified position. The background value is determined by the media used as the background for the grid.";
			}

			public string getHelpString()
			{
				return "grid.backgroundAt(x, y)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.backgroundat";
			}
		}

		/// <summary>
		/// Coordinates are truncated and passed to getReceptorAtPoint, which returns null off the
		/// grid. A cell without a receptor yields -1.
		/// </summary>
		private class FixturePosAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public FixturePosAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					return receptor.Attribute.Fixture.Position;
				}
				else
				{
					return -1; // Signal an error (no valid pos)
				}
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the fixture position, as set in the fixture patch, of the attribute at the specified position. Return -1 if no attribute.";
			}

			public string getHelpString()
			{
				return "grid.fixturePosAt(x, y)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.fixtureposat";
			}
		}
		/// <summary>
		/// Returns the attribute's last computed value, or 0 when the cell has no receptor, so an
		/// empty cell cannot be told apart from a real zero.
		/// </summary>
		private class AttributeValueAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public AttributeValueAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					return receptor.Attribute.Value;
				}
				else
				{
					return 0; // Signal an error (no valid pos)
				}
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the computed value (latest value sent via DMX or other output method) of the attribute at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.attributeValueAt(x, y)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.attributevalueat";
			}
		}
		/// <summary>
		/// grid.background(mediaId, component) converts the 1-based media id to a slot index and
		/// the 1-based component to an OutputType. grid.background(2, 1) selects slot 1 with
		/// OutputType 0, and components outside 1..3 fall back to intensities. Background is
		/// replaced only when the slot or type differs, because its setter rebuilds the background
		/// computer each time.
		/// </summary>
		private class SetGridBackgroundFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public SetGridBackgroundFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double mediaId)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double mediaId, double component)
			{
				MediaSlot slot = m_simulation.Console.MediaManager.getSlot((int)mediaId-1);
				component--;
				MediaSlotOutput.OutputType outputType = component >= 0 && component < 3 ? (MediaSlotOutput.OutputType)component : MediaSlotOutput.OutputType.intensities;

				if(slot != m_simulation.Background?.Slot || m_simulation.Background?.OutputType != outputType){
					m_simulation.Background = new GridBackground(slot, outputType);
				}

				return 0;
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Set the grid background to the specified media (1 is the 1st media) and component (1: hues, 2: saturations, 3: intensities)";
			}

			public string getHelpString()
			{
				return "grid.background(mediaId, componentId)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.background";
			}
		}

		/// <summary>
		/// Percent is clamped to 0..100 and passed to hueAt as 0..1. Dividing by 3.6 maps a 0..360
		/// hue onto 0..100, so 180 returns 50. Returns 0 without a receptor or a SuperColor.
		/// </summary>
		private class ColorHueAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public ColorHueAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double x, double y, double percent)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					SuperColor sc;
					if ((sc = receptor.SuperColor) != null)
					{
						double hue = sc.hueAt(Constants.restrainValue(percent, 0, 100) / 100);
						return hue / 3.6;
					}
				}
				return 0; // Signal an error
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the hue of the gradient at the percent value linked to the attribute at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.colorGradient.hue(x, y, percent)";
			}

			public int getNbArgs()
			{
				return 3;
			}

			public string getSymbol()
			{
				return "grid.colorgradient.hue";
			}
		}

		/// <summary>
		/// Percent is clamped and converted to 0..1 the same way as for hue. The saturation is
		/// scaled by 100, so 0.4 returns 40.
		/// </summary>
		private class ColorSaturationAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public ColorSaturationAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double x, double y, double percent)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					SuperColor sc;
					if ((sc = receptor.SuperColor) != null)
					{
						double sat = sc.saturationAt(Constants.restrainValue(percent, 0, 100) / 100);
						return sat * 100;
					}
				}
				return 0;
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the saturation of the gradient at the percent value linked to the attribute at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.colorGradient.saturation(x, y, percent)";
			}

			public int getNbArgs()
			{
				return 3;
			}

			public string getSymbol()
			{
				return "grid.colorgradient.saturation";
			}
		}

		/// <summary>
		/// Same lookup as the saturation function, with intensityAt scaled by 100.
		/// </summary>
		private class ColorIntensityAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public ColorIntensityAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double x, double y, double percent)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					SuperColor sc;
					if ((sc = receptor.SuperColor) != null)
					{
						double intensity = sc.intensityAt(Constants.restrainValue(percent, 0, 100) / 100);
						return intensity * 100;
					}
				}
				return 0;
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the intensity of the gradient at the percent value linked to the attribute at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.colorGradient.intensity(x, y, percent)";
			}

			public int getNbArgs()
			{
				return 3;
			}

			public string getSymbol()
			{
				return "grid.colorgradient.intensity";
			}
		}

		/// <summary>
		/// The three-argument grid.colorgradient(x, y, index) returns colorPosition(index) as a
		/// percent. ColorCountAtFunction registers the same symbol with two arguments.
		/// </summary>
		private class ColorIndexPercentAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public ColorIndexPercentAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double x, double y, double colorIndex)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					SuperColor sc;
					if ((sc = receptor.SuperColor) != null)
					{
						return sc.colorPosition((int)colorIndex) * 100;
					}
				}
				return 0; // Signal an error
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Get the percent to get the Nth colors of the gradient linked to the attribute at the specified position. Return the number of colors when no index is specified.";
			}

			public string getHelpString()
			{
				return "grid.colorGradient(x, y, [colorIndex])";
			}

			public int getNbArgs()
			{
				return 3;
			}

			public string getSymbol()
			{
				return "grid.colorgradient";
			}
		}

		/// <summary>
		/// The two-argument grid.colorgradient(x, y) returns the number of colors in the receptor's
		/// SuperColor, or 0 when there is none.
		/// </summary>
		private class ColorCountAtFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 0;
			}
			public ColorCountAtFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				Receptor receptor = m_simulation.getReceptorAtPoint((int)x, (int)y);
				if (receptor != null)
				{
					SuperColor sc;
					if ((sc = receptor.SuperColor) != null)
					{
						return sc.Colors.Length;
					}
				}
				return 0; // Signal an error
			}

			public double evaluate3(double x, double y, double colorIndex)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Return the number of colors.";
			}

			public string getHelpString()
			{
				return "grid.colorGradient(x, y)";
			}

			public int getNbArgs()
			{
				return 2;
			}

			public string getSymbol()
			{
				return "grid.colorgradient";
			}
		}

		/// <summary>
		/// Picks the output range of the attribute at (x, y) whose color best matches hue,
		/// saturation and intensity given in percent. Five arguments arrive through
		/// evaluate(pArgs), since the interface has no five-argument overload.
		/// </summary>
		private class BestPresetForColorFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 1;
			}
			public BestPresetForColorFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				return evaluate5((double)pArgs.GetValue(0), (double)pArgs.GetValue(1), (double)pArgs.GetValue(2), (double)pArgs.GetValue(3), (double)pArgs.GetValue(4));
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate2(double x, double y)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double x, double y, double hue)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double x, double y, double hue, double saturation)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			private double evaluate5(double x, double y, double hue, double saturation, double intensity)
			{
                Fixtures.OutputRangeEvaluator eval = m_simulation.getReceptorAtPoint((int)x, (int)y)?.Attribute.OutputRangeEvaluator;
                // Low saturation or high intensity switches to matching grey presets only; for
                // example saturation 10 or intensity 90 counts as white.
                bool isWhite = saturation < 15 || intensity > 85;

                if (eval != null)
				{
					// Converts the hue from percent to degrees and wraps it into 0..360, so 110%
					// becomes 396 and then 36, and -10% becomes -36 and then 324.
					hue = hue * 3.6;
					hue %= 360;
					if (hue < 0)
					{
						hue += 360;
					}
					if (hue > 360)
					{
						hue -= 360;
					}
	                LE.Model.Color.RGB hueRgb = new LE.Model.Color.RGB();
                	// The reference color is the hue at full saturation and 0.5 lightness, so the
                	// saturation and intensity arguments only decide between the white and color
                	// paths.
                	LE.Model.Color.ColorConverter.HSL2RGB(new LE.Model.Color.HSL((float)hue, 1, .5f), hueRgb);
                    double bestDistance = double.MaxValue;
                    Fixtures.OutputRange bestRange = null;

					foreach (Fixtures.OutputRange range in eval.Ranges)
					{
                        // Ignore ranges using alpha
                        if (range.Color.A < 255)
                        {
                            continue;
                        }
                        // Among grey ranges (R = G = B), the smallest 255 - R wins, so the
                        // brightest grey is chosen.
                        if (isWhite)
                        {
                            // Must a white preset and brighter than previous one
                            if (range.Color.R == range.Color.G && range.Color.G == range.Color.B)
                            {
                                double d = 255 - range.Color.R;
                                if (d < bestDistance)
                                {
                                    bestDistance = d;
                                    bestRange = range;
                                }
                            }
                        }
                        else
                        {
                            // Squaring the summed channel differences does not change which range
                            // is closest; the first range with the smallest distance wins.
                            double rangeDist = Math.Pow(Math.Abs(hueRgb.Red - range.Color.R) + Math.Abs(hueRgb.Green - range.Color.G) + Math.Abs(hueRgb.Blue - range.Color.B), 2);
                            if (rangeDist < bestDistance)
                            {
                                bestDistance = rangeDist;
                                bestRange = range;
                            }
                        }
                    }

                    // Returns the chosen range's Min, or 0 when no range qualified.
                    return bestRange?.Min ?? 0;
				}
				return 0; // Signal an error
			}

			public string getDescription()
			{
				return "Get the percent of the preset with the closest color. Hue, sat and int all 0%-100%. Use the presets of the attribute at the specified position.";
			}

			public string getHelpString()
			{
				return "grid.bestPresetColorMatch(x, y, hue, saturation, intensity)";
			}

			public int getNbArgs()
			{
				return 5;
			}

			public string getSymbol()
			{
				return "grid.bestpresetcolormatch";
			}
		}
		/// <summary>
		/// xtopercent(x) maps x from 0..Width-1 onto the percent range via
		/// Constants.scaleToPercentRange.
		/// </summary>
		private class ConvertXToPercentFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 1;
			}
			public ConvertXToPercentFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				return Constants.scaleToPercentRange(arg, 0, m_simulation.Width - 1);
			}

			public double evaluate2(double value, double delay)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Convert absolute x position to percent.";
			}

			public string getHelpString()
			{
				return "xToPercent(x)";
			}

			public int getNbArgs()
			{
				return 1;
			}

			public string getSymbol()
			{
				return "xtopercent";
			}
		}
		/// <summary>
		/// ytopercent(y) does the same for y over 0..Height-1.
		/// </summary>
		private class ConvertYToPercentFunction : MTPARSERCOMLib.IMTFunction, IGridFunction
		{
			private GridSimulation m_simulation;
			public int isConstant()
			{
				return 1;
			}
			public ConvertYToPercentFunction(GridSimulation simulation)
			{
				m_simulation = simulation;
			}
			public void setGrid(GridSimulation simulation)
			{
				m_simulation = simulation;
			}

			public double evaluate(System.Array pArgs)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate0()
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate1(double arg)
			{
				return Constants.scaleToPercentRange(arg, 0, m_simulation.Height - 1);
			}

			public double evaluate2(double value, double delay)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate3(double arg, double arg2, double arg3)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public double evaluate4(double arg, double arg2, double arg3, double arg4)
			{
				throw new System.Exception("The method or operation is not implemented.");
			}

			public string getDescription()
			{
				return "Convert absolute y position to percent";
			}

			public string getHelpString()
			{
				return "yToPercent(y)";
			}

			public int getNbArgs()
			{
				return 1;
			}

			public string getSymbol()
			{
				return "ytopercent";
			}
		}
		#endregion
		#region Error
		/// <summary>
		/// Thrown by the add methods when the inserter finds no free cell.
		/// </summary>
		public class GridFullException : System.Exception
		{
			public GridFullException() : base("Unable to add more item on the grid. It is full!")
			{
			}
		}
		#endregion
		#region Simulation upgrade
		/// <summary>
		/// The background media is sampled only while the grid is activated, but every emitter
		/// simulation is pre-evaluated on each call.
		/// </summary>
		public void preEvaluate()
		{
			if (m_activation > 0)
			{
				updateBackgroundData();
			}
			foreach (EmitterSimulation sim in m_emitterSimulations)
			{
				sim.preEvaluate();
			}
		}
		/// <summary>
		/// Compute values but not visible yet
		/// </summary>
		public void evaluate(double parentActivation, double parentTimeInc, double parentTimeMultiplier)
		{
			// Compute before anything
			m_timeIncParentFct.Value = parentTimeInc;
			m_speedParentFct.Value = parentTimeMultiplier;
			// Frames per second divided by the parent speed; for example 40 fps at 2x gives 20.
			m_fpsOnSpeedParentFct.Value = m_console.SimulationFramesPerSecond / parentTimeMultiplier;
            m_fadeInTime.Value = FadeInDelay;
			m_fadeOutTime.Value = FadeOutDelay;

			m_activationFormula.evaluate();
			m_timeMultiplierFormula.evaluate();

			// The 0..100 formula value becomes a 0..1 fraction, so a parent activation of 0.8 with
			// a formula value of 50 gives 0.4.
			m_activation = parentActivation * Constants.scaleFromPercentRange(m_activationFormula.Value, 0, 1);
			double mappedTimeMultiplier = Constants.scale(m_timeMultiplierFormula.Value, m_timeMultiplierFormula.Minimum, m_timeMultiplierFormula.Maximum, 0, 5);
			m_timeMultiplier = parentTimeMultiplier * mappedTimeMultiplier;
			double timeInc = parentTimeInc * mappedTimeMultiplier;
			// This grid's own time increment, speed and fps-on-speed go into the wrappers that
			// every other formula of this grid reads.
			m_timeIncFct.Value = timeInc;
			m_speedFct.Value = m_timeMultiplier;
			m_fpsOnSpeedFct.Value = m_console.SimulationFramesPerSecond / m_timeMultiplier;

			if (m_activation > 0)
			{
				// An active grid with a time increment of zero, for example at speed 0, counts as
				// paused: nothing is recomputed and the current buffer stays on display.
				if (timeInc > 0)
				{
					setIsActive(true, false);
					// Compute emitters' pos
					evaluateEmitters();
				}
				else
				{
					setIsActive(false, true);
					// Freeze everything (no recompute)
				}
			}
			// Don't compute but put back to zero
			else
			{
				evaluateAsNotActivated();
			}
		}
		/// <summary>
		/// Show the computed values
		/// </summary>
		public void commitToAttributes()
		{
			if (m_activation > 0)
			{
				evaluateReceptors();
			}
		}
		/// <summary>
		/// Runs once per transition to inactive, because setIsActive clears m_wasActive. It
		/// replaces the result buffer, which drops its history, marks every cell empty and releases
		/// all receptors.
		/// </summary>
		public void evaluateAsNotActivated()
		{
			if (m_wasActive)
			{
				setIsActive(false, false);
				m_resultBuffer.onDelete();
				m_resultBuffer = new GridSimulationResultBuffer(m_width, m_height);
				evaluateEmittersAsNotActivated();
				evaluateReceptorsAsNotActivated();
			}
		}
		/// <summary>
		/// Forwards the formula to every emitter simulation under the console lock, so simulations
		/// added later do not receive it.
		/// </summary>
		public void registerExternalFormula(LE.Model.IFormula formula)
		{
			lock (m_console.LockObject)
			{
				foreach (var sim in m_emitterSimulations)
				{
					sim.registerExternalFormula(formula);
				}
			}
		}
		public void unregisterExternalFormula(LE.Model.IFormula formula)
		{
			lock (m_console.LockObject)
			{
				foreach (var sim in m_emitterSimulations)
				{
					sim.unregisterExternalFormula(formula);
				}
			}
		}
		#endregion

		/// <summary>
		/// Unsubscribes from the receptor, clears its cell and removes it from the list without
		/// raising an event, so that callers can raise one ReceptorsDeleted for a whole batch.
		/// </summary>
		private void rawDeleteReceptor(Receptor receptor)
		{
			if (receptor == null)
			{
				return;
			}

			receptor.PreviewPositionChanged -= receptor_PreviewPositionChanged;
			receptor.PositionChanged -= receptor_PositionChanged;

			// onDelete before resetting its position, to avoid checks on grid dimensions
			if (receptor.Position.X < Width && receptor.Position.Y < Height)
			{
				m_receptorGrid[receptor.Position.Y, receptor.Position.X] = null;
			}
			lock (m_receptors)
			{
				m_receptors.Remove(receptor);
			}
		}
		// the gui need to refresh itself after a move. Force using gui functions here
		private void fireReceptorsDeleted(Receptor receptor)
		{
			if (ReceptorsDeleted != null) { ReceptorsDeleted(new Receptor[] { receptor }); }
		}
		// the gui need to refresh itself after a move. Force using gui functions here
		private void fireReceptorsDeleted(System.Collections.Generic.IEnumerable<Receptor> receptors)
		{
			if (ReceptorsDeleted != null) { ReceptorsDeleted(receptors); }
		}

		/// <summary>
		/// Add an receptor to the simulation at the specified location. If the location is not free, the receptor will be moved 
		/// as close as possible to the specified position.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public Receptor addReceptor(int x, int y, LE.Model.Fixtures.Attribute attribute)
		{
			Receptor receptor = null;
			lock (m_console.LockObject)
			{
				// Get closest free position
				LE.Model.IntPoint newPos = m_receptorInserter.findFreePositionNear(x, y);
				x = newPos.X;
				y = newPos.Y;
				if (x == -1)
				{
					throw new GridFullException();
				}
				receptor = MasterReceptor.createMasterFromAttribute(this, attribute);
				receptor.Position = new LE.Model.IntPoint(x, y);
				m_receptorGrid[y, x] = receptor;
				lock (m_receptors)
				{
					m_receptors.Add(receptor);
				}

				receptor.PreviewPositionChanged += receptor_PreviewPositionChanged;
				receptor.PositionChanged += receptor_PositionChanged;
			}
			if (ReceptorAdded != null) { ReceptorAdded(receptor); }
			return receptor;
		}

		/// <summary>
		/// With relink set, only receptors whose relinkToAttribute succeeds are added. Each added
		/// receptor still raises its own ReceptorAdded while the console lock is held.
		/// </summary>
		public void addReceptors(System.Collections.Generic.IEnumerable<Receptor> receptors, bool relink = false)
		{
			lock (m_console.LockObject)
			{
				foreach (var receptor in receptors)
				{
					if (relink)
					{
						if (receptor.relinkToAttribute(Console.Registrar))
						{
							addReceptor(receptor);
						}
					}
					else
					{
						addReceptor(receptor);
					}
				}
			}
		}
		/// <summary>
		/// Places an existing receptor. Its stored position is clamped into the grid first and the
		/// nearest free cell is then taken.
		/// </summary>
		public void addReceptor(Receptor receptor)
		{
			// Pass it on the children
			int x = (int)LE.Model.Constants.restrainValue(receptor.Position.X, 0, Width - 1);
			int y = (int)LE.Model.Constants.restrainValue(receptor.Position.Y, 0, Height - 1);

			lock (m_console.LockObject)
			{
				// Get closest free position
				LE.Model.IntPoint newPos = m_receptorInserter.findFreePositionNear(x, y);
				x = newPos.X;
				y = newPos.Y;
				if (x == -1)
				{
					throw new GridFullException();
				}
				// Position is assigned before subscribing to PositionChanged, so this placement
				// does not run receptor_PositionChanged.
				receptor.Position = newPos;
				m_receptorGrid[y, x] = receptor;
				lock (m_receptors)
				{
					m_receptors.Add(receptor);
				}

				receptor.PreviewPositionChanged += receptor_PreviewPositionChanged;
				receptor.PositionChanged += receptor_PositionChanged;
			}
			if (ReceptorAdded != null) { ReceptorAdded(receptor); }
		}

		public void deleteReceptor(Receptor receptor)
		{
			if (receptor == null)
			{
				return;
			}
			lock (m_console.LockObject)
			{
				rawDeleteReceptor(receptor);
			}
			fireReceptorsDeleted(receptor);
		}
		/// <summary>
		/// Removes every receptor under one lock and raises a single ReceptorsDeleted for the whole
		/// set.
		/// </summary>
		public void deleteReceptors(System.Collections.Generic.IEnumerable<Receptor> receptors)
		{
			lock (m_console.LockObject)
			{
				foreach (Receptor receptor in receptors)
				{
					rawDeleteReceptor(receptor);
				}
			}
			fireReceptorsDeleted(receptors);
		}
		/// <summary>
		/// Moves a batch in two phases: all old cells are cleared before any target is checked, so
		/// receptors can shift onto each other's old cells. For example, A at (1,0) to (2,0) and B
		/// at (2,0) to (3,0) succeeds. If a receptor outside the batch holds a target, every cell
		/// is restored and a ValidationException is thrown.
		/// </summary>
		public void moveReceptors(System.Collections.Generic.List<Receptor> receptors, System.Collections.Generic.List<LE.Model.IntPoint> newPositions)
		{
			if (receptors.Count != newPositions.Count)
			{
				throw new System.Exception("There must be the same number of receptors as new positions");
			}
			lock (m_console.LockObject)
			{
				// Remove all from their old spot
				foreach (Receptor receptor in receptors)
				{
					m_receptorGrid[receptor.Position.Y, receptor.Position.X] = null;
				}

				// Check if any position is not empty
				bool areAllPosEmpty = true;
				foreach (LE.Model.IntPoint newPosition in newPositions) {
					if(m_receptorGrid[newPosition.Y, newPosition.X]!=null)
					{
						areAllPosEmpty = false;
						break;
					}
				}

				// Abort everything, draw back to original grid
				if (!areAllPosEmpty)
				{
					foreach (Receptor receptor in receptors)
					{
						m_receptorGrid[receptor.Position.Y, receptor.Position.X] = receptor;
					}
					throw new LE.Model.ValidationException("Cannot move receptors. Some new position isn't free.", "");
				}
				else
				{ 
					// All free, proceed with individual change without affecting the grid content 
					int i = 0;
					foreach (Receptor receptor in receptors)
					{
						LE.Model.IntPoint newPos = newPositions[i];
						m_receptorGrid[newPos.Y, newPos.X] = receptor;
						// rawSetPosition is used because the grid cells are already updated here,
						// and a single ReceptorsMoved is raised for the batch afterwards.
						receptor.rawSetPosition(newPos);
						i++;
					}
				}
			}

			if (ReceptorsMoved != null) { ReceptorsMoved(receptors); }
		}
		public bool isEmitterAt(int x, int y)
		{
			if (x < 0 || x >= Width || y < 0 || y >= Height)
			{
				return false;
			}
			return m_emitterSimulationGrid[y, x] != null;
		}
		public bool isReceptorAt(int x, int y)
		{
			if (x < 0 || x >= m_width || y < 0 || y >= m_height)
			{
				return false;
			}
			return m_receptorGrid[y, x] != null;
		}
		public Emitter getEmitterAtPoint(int x, int y)
		{
			if (x < 0 || x >= m_width || y < 0 || y >= m_height)
			{
				return null;
			}
			EmitterSimulation indEmitter = m_emitterSimulationGrid[y, x];
			if (indEmitter != null)
			{
				return indEmitter.Emitter;
			}
			return null;
		}
		public Receptor getReceptorAtPoint(int x, int y)
		{
			if (x < 0 || x >= m_width || y < 0 || y >= m_height)
			{
				return null;
			}
			return m_receptorGrid[y, x];
		}
		/// <summary>
		/// Built row by row from the receptor grid, so the order follows cell position rather than
		/// the order of m_receptors.
		/// </summary>
		public System.Collections.Generic.List<LE.Model.Fixtures.Attribute> Attributes
		{
			get
			{
				System.Collections.Generic.List<LE.Model.Fixtures.Attribute> attributes = new List<LE.Model.Fixtures.Attribute>();
				for (int y = 0; y < m_height; y++)
				{
					for (int x = 0; x < m_width; x++)
					{
						if (m_receptorGrid[y, x] != null)
						{
							attributes.Add(m_receptorGrid[y, x].Attribute);
						}
					}
				}
				return attributes;
			}
		}
		public int Width
		{
			get { return m_width; }
		}
		public int Height
		{
			get { return m_height; }
		}
		/// <summary>
		/// The buffer swapped in by the last evaluate or reset; it is null after onDelete.
		/// </summary>
		public double[,] Values
		{
			get { return m_currentBufferValues; }
		}
		public double getBackgroundValueAt(int x, int y)
		{
			return m_backgroundComputer != null ? m_backgroundComputer.getValueAt(x, y) : 0;
		}
		/// <summary>
		/// Every assignment rebuilds the background computer, including assigning null, which
		/// disposes it. The setter then raises BackgroundChange.
		/// </summary>
		public GridBackground Background
		{
			get
			{
				return m_background;
			}
			set
			{
				m_background = value;
				updateBackgroundComputer();
				if (BackgroundChange != null) { BackgroundChange(this); }
			}
		}
		public bool IsNotesVisible
        {
			get { return m_isNotesVisible; }
			set
			{
				m_isNotesVisible = value;
				IsNotesVisibleChanged?.Invoke(this, new EventArgs());
			}
        }
		public event EventHandler IsNotesVisibleChanged;

		public event EventHandler<GridNote> NoteAdded;
		public event EventHandler<GridNote> NoteDeleted;
		public List<GridNote> Notes { get { return m_notes; } }
        public void addNote(GridNote note)
		{
			m_notes.Add(note);
			NoteAdded?.Invoke(this, note);
		}
		public void deleteNote(GridNote note)
		{
			m_notes.Remove(note);
			NoteDeleted?.Invoke(this,note);
		}
		#region ActivableItem Membres

		string m_activableId = "";

		/// <summary>
		/// A before-change handler can veto the new id by returning false or rewrite it through
		/// ref. The equality check runs after the handler, so a rewritten value equal to the
		/// current id changes nothing.
		/// </summary>
		public string ActivableId
		{
			get
			{
				return m_activableId;
			}
			set
			{
				if (ActivableBeforeIdChange != null)
					if (!ActivableBeforeIdChange(this, m_activableId, ref value))
						return;
				if (m_activableId == value)
					return;
				m_activableId = value;
				if (ActivableIdChanged != null)
					ActivableIdChanged(this);
			}
		}
		public event ActivableItemDef.ActivableBeforeIdChangeHandler ActivableBeforeIdChange;
		public event ActivableItemDef.ActivableIdChangedHandler ActivableIdChanged;
		#endregion

		/// <summary>
		/// Each emitter simulation writes into the result buffer. The background is then copied or
		/// added, the fades or a direct copy fill the temp buffer, the history position advances,
		/// and the buffers swap so that the new frame becomes Values.
		/// </summary>
		private void evaluateEmitters()
		{
			foreach (EmitterSimulation es in m_emitterSimulations)
			{
				es.evaluate(m_resultBuffer, m_timeMultiplier);
			}

			// With both fade modes set to none, values skip the per-cell fade formulas and are
			// copied straight across.
			bool isDirectCopy = m_fadeInMode == EFadeMode.none && m_fadeOutMode == EFadeMode.none;
			bool didNotAddBeforeCopy = false;
			if (m_backgroundComputer != null)
			{
				// With no emitters, the background either writes straight into the temp buffer
				// (direct copy) or into the result buffer so the fades can still apply. With
				// emitters present, it is added on top of their output.
				if (m_emitterSimulations.Count == 0)
				{
					if (isDirectCopy)
					{
						// A true return means the background already filled the temp buffer, so
						// both the result-buffer copy and the history increment are skipped.
						didNotAddBeforeCopy = m_backgroundComputer.copyToGridValues(m_tempBufferValues);
					}
					else
					{
						m_backgroundComputer.copyToResultBuffer(m_resultBuffer);
					}
				}
				else
				{
					m_backgroundComputer.addToResultBuffer(m_resultBuffer);
				}
			}

			// Compute the fade for the current datas (including history)
			if (isDirectCopy)
			{
				if (!didNotAddBeforeCopy)
				{
					m_resultBuffer.copyBufferTo(m_tempBufferValues);
				}
			}
			else
			{
				fillTempBufferWithResultsAndFades();
			}

			// Inc pos because the above only matter on positions >= 0
			// If none were written by an emitter or background, always decrement hists thanks to the fades
			if (!didNotAddBeforeCopy)
			{
				m_resultBuffer.incHistoryPos();
			}

			swapBuffers();
		}

		/// <summary>
		/// Seconds of fade per simulation frame, scaled by the console's frame multiplier; for
		/// example 40 fps at multiplier 1 gives 0.025.
		/// </summary>
		public double ReceptorFadePosInc
		{
			get
			{
				return 1 / m_console.SimulationFramesPerSecond * m_console.SimulationFramesPerSecondMultiplier;
			}
		}

		/// <summary>
		/// Compute the fade for the current datas (including history)
		/// </summary>
		private void fillTempBufferWithResultsAndFades()
		{
			double fadeSpeedMultiplier = m_timeMultiplier;
			double fadeoutLerpStep = m_fadeOutDelay > 0 ? fadeSpeedMultiplier / m_console.SimulationFramesPerSecond / m_fadeOutDelay : 0;
			double fadeinLerpStep = m_fadeInDelay > 0 ? fadeSpeedMultiplier / m_console.SimulationFramesPerSecond / m_fadeInDelay : 0;
			double val;
			int width = m_width;
			int height = m_height;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					val = m_resultBuffer.getCurrentValue(x, y);
					// double.MinValue marks a cell no source wrote this frame. An active fade-out
					// keeps fading it from 0; otherwise the cell stays empty and an active fade-in
					// is stepped toward 0.
					if (val == double.MinValue)
					{
						if (m_fadeoutFormulas != null && m_fadeoutFormulas[y, x].IsActive)
						{
							val = 0;
						}
						else
						{
							m_tempBufferValues[y, x] = double.MinValue;
							if (m_fadeinFormulas != null && m_fadeinFormulas[y, x].IsActive)
							{
								// Update the fadein formula so it will be be back up at 0 when getting a value
								m_fadeinFormulas[y, x].evaluate(fadeinLerpStep, 0);
							}
							continue;
						}
					}

					// Fade in
					double val1 = Constants.restrainValue(val, 0, 100);
					double val2 = m_fadeinFormulas != null ? m_fadeinFormulas[y, x].evaluate(fadeinLerpStep, val1) : val1;

					// Fade out
					double val3 = m_fadeoutFormulas != null ? m_fadeoutFormulas[y, x].evaluate(fadeoutLerpStep, val2) : val2;

					// A negative raw value is written unchanged, bypassing the fade result,
					// although both fade formulas were still stepped with the clamped value.
					if (val >= 0)
					{
						m_tempBufferValues[y, x] = val3;
					}
					else
					{
						m_tempBufferValues[y, x] = val;
					}
				}
			}
		}

		/// <summary>
		/// With three buffers, an index of 0 moves to current 1 and temp 2, then to current 2 and
		/// temp 0, and so on.
		/// </summary>
		private void swapBuffers()
		{
			m_curBufferIndex = (m_curBufferIndex + 1) % m_buffers.Count;
			int tempindex = (m_curBufferIndex + 1) % m_buffers.Count;
			m_currentBufferValues = m_buffers[m_curBufferIndex];
			m_tempBufferValues = m_buffers[tempindex];
		}
		/// <summary>
		/// Cells with a receptor and a value are evaluated with the activation, activation order
		/// and priority. Empty cells release their receptor with evaluateAsNotActivated(false),
		/// unlike the full deactivation path, which passes true.
		/// </summary>
		private void evaluateReceptors()
		{
			byte priority = m_priority;
			double receptorValue;
			int height = m_height;
			int width = m_width;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					Receptor receptor = m_receptorGrid[y, x];
					if (receptor != null)
					{
						receptorValue = m_currentBufferValues[y, x];
						if (receptorValue != double.MinValue)
						{
							receptor.evaluate(receptorValue, m_activation, m_activationOrder, priority);
						}
						else
						{
							receptor.evaluateAsNotActivated(false);
						}
					}
				}
			}
		}
		private void evaluateReceptorsAsNotActivated()
		{
			foreach (Receptor receptor in m_receptors)
			{
				receptor.evaluateAsNotActivated(true);
			}
		}
		/// <summary>
		/// Raises GroupChange with the current group as the old group, because the group itself
		/// stays the same; only its parent changed.
		/// </summary>
		private void m_group_ParentChange(GridGroup group, GridGroup newParent)
		{
			if (GroupChange != null) { GroupChange(this, m_group); }
		}

		#region Master events
		public void suspendLinkToMasterDuringUpdate()
		{
			unregisterToMasterEvents();
		}
		/// <summary>
		/// Unregistering first means a call without a prior suspend still leaves exactly one
		/// subscription per master event.
		/// </summary>
		public void resumeLinkToMasterAfterUpdate()
		{
			unregisterToMasterEvents();
			registerToMasterEvents();
		}
		private void registerToMasterEvents()
		{
			m_master.ReceptorAdded += m_master_ReceptorAdded;
			m_master.ReceptorsDeleted += m_master_ReceptorDeleted;
			m_master.ReceptorPositionChanged += m_master_ReceptorPositionChanged;
			m_master.ReceptorsMoved += m_master_ReceptorsMoved;
		}

		private void unregisterToMasterEvents()
		{
			m_master.ReceptorAdded -= m_master_ReceptorAdded;
			m_master.ReceptorsDeleted -= m_master_ReceptorDeleted;
			m_master.ReceptorPositionChanged -= m_master_ReceptorPositionChanged;
			m_master.ReceptorsMoved -= m_master_ReceptorsMoved;
		}
		#endregion
		/// <summary>
		/// Find receptor in same position, or search for a linked attribute using id in the whole grid
		/// </summary>
		/// <param name="receptor"></param>
		/// <returns></returns>
		private Receptor getLinkedReceptor(Receptor receptor)
		{
			// Most of the time, the receptor will be at the same position on this grid
			if (this.getReceptorAtPoint(receptor.Position.X, receptor.Position.Y)?.isLinkedTo(receptor) ?? false)
			{
				return this.getReceptorAtPoint(receptor.Position.X, receptor.Position.Y);
			}
			// If not, search the list (slower)
			else
			{
				return m_receptors.FirstOrDefault(x => x.isLinkedTo(receptor));
			}
		}
		/// <summary>
		/// Moves the receptors linked to the master's moved receptors to the master's new
		/// positions. A ValidationException from moveReceptors propagates back to the code that
		/// raised the master's event.
		/// </summary>
		private void m_master_ReceptorsMoved(System.Collections.Generic.List<Receptor> receptors)
		{
			System.Collections.Generic.List<LE.Model.IntPoint> newPositions = new List<LE.Model.IntPoint>();
			System.Collections.Generic.List<Receptor> movedRcptrs = new List<Receptor>();
			foreach (Receptor receptor in receptors)
			{
				Receptor linked = getLinkedReceptor(receptor);
				if (linked != null)
				{
					movedRcptrs.Add(linked);
					newPositions.Add(receptor.Position);
				}
			}
			moveReceptors(movedRcptrs, newPositions);
		}

		/// <summary>
		/// Forwards the change to the linked receptor's firePositionChanged, with the master's new
		/// and old values.
		/// </summary>
		private void m_master_ReceptorPositionChanged(Receptor receptor, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue)
		{
			Receptor linked = getLinkedReceptor(receptor);
			if (linked != null)
			{
				linked.firePositionChanged(newValue, oldValue);
			}
		}

		/// <summary>
		/// Receptors with no linked counterpart on this grid are dropped before the batch delete.
		/// </summary>
		private void m_master_ReceptorDeleted(System.Collections.Generic.IEnumerable<Receptor> receptors)
		{
			deleteReceptors(receptors.Select((r) => getLinkedReceptor(r)).Where((r) => r != null).ToList());
		}

		/// <summary>
		/// The linked receptor goes through addReceptor, so it takes the nearest free cell if the
		/// master's position is taken here.
		/// </summary>
		private void m_master_ReceptorAdded(Receptor receptor)
		{
			addReceptor(LinkedReceptor.createLinkedFromMaster(this, receptor));
		}

		#region EmitterPositionChangeController Membres

		/// <summary>
		/// Called before an emitter moves; newPos is ref, so any adjusted cell goes back to the
		/// caller. Outside evaluate, the move is refused under the console lock if another emitter
		/// holds the target.
		/// </summary>
		bool EmitterPositionChangeController.trySetEmitterPosition(Emitter emitter, ref LE.Model.IntPoint newPos, bool isInEvaluate)
		{
			// In evaluate, we don't want to lock but the threads assignments are not different a lot to really lock it long.
			// Not locking (for now) as locking is EXTREMELY slow (50-75ms under stress at 1000% speed). 
			if (isInEvaluate)
			{
				Emitter otherEmitter = getEmitterAtPoint(newPos.X, newPos.Y);

				// If something is at the new pos, we want to find another one in the same direction
				if (otherEmitter != null && otherEmitter != emitter)
				{
					// dx and dy point from the blocked target back toward the emitter. For an
					// emitter at (5,5) blocked at (7,5), dx is -1 and dy is 0, so the search tries
					// (6,5).
					int dx = Math.Sign(emitter.Position.X - newPos.X);
					int dy = Math.Sign(emitter.Position.Y - newPos.Y);
					if (!findFreeEmitterPosition(emitter, newPos, dx, dy, out newPos))
					{
						return false;
					}
				}
				setEmitterPosition(emitter, newPos, emitter.Position);
				return true;
			}
			else
			{
				lock (m_console.LockObject)
				{
					Emitter otherEmitter = getEmitterAtPoint(newPos.X, newPos.Y);
					if (otherEmitter != null && otherEmitter != emitter)
					{
						return false;
					}
					setEmitterPosition(emitter, newPos, emitter.Position);
				}
				return true;
			}
		}
		/// <summary>
		/// Steps from start by (dx, dy), but only on the axes where the emitter's current
		/// coordinate has not yet been reached, and clamps to the grid. The emitter's own cell
		/// counts as free. If neither coordinate changes in a step, the search stops and returns
		/// false.
		/// </summary>
		private bool findFreeEmitterPosition(Emitter emitter, LE.Model.IntPoint start, int dx, int dy, out LE.Model.IntPoint newPos)
		{
			int x = start.X;
			int y = start.Y;
			int prevX = x;
			int prevY = y;
			Emitter otherEmitter = null;
			bool found = false;
			do
			{
				if (x != emitter.Position.X)
				{
					x = (int)Constants.restrainValue(x + dx, 0, Width - 1);
				}
				if (y != emitter.Position.Y)
				{
					y = (int)Constants.restrainValue(y + dy, 0, Height - 1);
				}
				if (prevX == x && prevY == y)
				{
					// None has worked because x,y are the same as prevX,prevY, stop it.
					break;
				}
				otherEmitter = getEmitterAtPoint(x, y);
				prevX = x;
				prevY = y;
				found = otherEmitter == null || otherEmitter == emitter;
			}
			while (!found);

			newPos = new LE.Model.IntPoint(x, y);
			return found;
		}
		/// <summary>
		/// Moves the simulation entry only when the old cell holds this emitter's simulation; the
		/// emitter's own Position is updated by the caller.
		/// </summary>
		private void setEmitterPosition(Emitter emitter, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue)
		{
			EmitterSimulation indEval = m_emitterSimulationGrid[oldValue.Y, oldValue.X];
			if (indEval != null)
			{
				if (indEval.Emitter == emitter)
				{
					m_emitterSimulationGrid[oldValue.Y, oldValue.X] = null;
					m_emitterSimulationGrid[newValue.Y, newValue.X] = indEval;
				}
			}
		}
		#endregion

		#region Receptor events
		/// <summary>
		/// Keeps m_receptorGrid in step when a receptor changes its own position. It throws if the
		/// old cell holds a different receptor, then raises ReceptorPositionChanged, which linked
		/// grids listen to.
		/// </summary>
		private void receptor_PositionChanged(Receptor receptor, LE.Model.IntPoint newValue, LE.Model.IntPoint oldValue)
		{
			if (m_receptorGrid[oldValue.Y, oldValue.X] != receptor)
			{
				throw new Exception("The receptor moved is not the same as the original");
			}
			lock (m_console.LockObject)
			{
				m_receptorGrid[oldValue.Y, oldValue.X] = null;
				m_receptorGrid[newValue.Y, newValue.X] = receptor;
			}

			if (ReceptorPositionChanged != null) { ReceptorPositionChanged(receptor, newValue, oldValue); }
		}
		/// <summary>
		/// Returns true when the target cell holds a different receptor, and false when it is empty
		/// or holds this receptor.
		/// </summary>
		private bool receptor_PreviewPositionChanged(Receptor receptor, LE.Model.IntPoint newValue)
		{
			Receptor otherReceptor = m_receptorGrid[newValue.Y, newValue.X];
			if (otherReceptor != null && otherReceptor != receptor)
			{
				return true;
			}
			return false;
		}
		#endregion

		/// <summary>
		/// Tracks active, paused and inactive states. A pause followed by a resume skips the time
		/// reset because m_wasPaused is set, while coming back from inactive resets the time
		/// variables. The console is notified on each activation, and ActivationChange is raised on
		/// every state change.
		/// </summary>
		private void setIsActive(bool isActive, bool isPaused = false)
		{
			if (isActive == m_wasActive && isActive)
			{
				// Force refresh
				m_onActivatedVariable.Value = 0;
			}
			else
            {
                if (m_wasActive != isActive)
                {
                    if (isActive)
                    {
                        if (!m_wasPaused)
                        {
                            // Reset time vars time only when actually coming from inactive (not on pause)
                            setVarValuesToResetTime();
                        }
                        m_console.onGridActiveChange(this);
                    }
                    m_wasActive = isActive;
                    m_wasPaused = isPaused;
                    if (ActivationChange != null) ActivationChange(isActive);
                }
            }
            // From construction, the first two active frames set grid.onactivated back to 0 and
            // then to 100, and the third frame leaves it at 0, so the pulse lasts two frames.
            if (m_firstEvaluateCountdown > 0 && isActive && !isPaused)
			{
				m_onActivatedVariable.Value = m_firstEvaluateCountdown > 0 ? 100 : 0; // Must be 100 for 1 frame
				m_firstEvaluateCountdown--;
			}

			// The pending reset clears all histories, blanks the buffers and releases the
			// receptors before this frame's emitters run.
			if (m_isResetTimePending && isActive)
			{
				m_isResetTimePending = false;
				setVarValuesToResetTime();
				m_resultBuffer?.resetAllHistories();
				evaluateEmittersAsNotActivated();
				evaluateReceptorsAsNotActivated();
			}
		}

		/// <summary>
		/// Sets grid.onactivated to 100 and this grid's own time wrappers to 0. evaluate sets those
		/// wrappers before calling setIsActive, so the reset overrides this frame's timing, and the
		/// Parent wrappers are left unchanged.
		/// </summary>
		private void setVarValuesToResetTime()
		{
			m_onActivatedVariable.Value = 100;
			m_timeIncFct.Value = RESET_TIME_VALUE;
			m_fpsOnSpeedFct.Value = RESET_TIME_VALUE;
			m_speedFct.Value = RESET_TIME_VALUE;
		}

		/// <summary>
		/// Tells every emitter simulation it is inactive, marks every temp cell empty, resets every
		/// fade formula, and swaps so that the empty frame becomes Values.
		/// </summary>
		private void evaluateEmittersAsNotActivated()
		{
			foreach (EmitterSimulation sim in m_emitterSimulations)
			{
				sim.evaluateAsNotActivated();
			}
			for (int y = 0; y < m_height; y++)
			{
				for (int x = 0; x < m_width; x++)
				{
					m_tempBufferValues[y, x] = double.MinValue;
					if (m_fadeinFormulas != null)
					{
						m_fadeinFormulas[y, x].reset();
					}
					if (m_fadeoutFormulas != null)
					{
						m_fadeoutFormulas[y, x].reset();
					}
				}
			}
			swapBuffers();
		}
		/// <summary>
		/// Disposes any existing computer, builds a GridMediaBackgroundComputer when a background
		/// is set, and evaluates it once so that values are ready before the next frame.
		/// </summary>
		private void updateBackgroundComputer()
		{
			if (m_backgroundComputer != null)
			{
				m_backgroundComputer.Dispose();
				m_backgroundComputer = null;
			}
			if (m_background != null)
			{
				m_backgroundComputer = new GridMediaBackgroundComputer(this, m_background.Slot, m_background.OutputType);
			}
			updateBackgroundData();
		}
		private void updateBackgroundData()
		{
			if (m_backgroundComputer != null)
			{
				m_backgroundComputer.evaluate();
			}
		}
	}
}
