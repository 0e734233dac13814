/*
 * Maps an attribute's 0 to 100 value linearly onto min to max. For example, min 20, max 80 and
 * value 50 give 50.
 */
using System;
using System.Linq;
using LE.Model.Fixtures;
using LE.Model;

namespace LE2.Model.Fixtures
{
	public class ScaleOutputEvaluator : OutputEvaluator
	{
		LE.Model.Fixtures.Attribute m_attribute;
		double m_min;
		double m_range;

		public ScaleOutputEvaluator(double min, double max)
		{
			m_min = min;
			m_range = max - min;
		}

		public void setAttributes(LE.Model.Fixtures.Attribute[] attributes)
		{
			if(attributes.Length != 1)
				throw new System.Exception("ScaleOutputEvaluator needs 1 attribute only");
			m_attribute = attributes.First();
		}

		public void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			var value = m_attribute.Value / 100 * m_range + m_min;
			writer.write(dmxAddress, value, buffer);
		}

		public int NbOutputs { get { return 1; } }
	}
}
