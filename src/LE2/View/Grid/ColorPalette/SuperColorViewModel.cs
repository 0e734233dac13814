/*
 * Mirrors a model SuperColor (name, gradient colours, equidistant and snap flags) as dependency
 * properties, with changes flowing both ways. Model events update the properties while
 * m_isUpdateSuspended is set, so the change callbacks do not write back to the model. Edits from
 * the UI reach the model through those callbacks: a rename goes through CommandKeeper, while the
 * gradient and flags are set directly. startColorChange, cancelColorChange and commitColorChange
 * wrap a gradient edit: the snapshot is restored on cancel or paired with the final values in a
 * command on commit.
 */
using LE.Model.Color;
using LE2.Controller.Command;
using LE2.Model.ColorPalette;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LE2.View.Grid.ColorPalette
{
    public class SuperColorViewModel : DependencyObject
    {
        public delegate void NameChangedHandler(SuperColorViewModel color);

        public static readonly DependencyProperty NameProperty;
        public static readonly DependencyProperty GradientColorsProperty;
        public static readonly DependencyProperty EquidistantColorsProperty;
        public static readonly DependencyProperty SnapTransitionsProperty;

        static SuperColorViewModel()
        {
            // WPF invokes these changed callbacks only when the new value differs. For the colour
            // list, that means a different list instance.
            NameProperty = DependencyProperty.Register(nameof(Name), typeof(string), typeof(SuperColorViewModel),
                new PropertyMetadata("Color", onNameChanged, onCoerceName));
            GradientColorsProperty = DependencyProperty.Register(nameof(GradientColors), typeof(IList<HSL>), typeof(SuperColorViewModel),
                new PropertyMetadata(new HSL[] { }, onGradientColorsChanged));
            EquidistantColorsProperty = DependencyProperty.Register(nameof(EquidistantColors), typeof(bool), typeof(SuperColorViewModel),
                new PropertyMetadata(false, onEquidistantColorsChanged));
            SnapTransitionsProperty = DependencyProperty.Register(nameof(SnapTransitions), typeof(bool), typeof(SuperColorViewModel),
                new PropertyMetadata(false, onSnapTransitionsChanged));
        }

        /// <summary>
        /// True between startColorChange and cancel or commit; the following three fields hold the
        /// snapshot taken at the start.
        /// </summary>
        bool m_isChangingColor = false;
        HSL[] m_colorsBeforeChange = null;
        bool m_equidistantColorsBeforeChange = false;
        bool m_snapTransitionsBeforeChange = false;
        /// <summary>
        /// While true, the changed callbacks skip writing to the model. It is set around every
        /// update that comes from the model, including the initial load in the constructor.
        /// </summary>
        bool m_isUpdateSuspended;
        SuperColor m_color;

        /// <summary>
        /// Values are loaded with updates suspended so construction issues no rename command and
        /// writes nothing back. Model events are subscribed only afterwards.
        /// </summary>
        public SuperColorViewModel(SuperColor color)
        {
            m_color = color;
            m_isUpdateSuspended = true;
            Name = color.Name;
            EquidistantColors = color.EquidistantColors;
            SnapTransitions = color.SnapTransitions;
            GradientColors = color.Colors.ToList();
            m_isUpdateSuspended = false;

            color.NameChanged += color_NameChanged;
            color.ColorsChanged += color_ColorsChanged;
            color.EquidistantColorsChanged += Color_EquidistantColorsChanged;
            color.SnapTransitionsChanged += Color_SnapTransitionsChanged;
        }

        public SuperColor SuperColor
        {
            get { return m_color; }
        }

        /// <summary>
        /// Unsubscribes from all four model events so the model stops updating this view model;
        /// call it when discarding the view model.
        /// </summary>
        public void delete()
        {
            m_color.NameChanged -= color_NameChanged;
            m_color.ColorsChanged -= color_ColorsChanged;
            m_color.EquidistantColorsChanged -= Color_EquidistantColorsChanged;
            m_color.SnapTransitionsChanged -= Color_SnapTransitionsChanged;
        }

        /// <summary>
        /// Like the other model handlers, this one re-queues itself onto the UI thread when needed,
        /// then copies the model value with updates suspended.
        /// </summary>
        private void color_ColorsChanged(SuperColor color)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    color_ColorsChanged(color);
                }), null);
                return;
            }

            m_isUpdateSuspended = true;
            GradientColors = m_color.Colors;
            m_isUpdateSuspended = false;
        }

        private void Color_EquidistantColorsChanged(SuperColor color)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    Color_EquidistantColorsChanged(color);
                }), null);
                return;
            }

            m_isUpdateSuspended = true;
            EquidistantColors = m_color.EquidistantColors;
            m_isUpdateSuspended = false;
        }

        private void Color_SnapTransitionsChanged(object sender, bool e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    Color_SnapTransitionsChanged(sender, e);
                }), null);
                return;
            }

            m_isUpdateSuspended = true;
            SnapTransitions = m_color.SnapTransitions;
            m_isUpdateSuspended = false;
        }

        private void color_NameChanged(SuperColor color)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    color_NameChanged(color);
                }), null);
                return;
            }

            m_isUpdateSuspended = true;
            Name = m_color.Name;
            m_isUpdateSuspended = false;
        }

        public event NameChangedHandler NameChanged;

        public string Name
        {
            get
            {
                return GetValue(NameProperty) as string;
            }
            set
            {
                SetValue(NameProperty, value);
            }
        }
        public bool EquidistantColors
        {
            get
            {
                return (bool)GetValue(EquidistantColorsProperty);
            }
            set
            {
                SetValue(EquidistantColorsProperty, value);
            }
        }
        public bool SnapTransitions
        {
            get
            {
                return (bool)GetValue(SnapTransitionsProperty);
            }
            set
            {
                SetValue(SnapTransitionsProperty, value);
            }
        }


        /// <summary>
        /// Takes a copy of the current gradient so later live edits, which already reach the model,
        /// do not change the snapshot.
        /// </summary>
        public void startColorChange()
        {
            m_colorsBeforeChange = this.GradientColors.ToArray().Clone() as HSL[];
            m_equidistantColorsBeforeChange = this.EquidistantColors;
            m_snapTransitionsBeforeChange = this.SnapTransitions;
            m_isChangingColor = true;
        }

        /// <summary>
        /// Assigning the snapshot raises the changed callbacks with updates not suspended, so the
        /// old values are also written back to the model. It does nothing outside an edit.
        /// </summary>
        public void cancelColorChange()
        {
            if (m_isChangingColor)
            {
                GradientColors = m_colorsBeforeChange;
                EquidistantColors = m_equidistantColorsBeforeChange;
                SnapTransitions = m_snapTransitionsBeforeChange;
                m_isChangingColor = false;
            }
        }

        /// <summary>
        /// Returns null when no edit was started. Otherwise the command carries both the new values
        /// and the snapshot; the model already holds the new values.
        /// </summary>
        public Command commitColorChange()
        {
            if (m_isChangingColor)
            {
                m_isChangingColor = false;
                return new SetSuperColorGradientCommand(SuperColor, GradientColors.ToArray(), EquidistantColors, SnapTransitions, m_colorsBeforeChange, m_equidistantColorsBeforeChange, m_snapTransitionsBeforeChange);
            }
            return null;
        }

        public IList<HSL> GradientColors
        {
            get
            {
                return GetValue(GradientColorsProperty) as IList<HSL>;
            }
            set
            {
                SetValue(GradientColorsProperty, value);
            }
        }


        private static object onCoerceName(DependencyObject d, object value)
        {
            return value;
        }

        /// <summary>
        /// NameChanged fires before the suspend check, so listeners hear about model-driven renames
        /// as well. Only UI renames become a RenameSuperColorCommand.
        /// </summary>
        private static void onNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SuperColorViewModel color = d as SuperColorViewModel;
            if (color == null)
                return;
            if (color.NameChanged != null)
                color.NameChanged(color);
            if (color.m_isUpdateSuspended == true)
                return;
            CommandKeeper.execute(new RenameSuperColorCommand(color.m_color, e.NewValue as string));
        }



        private static void onEquidistantColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SuperColorViewModel color = d as SuperColorViewModel;
            if (color == null)
                return;
            if (color.m_isUpdateSuspended == true)
                return;
            color.m_color.EquidistantColors = (bool)e.NewValue;
        }

        private static void onSnapTransitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SuperColorViewModel color = d as SuperColorViewModel;
            if (color == null)
                return;
            if (color.m_isUpdateSuspended == true)
                return;
            color.m_color.SnapTransitions = (bool)e.NewValue;
        }

        private static void onGradientColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SuperColorViewModel color = d as SuperColorViewModel;
            if (color == null)
                return;
            if (color.m_isUpdateSuspended == true)
                return;
            // The model receives an array copy of the new list.
            color.m_color.Colors = (e.NewValue as IList<HSL>).ToArray();
        }
    }

}
