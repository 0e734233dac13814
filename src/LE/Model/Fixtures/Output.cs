/*
 * Turns fixture attribute values into DMX channel bytes at a given address. An Output is built
 * either from one attribute named by the formula text or from an evaluator fed several attributes,
 * and it registers itself with each attribute it reads. evaluate writes only while a dirty flag is
 * set; a new DMX address, onAttributeValueChanged or forceValueChanged set that flag, and each
 * write clears it. Channel writers are shared statically and chosen by width and byte order.
 * OutputFormula pairs a value formula with an optional condition.
 */
using LE2.Model.Fixtures;
using LE2.Model.Fixtures.Capabilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LE.Model.Fixtures {
	public sealed class Output {
		private ushort m_dmxAddress;
		private OutputEvaluator m_evaluator;
		/// <summary>
		/// One of the shared static writers, so every Output of the same width and byte order uses
		/// the same instance.
		/// </summary>
		private readonly IDMXChannelWriter m_dmxChannelWriter;
		private Attribute m_directAttribute;
		private const double DEFAULT_VALUE = 0;


		public Output(FixtureTemplate fixtureTemplate, OutputInfo info) {
			// Must run before getChannelWriter, which indexes the shared list.
			initChannelWriters();
			create(info, fixtureTemplate);

			m_dmxChannelWriter = getChannelWriter(info.nbChannels, info.msb);
		}

		public int DMXAddress {
			get { return m_dmxAddress; }

			set {
				// The cast wraps values above 65535: 65536 becomes address 0.
				m_dmxAddress = (ushort)value;
				forceValueChanged();
			}
		}

		public void forceValueChanged() {
			m_hasAttributeValueChanged = true;
		}
		
		public int NbChannels {
			get {
				if (m_evaluator != null) {
					// Each evaluator output takes a full writer width: 3 outputs with a 2-channel
					// writer span 6 channels.
					return m_dmxChannelWriter.NbChannels * m_evaluator.NbOutputs;
				}

				return m_dmxChannelWriter.NbChannels;
			}
		}

		public OutputEvaluator Evaluator {
			get { return m_evaluator; }
		}

		#region event handling
		public void onAttributeValueChanged() {
			m_hasAttributeValueChanged = true;
		}
		#endregion
		#region DMX generation

		/// <summary>
		/// Starts true, so the first evaluate writes even before any attribute changes.
		/// </summary>
		private bool m_hasAttributeValueChanged = true;

		public void evaluate(IDMXBuffer dmx) {
			if (m_hasAttributeValueChanged) {
				if (m_evaluator != null) {
					m_evaluator.evaluate(m_dmxAddress, m_dmxChannelWriter, dmx);
				} else {
					double value = m_directAttribute.Value;
					m_dmxChannelWriter.write(m_dmxAddress, value, dmx);
				}
				// The flag is cleared after a write. Later calls write nothing until a change, so
				// the bytes already in dmx are relied on to stay there.
				m_hasAttributeValueChanged = false;
			}
		}
		#endregion
		#region inits

		private void create(OutputInfo info, FixtureTemplate fixtureTemplate) {
			// A formula takes precedence when both are set.
			if (info.formula != null) {
				createFormula(info.formula, fixtureTemplate);
			} else if(info.evaluator != null) {
				initEvaluator(info.evaluator, info.evaluatorAttributeNames, fixtureTemplate);
			} else {
				throw new Exception("OutputInfo doesn't have a formula or an evaluator");
			}
		}

		private void createFormula(string formulaText, FixtureTemplate fixtureTemplate) {
			// The formula text must be exactly an attribute id; anything else is rejected.
			m_directAttribute = fixtureTemplate.findAttributeById(formulaText);
			if (m_directAttribute == null) {
				throw new Exception("Custom output formula no longer supported: " + formulaText);
			}
			m_directAttribute.registerDependentOutput(this);
		}

		private void initEvaluator(OutputEvaluator evaluator, IEnumerable<string> evaluatorAttributeNames, FixtureTemplate fixtureTemplate) {
			m_evaluator = evaluator;

			// Attributes reach the evaluator in the same order as their names.
			Attribute[] attributes = new Attribute[evaluatorAttributeNames.Count()];

			int i = 0;
			foreach(string attributeId in evaluatorAttributeNames) {
				Attribute attribute = fixtureTemplate.findAttributeById(attributeId);
				if (attribute == null) {
					throw new Exception("Unable to find an evaluator attribute: " + attributeId);
				}

				attribute.registerDependentOutput(this);
				attributes[i] = attribute;
				i++;
			}

			evaluator.setAttributes(attributes);
		}

		static private List<IDMXChannelWriter> m_channelWriters = new List<IDMXChannelWriter>();

		static private IDMXChannelWriter getChannelWriter(int nbChannels, bool msb) {
			IDMXChannelWriter cw = null;
			// One channel uses index 0; two channels use index 1 when msb is true and index 2
			// otherwise.
			switch(nbChannels) {
				case 1:
					cw = m_channelWriters[0];
					break;
				case 2:
					if (msb) {
						cw = m_channelWriters[1];
					} else {
						cw = m_channelWriters[2];
					}
					break;
				default:
					throw new Exception("Invalid number of channels: " + nbChannels.ToString());
			}
			return cw;
		}

		private static void initChannelWriters() {
			// The list is static, so it is filled once and shared by every Output.
			if(m_channelWriters.Count > 0) {
				return;
			}
			m_channelWriters.Add(new DMXChannelWriter());
			m_channelWriters.Add(new DMXHiDefChannelWriter());
			m_channelWriters.Add(new DMXHiDefLSBChannelWriter());
		}
		#endregion //inits
	}

	class OutputFormula {
		private readonly bool m_hasCondition;
		private readonly IFormula m_conditionFormula;
		private readonly IFormula m_formula;

		public OutputFormula(IFormula conditionFormula, IFormula formula) {
			m_formula = formula;
			m_conditionFormula = conditionFormula;
			m_hasCondition = conditionFormula != null;
		}

		public bool canEvaluate() {
			// Only a condition value above zero allows evaluation; with no condition, evaluation
			// is always allowed.
			if (m_hasCondition) {
				m_conditionFormula.evaluate();
				return m_conditionFormula.Value > 0;
			}
			return true;
		}

		public double evaluate() {
			// The formula is evaluated again on every call rather than cached.
			m_formula.evaluate();
			return m_formula.Value;
		}
	}
}
