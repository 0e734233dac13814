/*
 * Tooltip control that fills two text boxes from a receptor: its attribute name, and its category
 * run through ViewConstants.capitalize, joined to its fixture group by a dash.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LE2.Model;
using LE2.Model.Grid;
using LE.View;

namespace LE2.View.Grid
{
    public partial class GridReceptorTooltipControl : UserControl
    {        
        public GridReceptorTooltipControl()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// The receptor, its Attribute and that attribute's Fixture must all be non-null, because
        /// each one is dereferenced here.
        /// </summary>
        public void setReceptor(Receptor receptor)
        {
            nameBox.Text = receptor.Attribute.Name;
            descBox.Text = ViewConstants.capitalize(receptor.Attribute.Category) + " - " + receptor.Attribute.Fixture.Group;
        }
    }
}
