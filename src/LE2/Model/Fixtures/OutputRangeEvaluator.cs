/*
 * Writes one attribute's value unchanged to a single output and also holds the ranges that
 * describe that output. findBestRangeForValue picks the narrowest range containing a value and
 * returns null when none does.
 */
using LE.Model.Fixtures;
using System;
using System.Collections.Generic;
using System.Linq;
using LE.Model;

namespace LE2.Model.Fixtures
{
	public class OutputRangeEvaluator : OutputEvaluator
	{
		LE.Model.Fixtures.Attribute m_attribute;
		List<OutputRange> m_ranges;

		public OutputRangeEvaluator(List<OutputRange> ranges)
		{
			m_ranges = ranges;
		}

		public List<OutputRange> Ranges { get { return m_ranges; } }

		public OutputRange findBestRangeForValue(double percent)
		{
			OutputRange result = null;
			double currentGap = double.MaxValue;

			// As we work in percent, we need to take into account the quantification of the value in DMX.
			var percentValue = Math.Round(Math.Floor(percent  / 100 * 255 + 0.5) / 255 * 100, 5);
			foreach(var range in m_ranges) {
				if(percentValue >= range.Min - 0.5 / 255 * 100 && percentValue <= range.Max + 0.5 / 255 * 100) {
					var gap = range.Max - range.Min;
					// When ranges have equal width, the later one in the list wins because of <=.
					if(gap <= currentGap) {
						result = range;
						currentGap = gap;
					}
				}
			}

			return result;
		}

		public void setAttributes(LE.Model.Fixtures.Attribute[] attributes)
		{
			if(attributes.Length != 1)
				throw new System.Exception("RangeOutputEvaluator needs 1 attribute only");
			m_attribute = attributes.First();
		}

		public void evaluate(int dmxAddress, IDMXChannelWriter writer, IDMXBuffer buffer)
		{
			writer.write(dmxAddress, m_attribute.Value, buffer);
		}

		public int NbOutputs { get { return 1; } }
	}
}
