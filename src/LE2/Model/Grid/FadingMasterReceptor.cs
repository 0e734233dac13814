/*
 * A master receptor that fades its target value before the base evaluation and stores its fade
 * settings with its own XML data. Changes to the fade settings are re-raised as its FadeChanged,
 * which linked fading receptors listen to.
 */
using LE.Model;
using LE.Model.Fixtures;
using System;
using System.Xml;

namespace LE2.Model.Grid
{
	public class FadingMasterReceptor : MasterReceptor
	{
		readonly Fading m_fading;
		readonly GridSimulation m_simulation;

		public FadingMasterReceptor(LE.Model.Fixtures.Attribute attribute, GridSimulation simulation)
			: base(attribute)
		{
			m_simulation = simulation;
			m_fading = new Fading(simulation);
			m_fading.FadeChanged += M_fading_FadeChanged;
		}

		void M_fading_FadeChanged(object sender, EventArgs e)
		{
			fireFadeChanged();
		}

		public override void save(XmlNode node)
		{
			m_fading.save(node);
			base.save(node);
		}

		public override void load(XmlNode node, GridSimulation simulation)
		{
			base.load(node, simulation);
			m_fading.load(node);
		}

		public override GridSimulation.EFadeMode FadeInMode {
			get { return m_fading.FadeInMode; }
			set {
				if(value == FadeInMode)
					return;

				m_fading.FadeInMode = value;
			}
		}

		public override double FadeInDelay {
			get { return m_fading.FadeInDelay; }
			set { m_fading.FadeInDelay = value; }
		}

		public override GridSimulation.EFadeMode FadeOutMode {
			get { return m_fading.FadeOutMode; }
			set { m_fading.FadeOutMode = value; }
		}

		public override double FadeOutDelay {
			get { return m_fading.FadeOutDelay; }
			set { m_fading.FadeOutDelay = value; }
		}

		public override void evaluate(double value, double activation, int activationOrder, byte priority)
		{
			// m_value, the last value evaluated, is the starting point of this fade step.
			base.evaluate(m_fading.evaluate(m_value, value), activation, activationOrder, priority);
		}

		/// <summary>
		/// A deactivated grid resets the fades. A running fade-out continues toward 0 using the
		/// simulation's activation. Otherwise an unfinished fade-in is advanced before the base
		/// inactive handling.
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

		public override void useDefaultConfig()
		{
			// Resets to no fading, then lets the base apply its own defaults.
			FadeInDelay = FadeOutDelay = 0;
			FadeInMode = GridSimulation.EFadeMode.none;
			FadeOutMode = GridSimulation.EFadeMode.none;

			base.useDefaultConfig();
		}
	}
}
