/*
 * A receptor that mirrors a master: it returns all the master's settings and ignores every setter.
 * save writes the master's data, and evaluate computes and applies values through the master.
 * createLinkedFromMaster chooses among this class and the three other linked variants.
 */
using System;
using System.Xml;
using LE.Model.Fixtures;
using LE.Model;

namespace LE2.Model.Grid
{
	public class LinkedReceptor : Receptor
	{
		Receptor m_master;

		public LinkedReceptor(Receptor master)
		{
			m_master = master;
		}

		/// <summary>
		/// In master-position-only simulations the link shares only position, otherwise everything.
		/// A fading attribute selects the fading variant of either kind.
		/// </summary>
		public static Receptor createLinkedFromMaster(GridSimulation simulation, Receptor master)
		{
			if(simulation.IsMasterPosOnly) {
				if(MasterReceptor.isFadingAttribute(master.Attribute))
					return new FadingLinkedPosReceptor(master, simulation);
				return new LinkedPosReceptor(master);
			}
			if(false == MasterReceptor.isFadingAttribute(master.Attribute))
				return new LinkedReceptor(master);
			// If master is not a FadingMasterReceptor the cast gives null, and that constructor
			// throws.
			return new FadingLinkedReceptor(master as FadingMasterReceptor, simulation);
		}

		public override void save(XmlNode node)
		{
			m_master.save(node);
		}

		/// <summary>
		/// Reports success without rebinding, because the attribute is read from the master.
		/// </summary>
		public override bool relinkToAttribute(LE.Model.Fixtures.FixtureRegistrar registrar)
		{
			return true;
		}

		public override void useDefaultConfig()
		{
		}

		#region Receptor attributes

		public override LE.Model.Fixtures.Attribute Attribute { get => m_master.Attribute; }
		public override GridSimulation.EFadeMode FadeInMode { get => m_master.FadeInMode; set { } }
		public override double FadeInDelay { get => m_master.FadeInDelay; set { } }
		public override GridSimulation.EFadeMode FadeOutMode { get => m_master.FadeOutMode; set { } }
		public override double FadeOutDelay { get => m_master.FadeOutDelay; set { } }
		public override double ScaleMinimum { get => m_master.ScaleMinimum; set { } }
		public override double ScaleMaximum { get => m_master.ScaleMaximum; set { } }
		public override bool IsInverted { get => m_master.IsInverted; set { } }
		public override bool IsAbsolute { get => m_master.IsAbsolute; set { } }
		public override byte HueShift { get => m_master.HueShift; set { } }
		public override LE2.Model.ColorPalette.SuperColor SuperColor { get => m_master.SuperColor; set { } }

		#endregion

		#region Value

		/// <summary>
		/// Value processing follows the master's settings, and the result is applied to the
		/// master's attribute.
		/// </summary>
		public override void evaluate(double value, double activation, int activationOrder, byte priority)
		{
			if(m_master.IsAbsolute) {
				m_value = m_master.computeResultingValue(value);
				m_master.Attribute.mergeValue(m_value, activation, priority, m_master.PositionPriority, activationOrder);
			} else {
				m_value = m_master.computeResultingValueRelative(value);
				m_master.Attribute.addValue(m_value, activation, priority);
			}
		}

		/// <summary>
		/// Returns the input unchanged, because evaluate already processes values through the
		/// master.
		/// </summary>
		public override double computeResultingValue(double value)
		{
			return value;
		}

		public override double computeResultingValueRelative(double value)
		{
			return value;
		}

		#endregion

		#region Position

		public override void rawSetPosition(IntPoint newPosition)
		{
		}

		public override ushort PositionPriority { get => m_master.PositionPriority; }

		public override IntPoint Position { get => m_master.Position; set { } }

		#endregion

		#region Selection
		/// <summary>
		/// A linked receptor can never be selected.
		/// </summary>
		public override bool IsSelected { get => false; set { } }
		#endregion

		#region Link

		public override bool isLinkedTo(Receptor receptor)
		{
			return m_master == receptor;
		}

		#endregion
	}
}
