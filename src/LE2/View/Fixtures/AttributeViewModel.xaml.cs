/*
 * Wraps a model attribute in WPF dependency properties for binding. It copies the name, position
 * and fixture group, then follows the model's change events to keep them updated. Position and
 * group changes are moved onto the dispatcher thread first. Category, order and colour brush are
 * read from the model each time they are requested.
 */
using LE.Model.Fixtures;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace LE2.View.Fixtures
{
    public class AttributeViewModel : DependencyObject
    {
        public static readonly DependencyProperty NameProperty;
        public static readonly DependencyProperty PositionProperty;
        public static readonly DependencyProperty FixtureGroupProperty;
        public static readonly DependencyProperty IsSelectedProperty;

        static AttributeViewModel()
        {
            NameProperty = DependencyProperty.Register(nameof(Name), typeof(string), typeof(AttributeViewModel));
            FixtureGroupProperty = DependencyProperty.Register(nameof(FixtureGroup), typeof(string), typeof(AttributeViewModel));
            PositionProperty = DependencyProperty.Register(nameof(Position), typeof(int), typeof(AttributeViewModel));
            IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(AttributeViewModel));
        }

        private LE.Model.Fixtures.Attribute m_attribute = null;

        /// <summary>
        /// Subscribes to the attribute's and its fixture's events before copying the initial
        /// values. The attribute's Fixture must not be null.
        /// </summary>
        public AttributeViewModel(LE.Model.Fixtures.Attribute attribute)
        {
            m_attribute = attribute;
            attribute.NameChange += attribute_NameChange;
            attribute.PositionChange += attribute_PositionChange;
            attribute.Fixture.GroupChange += Fixture_GroupChange;
            
            Position = attribute.Position;
            Name = attribute.Name;
            FixtureGroup = attribute.Fixture.Group;
        }

        public LE.Model.Fixtures.Attribute Model
        {
            get { return m_attribute; }
        }

        /// <summary>
        /// When raised off the UI thread, the handler re-queues itself through BeginInvoke, because
        /// dependency properties may only be set on their dispatcher's thread.
        /// </summary>
        void attribute_PositionChange(int position)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    attribute_PositionChange(position);
                }));
                return;
            }

            Position = position;
        }

        /// <summary>
        /// Sets the property directly with no dispatcher check, so it relies on NameChange being
        /// raised on the UI thread.
        /// </summary>
        void attribute_NameChange(string name)
        {
            Name = name;
        }


        void Fixture_GroupChange(Fixture fixture)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    Fixture_GroupChange(fixture);
                }));
                return;
            }

            FixtureGroup = fixture.Group;
        }

        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }


        public string Name
        {
            get { return GetValue(NameProperty) as string; }
            set { SetValue(NameProperty, value); }
        }

        /// <summary>
        /// Sort key taken from the owning fixture's IdOrder, not from the attribute name.
        /// </summary>
        public ulong NameOrder
        {
            get { return m_attribute.Fixture.IdOrder; }
        }

        public string Category
        {
            get { return m_attribute.Category; }
        }

        public Brush ColorBrush
        {
            get
            {
                // A new brush is built on every read from the attribute's colour.
                return Grid.GridReceptorControl.getColorBoxBrush(m_attribute.Color, true);
            }
        }


        public string FixtureGroup
        {
            get { return GetValue(FixtureGroupProperty) as string; }
            set { SetValue(FixtureGroupProperty, value); }
        }
    }
}
