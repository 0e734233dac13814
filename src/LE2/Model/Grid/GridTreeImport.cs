/*
 * Builds a lightweight tree of groups and grids read from XML for import, keeping each XmlNode
 * alongside the name and ids read from it. Group.load and Grid.load read only names and ids
 * through the GridGroup and GridSimulation helpers. countGrids and findGridById walk the tree
 * recursively. root is the entry point, and registrarNode and colorsNode hold two more XML nodes
 * kept with the import.
 */
using LE.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace LE2.Model.Grid
{
    /**
     * Helper class to import the tree structure of grids
     */
    public class GridTreeImport
    {
        public class Group {
            public void load(XmlNode groupNode) {
                name = GridGroup.loadName(groupNode);

                node = groupNode;
            }
            public List<Grid> grids = new List<Grid>();
            public List<Group> groups = new List<Group>();
            public string name;
            public XmlNode node;

            public XmlNode parentNode;

            /// <summary>
            /// Counts this group's direct grids plus, recursively, those of every nested group.
            /// </summary>
            public int countGrids()
            {
                int count = grids.Count;
                foreach(var child in groups)
                {
                    count += child.countGrids();
                }
                return count;
            }

            public Grid findGridById(Guid id)
            {
                // Searches this group's own grids first, then each child group in list order; it
                // returns the first match, or null when no grid has the id.
                var grid = grids.FirstOrDefault(x => x.id == id);
                if (grid != null) return grid;
                foreach (var child in groups)
                {
                    grid = child.findGridById(id);
                    if (grid != null) return grid;
                }
                return null;
            }
        }

        public class Grid
        {
            public Guid id;
            public Guid masterId;
            public string name;

            public XmlNode node;
            public void load(XmlNode gridNode) {
                name = GridSimulation.loadName(gridNode);
                id = GridSimulation.loadId(gridNode);
                bool hasStart;
                // Only the master id is kept; the start flag reported through hasStart is
                // discarded.
                masterId = GridSimulation.loadMasterId(gridNode, out hasStart);

                node = gridNode;
            }
        }
        public XmlNode registrarNode = null;
        public XmlNode colorsNode = null;

        public GridTreeImport.Group root;
    }
}
