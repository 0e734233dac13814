/*
 * Sends one attribute to one output. A nonzero Offset is added and the result is clamped to 0 to
 * 100, then inversion is applied.
 */
using LE.Model.Fixtures;
using System;
using System.Linq;
using LE.Model;

namespace LE2.Model.Fixtures
{
	public class PanTiltOutputEvaluator : OutputEvaluator
	{
		LE.Model.Fixtures.Attribute m_attribute;

		public PanTiltOutputEvaluator()
		{
		}

		public bool IsInverted { get; set; }
		public double Offset { get; set; }
		public double MonitorOffset { get; set; }

		public void setAttributes(LE.Model.Fixtures.Attribute[] attributes)
		{
			if(attributes.Length != 1)
				throw new System.Exception("ScaleOutputEvaluator needs 1 attribute only");
			m_attribute = attributes.First();
		}

		public void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			var value = m_attribute.Value;
			if(Offset != 0)
				value = Constants.restrainValue(value + Offset, 0, 100);
			// Inversion follows the offset. For example, value 30 with offset 10, inverted, gives
			// 60.
			if(IsInverted)
				value = 100 - value;
			writer.write(dmxAddress, value, buffer);
		}

		public int NbOutputs { get { return 1; } }
	}
}
