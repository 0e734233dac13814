/*
 * A receptor that shares its master's attribute, position and position priority but keeps its own
 * value settings, copied from the master at construction. Its position setters do nothing, and it
 * saves its position through MasterReceptor.savePos after its base data.
 */
using LE.Model;
using LE.Model.Fixtures;
using System;
using System.Xml;

namespace LE2.Model.Grid
{
	public class LinkedPosReceptor : MasterReceptorNoPos
	{
		Receptor m_master;

		public LinkedPosReceptor(Receptor master)
			: base(master.Attribute)
		{
			m_master = master;
			copySettings(master);
		}

		#region Save/Load

		public override void save(XmlNode node)
		{
			base.save(node);
			MasterReceptor.savePos(this, node);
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
		/// Uses this receptor's own settings. Absolute mode merges into the attribute with
		/// priorities and activation order, and relative mode adds to it.
		/// </summary>
		public override void evaluate(double value, double activation, int activationOrder, byte priority)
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
	}
}
