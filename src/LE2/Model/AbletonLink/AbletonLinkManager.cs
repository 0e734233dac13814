/*
 * Mirrors an Ableton Link session for the rest of the program. While the Link instance is enabled,
 * evaluate copies its tempo, beat count, phase within a bar of Quantum beats and peer count into
 * properties, and the nested formula functions read those properties to give percentages or the
 * tempo. start enables Link only when the saved startup preference asks for it, and stop disables
 * it. setIsEnabled evaluates at once, so the properties change without waiting for the next frame.
 * The startup preference is the only setting saved, and each change to it raises an event.
 */
using System;
using System.Xml;
using LE.Model;
using MTPARSERCOMLib;

namespace LE2.Model.AbletonLink
{
    /// <summary>
    /// Ableton Link: the session's tempo, beats and phase (within a bar of Quantum beats), read each frame from the Link
    /// library while enabled, and the formula functions that give them.
    /// </summary>
    public class AbletonLinkManager
    {
        private readonly global::AbletonLink.Link m_link = new global::AbletonLink.Link(120);
        private bool m_isEnabledAtStartup;

        public SubsystemStatus Status { get; } = new SubsystemStatus();
        public double Quantum { get; set; } = 4;
        /// <summary>
        /// These keep their last read values whenever Link is disabled, because evaluate then
        /// returns at once: Tempo stays at 120, and Beats and Phase stay at 0, until the first
        /// read.
        /// </summary>
        public double Beats { get; private set; }
        public double Phase { get; private set; }
        public double Tempo { get; private set; } = 120;
        public int NbPeers { get; private set; }
        public bool IsEnabled { get { return m_link.Enabled; } }

        public event EventHandler IsEnabledAtStartupChanged;
        public bool IsEnabledAtStartup
        {
            get { return m_isEnabledAtStartup; }
            set
            {
                // Assigning the same value raises no event, so loading an unchanged preference
                // notifies no one.
                if (m_isEnabledAtStartup == value) return;
                m_isEnabledAtStartup = value;
                IsEnabledAtStartupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void setIsEnabled(bool enabled)
        {
            m_link.Enabled = enabled;
            evaluate();
        }

        public void start() { setIsEnabled(m_isEnabledAtStartup); }
        public void stop() { m_link.Enabled = false; }

        /// <summary>Each frame: the session state at this instant.</summary>
        public void evaluate()
        {
            if (!m_link.Enabled) return;
            // One instant is read and used for both beat and phase, so the two agree within the
            // frame.
            double now = m_link.Seconds;
            Tempo = m_link.Tempo;
            Beats = m_link.beatAtTime(now);
            Phase = m_link.phaseAtTime(now, Quantum);
            NbPeers = m_link.NumPeers;
        }

        public void savePreferences(XmlNode node) { node.setChildValue("enabledAtStartup", IsEnabledAtStartup); }
        /// <summary>
        /// When the child is absent, the current value is passed as the default and is kept.
        /// </summary>
        public void loadPreferences(XmlNode node) { IsEnabledAtStartup = node.getOptionalChildAsBool("enabledAtStartup", IsEnabledAtStartup); }

        /// <summary>
        /// Exposes one formula function that takes no arguments. Only evaluate0 has a body,
        /// getNbArgs reports none, the other overloads throw, and the help string is the symbol
        /// followed by empty brackets, such as link.phase().
        /// </summary>
        public abstract class LinkFunction : IMTFunction
        {
            protected readonly AbletonLinkManager m_manager;
            private readonly string m_symbol, m_description;
            protected LinkFunction(AbletonLinkManager manager, string symbol, string description) { m_manager = manager; m_symbol = symbol; m_description = description; }
            public int isConstant() { return 0; }
            public double evaluate(Array pArgs) { throw new Exception("The method or operation is not implemented."); }
            public abstract double evaluate0();
            public double evaluate1(double arg) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate2(double arg, double arg2) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate3(double arg, double arg2, double arg3) { throw new Exception("The method or operation is not implemented."); }
            public double evaluate4(double arg, double arg2, double arg3, double arg4) { throw new Exception("The method or operation is not implemented."); }
            public string getDescription() { return m_description; }
            public string getHelpString() { return m_symbol + "()"; }
            public int getNbArgs() { return 0; }
            public string getSymbol() { return m_symbol; }
        }

        /// <summary>Phase in the bar, 0 to 100%.</summary>
        public class GetPhaseFunction : LinkFunction
        {
            public GetPhaseFunction(AbletonLinkManager manager) : base(manager, "link.phase", "Ableton Link position in the bar (quantum), from 0 to 100%.") { }
            /// <summary>
            /// A Quantum below 1 counts as 1, so nothing divides by zero. With Quantum 4 and Phase
            /// 3, the result is 3 / 4 * 100 = 75.
            /// </summary>
            public override double evaluate0() { return m_manager.Phase / Math.Max(1, m_manager.Quantum) * 100; }
        }

        /// <summary>Position in the current beat, 0 to 100%: a sawtooth on the beat.</summary>
        public class GetBeatFunction : LinkFunction
        {
            public GetBeatFunction(AbletonLinkManager manager) : base(manager, "link.beat", "Ableton Link position in the current beat, from 0 to 100%.") { }
            /// <summary>
            /// Keeps only the fraction of the beat count: Beats 7.25 gives 0.25 * 100 = 25.
            /// </summary>
            public override double evaluate0() { return (m_manager.Beats - Math.Floor(m_manager.Beats)) * 100; }
        }

        public class GetTempoFunction : LinkFunction
        {
            public GetTempoFunction(AbletonLinkManager manager) : base(manager, "link.tempo", "Ableton Link session tempo, in beats per minute.") { }
            public override double evaluate0() { return m_manager.Tempo; }
        }
    }
}
