/*
 * Undoable palette commands that CommandKeeper runs: each execute applies the change through redo
 * and returns whether it is worth keeping, and undo puts back what it saw. Adding and deleting go
 * through ColorPaletteManager. Deletion also clears the colour from every receptor of every grid
 * that used it. The gradient command writes its stored arrays straight onto the SuperColor.
 */
using System.Collections.Generic;
using System.Linq;
using LE.Model.Color;
using LE2.Model.ColorPalette;
using LE2.Model.Grid;

namespace LE2.Controller.Command
{
    public class NewSuperColorCommand : Command
    {
        private readonly ColorPaletteManager m_manager;
        private readonly SuperColor m_color;

        public NewSuperColorCommand(ColorPaletteManager manager, SuperColor color)
        {
            m_manager = manager;
            m_color = color;
        }

        public bool execute()
        {
            // Always reports a change, so the command is always kept for undo.
            redo();
            return true;
        }

        public void undo()
        {
            m_manager.removeColor(m_color);
        }

        public void redo()
        {
            m_manager.addColor(m_color);
        }

        public string Name
        {
            get { return "New color"; }
        }
    }

    /// <summary>Removes a colour from the palette and from the receptors that use it; undo gives it back to them.</summary>
    public class DeleteSuperColorCommand : Command
    {
        private readonly ColorPaletteManager m_manager;
        private readonly SuperColor m_color;
        private readonly GridManager m_gridManager;
        private List<Receptor> m_receptors;

        public DeleteSuperColorCommand(ColorPaletteManager manager, SuperColor color, GridManager gridManager)
        {
            m_manager = manager;
            m_color = color;
            m_gridManager = gridManager;
        }

        public bool execute()
        {
            // The receptors are collected once, at execute time, so later redo and undo clear and
            // restore this same set, not whichever receptors use the colour at that later moment.
            m_receptors = m_gridManager.Grids.SelectMany(g => g.Receptors).Where(r => r.SuperColor == m_color).ToList();
            redo();
            return true;
        }

        public void undo()
        {
            // Undo reverses redo's order: the colour is back in the palette before the receptors
            // point at it again.
            m_manager.addColor(m_color);
            foreach (Receptor receptor in m_receptors) receptor.SuperColor = m_color;
        }

        public void redo()
        {
            foreach (Receptor receptor in m_receptors) receptor.SuperColor = null;
            m_manager.removeColor(m_color);
        }

        public string Name
        {
            get { return "Delete color"; }
        }
    }

    /// <summary>Sets the gradient of a colour as edited (the editor may already have shown it live); false when it is unchanged.</summary>
    public class SetSuperColorGradientCommand : Command
    {
        private readonly SuperColor m_color;
        private readonly HSL[] m_colors, m_oldColors;
        private readonly bool m_equidistant, m_oldEquidistant;
        private readonly bool m_snap, m_oldSnap;

        public SetSuperColorGradientCommand(SuperColor color, HSL[] colors, bool equidistant, bool snap,
                                            HSL[] oldColors, bool oldEquidistant, bool oldSnap)
        {
            m_color = color;
            // Both arrays are copied on construction, so later edits to the caller's arrays change
            // neither what redo applies nor what undo restores.
            m_colors = copy(colors);
            m_equidistant = equidistant;
            m_snap = snap;
            m_oldColors = copy(oldColors);
            m_oldEquidistant = oldEquidistant;
            m_oldSnap = oldSnap;
        }

        public bool execute()
        {
            // Lengths are checked first because Zip stops at the shorter array. Example: old and
            // new both [a, b] with unchanged flags gives false, so CommandKeeper keeps nothing.
            bool sameColors = m_colors.Length == m_oldColors.Length && m_colors.Zip(m_oldColors, (a, b) => a.Equals(b)).All(same => same);
            if (sameColors && m_equidistant == m_oldEquidistant && m_snap == m_oldSnap) return false;
            redo();
            return true;
        }

        public void undo()
        {
            apply(m_oldColors, m_oldEquidistant, m_oldSnap);
        }

        public void redo()
        {
            apply(m_colors, m_equidistant, m_snap);
        }

        public string Name
        {
            get { return "Change color"; }
        }

        private void apply(HSL[] colors, bool equidistant, bool snap)
        {
            // A fresh copy each time keeps the command's own arrays apart from the array the
            // colour holds.
            m_color.Colors = copy(colors);
            m_color.EquidistantColors = equidistant;
            m_color.SnapTransitions = snap;
        }

        private static HSL[] copy(HSL[] colors)
        {
            return colors.Select(c => new HSL(c)).ToArray();
        }
    }
}
