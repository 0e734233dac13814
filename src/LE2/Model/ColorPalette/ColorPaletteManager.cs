/*
 * Holds the palette's SuperColor objects in a list, raises ColorAdded and ColorRemoved as they
 * join or leave, and writes or reads them as "color" child elements. load empties the list through
 * reset, so listeners hear a ColorRemoved for each colour, and then merges the node.
 * mergeOverwrite on its own keeps the current colours and updates any colour whose id matches in
 * place, so every holder of that object sees the new gradient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LE.Model;

namespace LE2.Model.ColorPalette
{
    /// <summary>The project's palette of SuperColors (gradients) that receptors and grid functions refer to by id.</summary>
    public class ColorPaletteManager
    {
        public delegate void ColorHandler(SuperColor color);

        public event ColorHandler ColorAdded;
        public event ColorHandler ColorRemoved;

        private readonly List<SuperColor> m_colors = new List<SuperColor>();

        public IEnumerable<SuperColor> Colors
        {
            // Returns a copy, so a caller can iterate while colours are added or removed without
            // the list changing under it.
            get { return m_colors.ToList(); }
        }

        public void addColor(SuperColor color)
        {
            // There is no duplicate check: the same object or id can be added twice, and
            // getColorById then finds the first.
            m_colors.Add(color);
            ColorAdded?.Invoke(color);
        }

        public void removeColor(SuperColor color)
        {
            // ColorRemoved is raised only when the colour was actually in the list.
            if (m_colors.Remove(color)) ColorRemoved?.Invoke(color);
        }

        /// <summary>The colour with this id, or null.</summary>
        public SuperColor getColorById(string id)
        {
            return m_colors.FirstOrDefault(c => c.Id == id);
        }

        public void save(XmlNode node)
        {
            foreach (SuperColor color in m_colors) color.save(node.createChild("color"));
        }

        public void load(XmlNode node)
        {
            reset();
            mergeOverwrite(node);
        }

        /// <summary>Adds the colours of a palette node; a colour with the id of an existing one replaces its gradient and name.</summary>
        public void mergeOverwrite(XmlNode node)
        {
            foreach (XmlNode colorNode in node.ChildNodes)
            {
                if (colorNode.Name != "color") continue;
                SuperColor loaded = new SuperColor();
                loaded.load(colorNode);
                // When several colours share the id, only the first is updated.
                SuperColor existing = getColorById(loaded.Id);
                if (existing == null)
                {
                    addColor(loaded);
                }
                else
                {
                    // Fields are copied into the existing object rather than replacing it, so
                    // references held elsewhere stay valid and no event is raised.
                    existing.Name = loaded.Name;
                    existing.Colors = loaded.Colors;
                    existing.EquidistantColors = loaded.EquidistantColors;
                    existing.SnapTransitions = loaded.SnapTransitions;
                }
            }
        }

        public void reset()
        {
            // Iterates over a copy because removeColor changes m_colors during the loop.
            foreach (SuperColor color in m_colors.ToList()) removeColor(color);
        }
    }
}
