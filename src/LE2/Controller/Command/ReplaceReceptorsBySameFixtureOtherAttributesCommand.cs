/*
 * Rebinds every receptor on a grid to another attribute of the same fixture, as an undoable
 * command. The receptors are captured when the command is built. execute looks up a replacement
 * attribute for each one, rebuilds the receptor from its saved XML with that attribute and default
 * configuration, then swaps old for new on the grid and reports the count. undo and redo exchange
 * the same two lists.
 */
using LE.Model.Fixtures;
using LE2.Model;
using LE2.Model.Grid;
using LE2.Model.Macro;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = LE.Model.Fixtures.Attribute;

namespace LE2.Controller.Command
{
    public class ReplaceReceptorsBySameFixtureOtherAttributes : Command
    {
        private List<Receptor> m_oldReceptors, m_newReceptors = new List<Receptor>();
        private GridSimulation m_grid;
        private List<Attribute> m_attributes;
        private System.Xml.XmlDocument m_savedoc;
        private System.Xml.XmlNode m_xmlNode;

        public ReplaceReceptorsBySameFixtureOtherAttributes(GridSimulation grid, List<Attribute> attributes)
        {
            m_grid = grid;
            // This is a snapshot taken at construction; receptors added to the grid afterwards are
            // not part of the command.
            m_oldReceptors = new List<Receptor>(grid.Receptors);
            m_attributes = new List<Attribute>(attributes);
            m_savedoc = new System.Xml.XmlDocument();
            m_xmlNode = m_savedoc.CreateElement("node");
        }

        public bool execute()
        {
            
            var orig = new List<Receptor>(m_oldReceptors);
            // Reused to hold only the receptors that get replaced, paired by position with
            // m_newReceptors.
            m_oldReceptors = new List<Receptor>(orig.Count);
            foreach (var oldReceptor in orig)
            {
                Attribute newAttribute = findAttributeForFixture(oldReceptor.Attribute.Fixture, oldReceptor.Attribute.DifferenciatorIndex);
                // A receptor stays as it is if its fixture has no attribute in the list, or if the
                // best match is the attribute it already uses.
                if (newAttribute != null && oldReceptor.Attribute != newAttribute)
                {
                    Receptor newReceptor = replaceReceptorAttribute(oldReceptor, newAttribute);
                    m_newReceptors.Add(newReceptor);
                    m_oldReceptors.Add(oldReceptor);
                }
            }

            m_grid.deleteReceptors(m_oldReceptors);
            m_grid.addReceptors(m_newReceptors, false);
            if (m_newReceptors.Count > 0)
                m_grid.Console.EventHandler.onInfo(m_newReceptors.Count + "/" + orig.Count + " Attributes Replaced", "");
            else
                m_grid.Console.EventHandler.onInfo("No Attributes Replaced", "");
            return m_newReceptors.Count > 0;
        }

        public void undo()
        {
            m_grid.deleteReceptors(m_newReceptors);
            m_grid.addReceptors(m_oldReceptors, true);
        }

        public void redo()
        {
            m_grid.deleteReceptors(m_oldReceptors);
            m_grid.addReceptors(m_newReceptors, true);
        }

        public string Name
        {
            get
            {
                return "Replace attributes";
            }
        }

        /// <summary>
        /// Prefers the attribute of the same fixture with the same differenciator index, otherwise
        /// the first attribute of that fixture in list order, otherwise null. With A (fixture F,
        /// index 0) and B (F, 1): a receptor on F with index 1 gets B, one with index 2 gets A, and
        /// one on another fixture gets null.
        /// </summary>
        private Attribute findAttributeForFixture(Fixture fixture, int differenciatorIndex)
        {

            Attribute fallback = null;
            foreach (var attribute in m_attributes)
            {
                if (attribute.Fixture == fixture)
                {
                    if (attribute.DifferenciatorIndex == differenciatorIndex)
                    {
                        return attribute;
                    }
                    else if (fallback == null)
                        fallback = attribute; 
                }
            }

            return fallback;
        }

        private Receptor replaceReceptorAttribute(Receptor receptor, Attribute attribute)
        {
            // One scratch XML node is overwritten for each receptor.
            receptor.save(m_xmlNode);
            var newReceptor = MasterReceptor.load(m_grid.Console.Registrar, m_xmlNode, m_grid, attribute);
            newReceptor.useDefaultConfig();
            return newReceptor;
        }
    }
}
