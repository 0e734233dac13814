/*
 * Holds a receptor's fade-in and fade-out settings, each a mode, a formula object built for that
 * mode, and a delay. evaluate passes a target value through the fade-in formula and then the
 * fade-out formula. Each stage advances by m_fadePosInc * TimeMultiplier / delay per call and is
 * skipped when its delay is 0 or its mode is none. Any setting change raises FadeChanged.
 */
using LE;
using LE.Model;
using System;
using System.Xml;

namespace LE2.Model.Grid
{
	class Fading
	{
		GridSimulation.EFadeMode m_fadeInMode;
		FadeInFormula m_fadeInFormula = new FadeinLinearFormula();
		double m_fadeInDelay = 0.4;
		GridSimulation.EFadeMode m_fadeOutMode;
		FadeOutFormula m_fadeOutFormula = new FadeoutLinearFormula();
		double m_fadeOutDelay = 0.4;

		readonly double m_fadePosInc;
		readonly GridSimulation m_simulation;

		public event EventHandler FadeChanged;

		public Fading(GridSimulation simulation)
		{
			// The base increment is read once here, while TimeMultiplier is read again on each
			// evaluate.
			m_fadePosInc = simulation.ReceptorFadePosInc;
			m_simulation = simulation;
		}

		public void save(XmlNode node)
		{
			try {
				// A fade is written only if it is active and has a positive delay. When loading,
				// missing modes become none and missing delays keep their current values.
				if(FadeInMode != GridSimulation.EFadeMode.none && FadeInDelay > 0) {
					XmlHelpers.setAttribute(node, "fadeInMode", FadeInMode.ToString());
					XmlHelpers.setAttribute(node, "fadeInDelay", FadeInDelay);
				}
				if(FadeOutMode != GridSimulation.EFadeMode.none && FadeOutDelay > 0) {
					XmlHelpers.setAttribute(node, "fadeOutMode", FadeOutMode.ToString());
					XmlHelpers.setAttribute(node, "fadeOutDelay", FadeOutDelay);
				}
			} catch(Exception e) {
				throw new Exception("Error saving receptor", e);
			}
		}

		public void load(XmlNode node)
		{
			FadeInMode = XmlHelpers.getOptionalAttributeAsEnum< GridSimulation.EFadeMode>(node, "fadeInMode", GridSimulation.EFadeMode.none);
			FadeInDelay = XmlHelpers.getOptionalAttributeAsDouble(node, "fadeInDelay", FadeInDelay);
			FadeOutMode = XmlHelpers.getOptionalAttributeAsEnum< GridSimulation.EFadeMode>(node, "fadeOutMode", GridSimulation.EFadeMode.none);
			FadeOutDelay = XmlHelpers.getOptionalAttributeAsDouble(node, "fadeOutDelay", FadeOutDelay);
		}

		public GridSimulation.EFadeMode FadeInMode {
			get { return m_fadeInMode; }
			set {
				if(value != m_fadeInMode) {
					m_fadeInMode = value;
					// Switching to none keeps the previous formula but resets it. evaluate ignores
					// that formula because its increment becomes 0.
					m_fadeInFormula = m_fadeInMode != GridSimulation.EFadeMode.none ? GridSimulation.createFadeInFormula(value) : m_fadeInFormula;
					m_fadeInFormula.reset();
					fireFadeChanged();
				}
			}
		}

		public double FadeInDelay {
			get { return m_fadeInDelay; }
			set {
				if(m_fadeInDelay != value) {
					m_fadeInDelay = value;
					fireFadeChanged();
				}
			}
		}

		public GridSimulation.EFadeMode FadeOutMode {
			get { return m_fadeOutMode; }
			set {
				if(value != m_fadeOutMode) {
					m_fadeOutMode = value;
					m_fadeOutFormula = m_fadeOutMode != GridSimulation.EFadeMode.none ? GridSimulation.createFadeOutFormula(value) : m_fadeOutFormula;
					m_fadeOutFormula.reset();
					fireFadeChanged();
				}
			}
		}

		public double FadeOutDelay {
			get { return m_fadeOutDelay; }
			set {
				if(m_fadeOutDelay != value) {
					m_fadeOutDelay = value;
					fireFadeChanged();
				}
			}
		}

		public double evaluate(double previousValue, double value)
		{
			// For example, an increment of 0.1, multiplier 1 and delay 0.4 advance the fade by
			// 0.25 per call.
			var fadeInPosInci = m_fadeInDelay > 0 && m_fadeInMode != GridSimulation.EFadeMode.none ? m_fadePosInc * m_simulation.TimeMultiplier / m_fadeInDelay : 0;
			var fadeOutPosInci = m_fadeOutDelay > 0 && m_fadeOutMode != GridSimulation.EFadeMode.none ? m_fadePosInc * m_simulation.TimeMultiplier / m_fadeOutDelay : 0;
			var restrainedValue = Constants.restrainValue(value, 0, 100);

			// When a fade-out is running and the target rises, the idle fade-in is started from
			// the previous value so the rise begins where the output already is.
			if(false == m_fadeInFormula.IsActive && m_fadeOutFormula.IsActive && value > previousValue)
				m_fadeInFormula.setStart(previousValue);

			var fadedValue = fadeInPosInci > 0 ? m_fadeInFormula.evaluate(fadeInPosInci, restrainedValue) : restrainedValue;
			return fadeOutPosInci > 0 ? m_fadeOutFormula.evaluate(fadeOutPosInci, fadedValue) : fadedValue;
		}

		public bool IsFadingOut {
			get { return m_fadeOutFormula.IsActive; }
		}

		public bool IsFadingIn {
			get { return m_fadeInFormula.IsActive; }
		}

		/// <summary>
		/// Keeps an unfinished fade-in moving toward 0 while the receptor is inactive. The result
		/// is discarded.
		/// </summary>
		public void evaluateInactiveAndFadingIn()
		{
			double fadeInPosInci = m_fadeInDelay > 0 && m_fadeInMode != GridSimulation.EFadeMode.none ? m_fadePosInc * m_simulation.TimeMultiplier / m_fadeInDelay : 0;
			m_fadeInFormula.evaluate(fadeInPosInci, 0);
		}

		public void resetFades()
		{
			m_fadeInFormula?.reset();
			m_fadeOutFormula?.reset();
		}

		void fireFadeChanged()
		{
			FadeChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
