/*
 * A receptor that takes its attribute, position and position priority from a master. It keeps its
 * own value settings, copied from the master once, and its own fading. Position setters are
 * ignored, so the position always follows the master. Changes to its own fade settings are
 * re-raised as its FadeChanged.
 */
using LE.Model;
using LE.Model.Fixtures;
using System;
using System.Xml;

namespace LE2.Model.Grid
{
	public class FadingLinkedPosReceptor : MasterReceptorNoPos
	{
		GridSimulation m_simulation;
		Receptor m_master;
		Fading m_fading;

		public FadingLinkedPosReceptor(Receptor master, GridSimulation simulation)
			: base(master.Attribute)
		{
			m_master = master;
			m_fading = new Fading(simulation);
			m_simulation = simulation;
			copySettings(master);
			m_fading.FadeChanged += M_fading_FadeChanged;
		}

		void M_fading_FadeChanged(object sender, EventArgs e)
		{
			fireFadeChanged();
		}

		#region Save/Load

		/// <summary>
		/// Writes the fade settings, the base data, then the position saved through
		/// MasterReceptor.savePos.
		/// </summary>
		public override void save(XmlNode node)
		{
			m_fading.save(node);
			base.save(node);
			MasterReceptor.savePos(this, node);
		}

		public override void load(XmlNode node, GridSimulation simulation)
		{
			base.load(node, simulation);
			m_fading.load(node);
		}
		#endregion

		#region Position

		public override LE.Model.Fixtures.Attribute Attribute { get => m_master.Attribute; }

		public override void rawSetPosition(IntPoint newPosition)
		{
		}

		public override ushort PositionPriority { get => m_master.PositionPriority; }

		public override IntPoint Position { get => m_master.Position; set { } }

		#endregion

		#region Value

		/// <summary>
		/// Absolute mode merges with priority, position priority and activation order. Relative
		/// mode adds to the attribute. m_value keeps the result, which is the previous value for
		/// the next fade step.
		/// </summary>
		void evaluateInternal(double value, double activation, int activationOrder, byte priority)
		{
			if(IsAbsolute) {
				m_value = computeResultingValue(value);
				m_attribute.mergeValue(m_value, activation, priority, PositionPriority, activationOrder);
			} else {
				m_value = computeResultingValueRelative(value);
				m_attribute.addValue(m_value, activation, priority);
			}
		}

		#endregion

		#region Link

		public override bool isLinkedTo(Receptor receptor)
		{
			return m_master == receptor;
		}

		#endregion

		#region Fading

		public override GridSimulation.EFadeMode FadeInMode { get => m_fading.FadeInMode; set => m_fading.FadeInMode = value; }
		public override double FadeInDelay { get => m_fading.FadeInDelay; set => m_fading.FadeInDelay = value; }
		public override GridSimulation.EFadeMode FadeOutMode { get => m_fading.FadeOutMode; set => m_fading.FadeOutMode = value; }
		public override double FadeOutDelay { get => m_fading.FadeOutDelay; set => m_fading.FadeOutDelay = value; }

		#endregion

		#region Evaluate

		public override void evaluate(double value, double activation, int activationOrder, byte priority)
		{
			evaluateInternal(m_fading.evaluate(m_value, value), activation, activationOrder, priority);
		}

		/// <summary>
		/// A deactivated grid resets the fades. A running fade-out keeps evaluating toward 0 with
		/// the simulation's activation and priority so it can finish. Otherwise an unfinished
		/// fade-in is advanced and the base handles the inactive case.
		/// </summary>
		public override void evaluateAsNotActivated(bool isGridDeactivated)
		{
			if(isGridDeactivated) {
				m_fading.resetFades();
				base.evaluateAsNotActivated(isGridDeactivated);
			} else if(m_fading.IsFadingOut) {
				evaluate(0, m_simulation.Activation, m_simulation.ActivationOrder, m_simulation.Priority);
			} else {
				if(m_fading.IsFadingIn)
					m_fading.evaluateInactiveAndFadingIn();
				base.evaluateAsNotActivated(isGridDeactivated);
			}
		}
		#endregion

		public override void useDefaultConfig()
		{
			// Both delays become 0 and both modes become none. Each setter raises FadeChanged only
			// if its value changes.
			FadeInDelay = FadeOutDelay = 0;
			FadeInMode = GridSimulation.EFadeMode.none;
			FadeOutMode = GridSimulation.EFadeMode.none;

			base.useDefaultConfig();
		}
	}
}
