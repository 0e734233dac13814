using System.Collections.Generic;
using LE.Model.EventHandling;
using MTPARSERCOMLib;

namespace LE.Model
{
    /// <summary>
    /// The program's central model: it makes the formulas (with every formula function), owns the master formulas and
    /// the Player loop that evaluates a frame at the output rate.
    /// </summary>
    public class Console : IConsole
    {
        private readonly object m_lockObject = new object();
        private readonly SubsystemStatus m_globalStatus = new SubsystemStatus();
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private readonly SubsystemStatus m_dmxStatus = new SubsystemStatus();
        private readonly ConsoleEventHandler m_eventHandler = new ConsoleEventHandler();
        private readonly Player m_player;
        private readonly int m_outputRate, m_simulationMultiplier;
        private readonly MTParser m_templateParser = new MTParser();
        private readonly FormulaSystem m_globalFormulas = new FormulaSystem();
        private readonly BaseFormula m_masterIntensityFormula, m_timeMultiplierFormula;
        private bool m_paused;

        public Console(int outputRate, int simulationMultiplier)
        {
            m_outputRate = outputRate;
            m_simulationMultiplier = simulationMultiplier;
            m_status.Parent = m_globalStatus;
            m_dmxStatus.Parent = m_globalStatus;

            FormulaFunctions.defineAll(m_templateParser);

            m_masterIntensityFormula = newMasterFormula("master.intensity", "intensity", 100, 0, 100, "%", "Master intensity of every fixture.");
            m_timeMultiplierFormula = newMasterFormula("master.speed", "speed", 20, 0, 5, "x", "Master speed of time.");

            m_player = new Player(this);
            m_player.Status.Parent = m_status;
        }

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
            if (extraFunctions != null)
            {
                foreach (IMTFunction f in extraFunctions) parser.defineFunc(f);
            }
            BaseFormula formula = new ThreadSafeBaseFormula(parser, m_lockObject);
            if (!string.IsNullOrEmpty(name)) formula.Name = name;
            return formula;
        }

        public BaseFormula newGlobalHiddenFormula()
        {
            BaseFormula formula = newFormula(null, null);
            formula.Hidden = true;
            return formula;
        }

        /// <summary>The formulas every grid can read.</summary>
        public IEnumerable<IFormula> getGlobalFormulas()
        {
            return m_globalFormulas.getAllFormulas();
        }

        public BaseFormula MasterIntensityFormula { get { return m_masterIntensityFormula; } }
        public BaseFormula TimeMultiplierFormula { get { return m_timeMultiplierFormula; } }

        #endregion

        #region Frame loop

        public void start()
        {
            m_player.FramesPerSecond = m_outputRate;
            m_player.start();
        }

        public void stop()
        {
            m_player.stop();
        }

        public void firstInitialization()
        {
        }

        /// <summary>One frame: the master formulas, then the formula time moves on by one frame at the master speed.</summary>
        public void evaluate()
        {
            if (m_paused) return;
            lock (m_lockObject)
            {
                m_masterIntensityFormula.evaluate();
                m_timeMultiplierFormula.evaluate();
                FormulaFunctions.advanceTime(m_timeMultiplierFormula.LogicalValue / m_outputRate);
            }
        }

        #endregion
    }
}
