/*
 * Records a change to a set of receptors by saving them to XML before and after the change, then
 * loading the matching snapshot on undo or redo. The change is either an action run on each
 * receptor or, when none is given, a subclass's executeInternal. A subclass that returns true from
 * ForceEmptyExecute skips the change in execute. It then takes the after snapshot later, which
 * snapShotAfterStateIfNotDone does at most once.
 */
using System;
using System.Collections.Generic;
using LE.Model;
using LE.View;
using LE.Controller.SwitchController;
using LE.Controller.Commands;
using System.Xml;
using LE2.Model.Grid;

namespace LE2.Controller.Command
{
    public class ChangeReceptorsCommand : Command
    {
        private Action<Receptor> m_executeAction;
        protected List<Receptor> m_receptors;
        private GridSimulation m_simulation;
        private XmlNode m_beforeNode;
        private XmlNode m_afterNode;

        public ChangeReceptorsCommand(List<Receptor> receptors, GridSimulation simulation, Action<Receptor> executeAction)
        {
            m_simulation = simulation;
            m_receptors = receptors;           
            m_executeAction = executeAction;
        }

        public ChangeReceptorsCommand(List<Receptor> receptors, GridSimulation simulation)
        {
            m_simulation = simulation;
            m_receptors = receptors;          
        }
        
        public bool execute()
        {
            if (m_receptors.Count == 0)
                return false;

            // The before state is taken even in forced mode.
            m_beforeNode = snapshot(m_receptors);

            if (!ForceEmptyExecute)
            {
                if (m_executeAction != null)
                {
                    foreach (var receptor in m_receptors)
                    {
                        m_executeAction(receptor);
                    }
                }
                else
                {
                    executeInternal(m_receptors);
                }

                m_afterNode = snapshot(m_receptors);
            }
           
            // Released after use, because undo and redo rely only on the snapshots.
            m_executeAction = null;
            
            // Without forcing, a change that leaves every saved value the same gives false.
            return ForceEmptyExecute || (m_beforeNode.OuterXml != m_afterNode.OuterXml);
        }

        /// <summary>
        /// False unless a subclass overrides it.
        /// </summary>
        protected virtual bool ForceEmptyExecute { get; }

        protected virtual void executeInternal(List<Receptor> receptors) { }

        public virtual void undo()
        {
            restore(m_receptors, m_beforeNode, m_simulation);
        }

        public virtual void redo()
        {
            restore(m_receptors, m_afterNode, m_simulation);
        }

        public string Name { get { return "Receptor change"; } }

        protected void snapShotAfterStateIfNotDone()
        {
            // Keeps the first after snapshot, so later calls do nothing.
            if (m_afterNode != null)
                return;

            m_afterNode = snapshot(m_receptors);
        }

        private XmlNode snapshot(List<Receptor> receptors)
        {
            XmlNode root = new XmlDocument().createChild("root");
            foreach(var receptor in receptors)
            {
                // One r child per receptor, in list order; restore matches children back by that
                // order.
                receptor.save(root.createChild("r"));
            }

            return root;
        }

        private void restore(List<Receptor> receptors, XmlNode node, GridSimulation grid)
        {
            int index = 0;
            foreach (XmlNode child in node.ChildNodes)
            {
                // Children are matched to receptors by position, and any children beyond the end
                // of the list are skipped.
                if (receptors.Count > index)
                    receptors[index].load(child, grid);
                index++;
            }
        }
    }
}
