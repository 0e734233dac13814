/*
 * A fully linked receptor that runs its own fade but copies the fade settings from a fading
 * master. It copies them once at construction and again on every master FadeChanged. The faded
 * value is then computed and applied through the master as in LinkedReceptor.
 */
using LE.Model;
using System;

namespace LE2.Model.Grid
{
	public class FadingLinkedReceptor : LinkedReceptor
	{
		readonly Fading m_fading;
		GridSimulation m_simulation;

		public FadingLinkedReceptor(FadingMasterReceptor master, GridSimulation simulation)
			: base(master)
		{
			// A master that is not a FadingMasterReceptor reaches here as null from
			// createLinkedFromMaster's cast.
			if(master == null)
				throw new Exception("FadingMasterReceptor is null");
			m_fading = new Fading(simulation);
			m_simulation = simulation;
			master.FadeChanged += M_master_FadeChanged;
			// Runs the handler once so the initial settings match the master.
			M_master_FadeChanged(null, null);
		}

		void M_master_FadeChanged(object sender, EventArgs e)
		{
			// The fade properties on the right read the master's values through LinkedReceptor.
			m_fading.FadeInMode = FadeInMode;
			m_fading.FadeInDelay = FadeInDelay;
			m_fading.FadeOutMode = FadeOutMode;
			m_fading.FadeOutDelay = FadeOutDelay;
		}

		public override void evaluate(double value, double activation, int activationOrder, byte priority)
		{
			base.evaluate(m_fading.evaluate(m_value, value), activation, activationOrder, priority);
		}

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
	}
}
