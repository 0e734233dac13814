/*
 * Gives a receptor a grid position and ties its settings to a fixture attribute. The static load
 * path reads the fixture and attribute ids from an XML node and returns null if either cannot be
 * found. It picks a fading variant for fade, fadeAndFlash and slider attributes, then reads the
 * settings plus x and y. Evaluation feeds the computed value into the attribute, merged with
 * priorities for absolute receptors or added for relative ones. A position change first goes
 * through a preview event that can cancel it, and then the position priority is recomputed.
 */
using System;
using LE.Model;
using LE.Model.Fixtures;
using System.Xml;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Model.Grid
{
    public class MasterReceptor : MasterReceptorNoPos
    {
        public MasterReceptor(Attribute attribute) : base(attribute)
        {
            // Derives the priority from whatever position the field holds at construction; a later
            // Position assignment recomputes it.
            computePositionPriority();
        }

        public override void save(XmlNode node)
        {
            base.save(node);
            try
            {
                // x and y are written as doubles, and load reads them back truncated to int.
                savePos(this, node);
            }
            catch (Exception e)
            {
                throw new Exception("Error saving receptor", e);
            }
        }

        public static void savePos(Receptor receptor, XmlNode node)
        {
            XmlHelpers.setChildValue(node, "x", (double)receptor.Position.X);
            XmlHelpers.setChildValue(node, "y", (double)receptor.Position.Y);
        }

        public static Receptor load(FixtureRegistrar registrar, XmlNode node, GridSimulation simulation)
        {
            try
            {
                string fixtureID = XmlHelpers.getMandatoryChildAsString(node, "fixtureId");
                string attributeID = XmlHelpers.getMandatoryChildAsString(node, "attributeId");

                // A missing fixture or attribute yields null rather than an exception; any other
                // failure is wrapped in an "Error loading receptor" exception.
                Fixture fixture = registrar.getFixtureById(fixtureID);
                if (fixture == null)
                    return null;

                Attribute attribute;
                try
                {
                    attribute = fixture.getAttributeById(attributeID);
                }
                catch (NotFoundException)
                {
                    return null;
                }

                return load(registrar, node, simulation, attribute);
            }
            catch (Exception e)
            {
                throw new Exception("Error loading receptor", e);
            }
        }

        public static bool isFadingAttribute(Attribute attribute)
        {
            switch (attribute.Type)
            {
                case Attribute.EAttributeType.fade:
                case Attribute.EAttributeType.fadeAndFlash:
                case Attribute.EAttributeType.slider:
                    return true;
                default:
                    return false;
            }
        }

        public static MasterReceptor createMasterFromAttribute(GridSimulation simulation, Attribute attribute)
        {
            if (isFadingAttribute(attribute))
                return new FadingMasterReceptor(attribute, simulation);
            else
                return new MasterReceptor(attribute);
        }
        public static Receptor load(FixtureRegistrar registrar, XmlNode node, GridSimulation simulation, Attribute attribute)
        {
            try
            {
                MasterReceptor receptor = createMasterFromAttribute(simulation, attribute);
                // The receptor is created from the attribute first, then its settings and position
                // are read from the node.
                receptor.load(node, simulation);
                return receptor;
            }
            catch (Exception e)
            {
                throw new Exception("Error loading receptor", e);
            }
        }

        public override void load(XmlNode node, GridSimulation simulation)
        {
            base.load(node, simulation);
            int ix = (int)XmlHelpers.getMandatoryChildAsDouble(node, "x");
            int iy = (int)XmlHelpers.getMandatoryChildAsDouble(node, "y");
            Position = new IntPoint(ix, iy);
        }

        public override void evaluate(double value, double activation, int activationOrder, byte priority)
        {
            // Absolute receptors merge their value using the call's priority, the position
            // priority and activationOrder; relative ones pass their rescaled value to the
            // attribute's addValue with only activation and priority.
            if (IsAbsolute)
            {
                m_value = computeResultingValue(value);
                m_attribute.mergeValue(m_value, activation, priority, m_positionPriority, activationOrder);
            }
            else
            {
                m_value = computeResultingValueRelative(value);
                m_attribute.addValue(m_value, activation, priority);
            }
        }

        private IntPoint m_position;
        public override IntPoint Position
        {
            get
            {
                return m_position;
            }
            set
            {
                // Nothing happens when the position is unchanged. Otherwise a preview handler
                // returning true cancels the move, and listeners receive the new and old positions
                // only after the priority has been updated.
                if (value.X != Position.X || value.Y != Position.Y)
                {
                    if (!firePreviewPositionChanged(value))
                    {
                        var oldPosition = m_position;
                        rawSetPosition(value);
                        firePositionChanged(value, oldPosition);
                    }
                }
            }
        }

        public override void rawSetPosition(IntPoint newPosition)
        {
            m_position = newPosition;
            computePositionPriority();
        }

        private ushort m_positionPriority;
        public override ushort PositionPriority
        {
            get
            {
                return m_positionPriority;
            }
        }

        private void computePositionPriority()
        {
            // Row-major ordering key, e.g. (5, 2) gives 2 * 3000 + 5 = 6005; the ushort cast keeps
            // only the low 16 bits, so results above 65535 wrap around.
            m_positionPriority = (ushort)(Position.Y * 3000 + Position.X);
        }
    }
}
