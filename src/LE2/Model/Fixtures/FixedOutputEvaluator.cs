/*
 * Writes one constant value given at construction to a single output and accepts no attributes.
 * Passing any attribute to setAttributes throws.
 */
using LE.Model.Fixtures;
using System;
using LE.Model;

namespace LE2.Model.Fixtures
{
	public class FixedOutputEvaluator : OutputEvaluator
	{
		double m_value;

		public FixedOutputEvaluator(double value)
		{
			m_value = value;
		}

		public void setAttributes(LE.Model.Fixtures.Attribute[] attributes)
		{
			if(attributes.Length != 0)
				throw new System.Exception("FixedOutputEvaluator can't have an attribute");
		}

		public void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			writer.write(dmxAddress, m_value, buffer);
		}

		public int NbOutputs { get { return 1; } }
	}
}
