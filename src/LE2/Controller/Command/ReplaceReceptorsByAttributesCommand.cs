/*
 * Replaces receptors with copies bound to different attributes, pairing the i-th receptor with the
 * i-th attribute. Each replacement is built by saving the old receptor to a scratch XML node and
 * loading a new MasterReceptor from it with the new attribute and default configuration. execute
 * then removes the replaced receptors from the grid, adds the new ones and reports how many
 * changed. undo and redo swap the two lists back and forth.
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
    public class ReplaceReceptorsByAttributes : Command
    {
        /// <summary>
        /// After execute, m_oldReceptors holds only the receptors that were actually replaced,
        /// matched by position with m_newReceptors.
        /// </summary>
        private List<Receptor> m_oldReceptors, m_newReceptors = new List<Receptor>();
        private GridSimulation m_grid;
        private List<Attribute> m_attributes;
        private System.Xml.XmlDocument m_savedoc;
        private System.Xml.XmlNode m_xmlNode;

        public ReplaceReceptorsByAttributes(GridSimulation grid, List<Receptor> receptors, List<Attribute> attributes)
        {
            m_grid = grid;
            m_oldReceptors = new List<Receptor>(receptors);
            m_attributes = new List<Attribute>(attributes);
            m_savedoc = new System.Xml.XmlDocument();
            m_xmlNode = m_savedoc.CreateElement("node");
        }

        public bool execute()
        {
            int count = m_oldReceptors.Count;
            // Receptors or attributes beyond the length of the shorter list are left unpaired and
            // untouched.
            int j = Math.Min(count, m_attributes.Count);
            var orig = new List<Receptor>(m_oldReceptors);
            m_oldReceptors = new List<Receptor>();
            for (int i = 0; i < j; i++)
            {
                Receptor oldReceptor = orig[i];
                Attribute attribute = m_attributes[i];
                // Pairs whose receptor already uses the target attribute are skipped and stay on
                // the grid.
                if(oldReceptor.Attribute != attribute) { 
                Receptor newReceptor = replaceReceptorAttribute(oldReceptor, attribute);
                m_newReceptors.Add(newReceptor);
                    m_oldReceptors.Add(oldReceptor);
                }
            } 

            m_grid.deleteReceptors(m_oldReceptors);
            m_grid.addReceptors(m_newReceptors, false);
            // The count is measured against all receptors passed in: five receptors with three
            // replaced reads "3/5 Attributes Replaced".
            if (m_newReceptors.Count > 0)
                m_grid.Console.EventHandler.onInfo(m_newReceptors.Count + "/" + count + " Attributes Replaced", "");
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
                return "Replace receptors";
            }
        }

        private Receptor replaceReceptorAttribute(Receptor receptor, Attribute attribute)
        {
            // One XML node is overwritten for each receptor, so each load reads only the receptor
            // just saved.
            receptor.save(m_xmlNode);
            var newReceptor = MasterReceptor.load(m_grid.Console.Registrar, m_xmlNode, m_grid, attribute);
            newReceptor.useDefaultConfig();
            return newReceptor;
        }
    }
}
