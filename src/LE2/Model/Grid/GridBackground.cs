/*
 * Describes a grid background as a media slot paired with one of its output types. save writes it
 * to XML as the slot's id and the enum's integer value, and load rebuilds it by looking that id up
 * in a MediaManager. Two instances are equal only when they share the same slot object and output
 * type.
 */
using System.Xml;

using LE.Model;

using LE2.Model.Media;

namespace LE2.Model.Grid
{
    public class GridBackground
    {
        private MediaSlot m_slot;
        private MediaSlotOutput.OutputType m_outputType;

        public GridBackground(MediaSlot slot, MediaSlotOutput.OutputType outputType)
        {
            m_slot = slot;
            m_outputType = outputType;
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "slotId", Slot.Id);
            XmlHelpers.setAttribute(node, "type", (int)OutputType);
        }
        public static GridBackground load(XmlNode node, MediaManager manager)
        {
            int id = XmlHelpers.getMandatoryAttributeAsInt(node, "slotId");
            int type = XmlHelpers.getMandatoryAttributeAsInt(node, "type");
            // The slot is whatever manager.getSlot returns for the stored id, and the stored
            // integer is cast to the enum with no range check.
            return new GridBackground(manager.getSlot(id), (MediaSlotOutput.OutputType)type);
        }

        public MediaSlot Slot
        {
            get { return m_slot; }
        }
        public MediaSlotOutput.OutputType OutputType
        {
            get { return m_outputType; }
        }

        public override bool Equals(object obj)
        {
            GridBackground oth = obj as GridBackground;
            if (oth == null)
                return false;
            // The casts to object force a reference comparison, so a different MediaSlot instance
            // never matches, even if it has the same id.
            return (object)oth.Slot == (object)Slot && oth.OutputType == OutputType;
        }
        public override int GetHashCode()
        {
            // Equal instances hold the same slot reference and output type, so they always produce
            // the same sum here.
            return Slot.GetHashCode() + OutputType.GetHashCode();
        }
        
    }
}
