using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LE.Model;
using LE2.Model.Fixtures;
using LE2.Model.Grid;
using EAttributeType = LE.Model.Fixtures.Attribute.EAttributeType;

namespace LE2.Controller.Command
{
    public class SetEmitterColorIndexCommand : SetPropertyCommand<Emitter, int>
    {
        public SetEmitterColorIndexCommand(List<Emitter> emitters, int colorIndex)
            : base("Change source", emitters, e => e.ColorIndex, (e, v) => e.ColorIndex = v, colorIndex) { }
    }

    /// <summary>The "Shader mode" box of the source panel (each square evaluated on its own): Emitter.ShaderMode.</summary>
    public class SetEmitterEvaluateIndependentSquareCommand : SetPropertyCommand<Emitter, bool>
    {
        public SetEmitterEvaluateIndependentSquareCommand(List<Emitter> emitters, bool independent)
            : base("Change source", emitters, e => e.ShaderMode, (e, v) => e.ShaderMode = v, independent) { }
    }

    /// <summary>
    /// Multiplier and transform are one value, so they are set, compared and undone together.
    /// </summary>
    public class SetEmitterDelaySpeedMultCommand : SetPropertyCommand<Emitter, (Point, Emitter.EDelaySpeedTransform)>
    {
        public SetEmitterDelaySpeedMultCommand(List<Emitter> emitters, Point mult, Emitter.EDelaySpeedTransform transform)
            : base("Change source", emitters, e => (e.DelaySpeedMult, e.DelaySpeedTransform),
                   (e, v) => { e.DelaySpeedMult = v.Item1; e.DelaySpeedTransform = v.Item2; }, (mult, transform)) { }
    }

    public class SetEmitterDelaySpeedProfileCommand : SetPropertyCommand<Emitter, Emitter.EDelaySpeedProfile>
    {
        public SetEmitterDelaySpeedProfileCommand(List<Emitter> emitters, Emitter.EDelaySpeedProfile profile)
            : base("Change source", emitters, e => e.DelaySpeedProfile, (e, v) => e.DelaySpeedProfile = v, profile) { }
    }

    /// <summary>All directions off when every source has them all, else all on.</summary>
    public class ToggleEmittersAllDirectionCommand : SetPropertyCommand<Emitter, Emitter.EDirections>
    {
        public ToggleEmittersAllDirectionCommand(List<Emitter> emitters)
            : base("Change source direction", emitters, e => e.Direction, (e, v) => e.Direction = v,
                   emitters.All(e => e.Direction == Emitter.EDirections.all) ? Emitter.EDirections.none : Emitter.EDirections.all) { }
    }

    /// <summary>Turns one direction on or off on each source, keeping its other directions.</summary>
    public class ToggleEmittersDirectionCommand : SetPropertyCommand<Emitter, Emitter.EDirections>
    {
        public ToggleEmittersDirectionCommand(List<Emitter> emitters, Emitter.EDirections direction, bool value)
            : base("Change source direction", emitters, e => e.Direction, (e, v) => e.Direction = v,
                   e => value ? e.Direction | direction : e.Direction & ~direction) { }
    }

    /// <summary>
    /// Receptor change that the UI keeps feeding while the user drags a control: it stays modifiable (CanBeModified)
    /// for 1 s after the last change and not after undo. execute only takes the "before" snapshot; the "after" one is
    /// taken at the first undo, when no more changes can come.
    /// </summary>
    public abstract class ModifiableReceptorsCommand : ChangeReceptorsCommand
    {
        private static readonly TimeSpan MODIFIABLE_DURATION = TimeSpan.FromSeconds(1);

        private bool m_isUndone;
        private DateTime m_lastChange = DateTime.Now;

        /// <summary>
        /// Copied so later changes to the caller's list don't reach this command.
        /// </summary>
        protected ModifiableReceptorsCommand(List<Receptor> receptors, GridSimulation simulation)
            : base(new List<Receptor>(receptors), simulation)
        {
        }

        protected override bool ForceEmptyExecute
        {
            get { return true; }
        }

        /// <summary>True while new values may still go into this command rather than into a new one.</summary>
        public bool CanBeModified
        {
            get { return !m_isUndone && DateTime.Now - m_lastChange < MODIFIABLE_DURATION; }
        }

        protected void change(Action<Receptor> action)
        {
            m_lastChange = DateTime.Now;
            // Each change restarts the one-second window.
            foreach (Receptor receptor in m_receptors) action(receptor);
        }

        public override void undo()
        {
            m_isUndone = true;
            // The after state is taken only at the first undo, once no more changes can come.
            // Later redos use it.
            snapShotAfterStateIfNotDone();
            base.undo();
        }
    }

    /// <summary>Sets the output range of receptors from the range control (logical values of the first receptor).</summary>
    public class SetReceptorsRangeCommand : ModifiableReceptorsCommand
    {
        public SetReceptorsRangeCommand(List<Receptor> receptors, GridSimulation simulation)
            : base(receptors, simulation)
        {
        }

        public void setIntermediateValues(double min, double max)
        {
            Receptor first = m_receptors.FirstOrDefault();
            // No receptors: nothing changes.
            if (first == null) return;
            // The first receptor's logical range and mode give the scale for all. It runs 0 to 100
            // for absolute receptors and -100 to 100 otherwise.
            double low = first.IsAbsolute ? 0 : -100;
            double scaleMin = Constants.scale(min, first.LogicalMinimum, first.LogicalMaximum, low, 100);
            double scaleMax = Constants.scale(max, first.LogicalMinimum, first.LogicalMaximum, low, 100);
            change(r =>
            {
                r.ScaleMinimum = scaleMin;
                r.ScaleMaximum = scaleMax;
            });
        }
    }

    /// <summary>
    /// Aims pan/tilt receptors from the pan/tilt control: degrees gives the pan (less the fixture's monitor offset),
    /// radius the tilt (1 = 0° at the edge, 0 = 90° at the centre). The receptor's range keeps its width and is
    /// centred on the new position.
    /// </summary>
    public class SetReceptorsPanTiltCommand : ModifiableReceptorsCommand
    {
        public SetReceptorsPanTiltCommand(List<Receptor> receptors, GridSimulation simulation)
            : base(receptors, simulation)
        {
        }

        public void setIntermediateValues(double degrees, double radius)
        {
            // Radius 1 gives a tilt of 0, radius 0 gives 90, and 0.5 gives 45.
            double tilt = 90 * (1 - Constants.restrainValue(radius, 0, 1));
            change(r =>
            {
                LE.Model.Fixtures.Attribute attribute = r.Attribute;
                double value;
                if (attribute.Type == EAttributeType.pan)
                {
                    // Whole turns bring pan into the logical range. A turn is taken off only while
                    // the result stays at or above the minimum. With range -270..270, 300 becomes
                    // -60; with minimum 0, -30 becomes 330.
                    value = degrees - attribute.MonitorOffsetDegrees;
                    while (value < attribute.LogicalMinimum) value += 360;
                    while (value > attribute.LogicalMaximum && value - 360 >= attribute.LogicalMinimum) value -= 360;
                }
                else if (attribute.Type == EAttributeType.tilt)
                {
                    value = tilt;
                }
                else
                {
                    // This returns from the lambda only: other attribute types are left as they
                    // are, and the loop goes on.
                    return;
                }
                double percent = Constants.scale(value, attribute.LogicalMinimum, attribute.LogicalMaximum, 0, 100);
                // Both ends shift by the gap between the range's middle and the target, so the
                // width is kept. A range of 20..40 aimed at 50 becomes 40..60.
                r.offsetScales(percent - (r.ScaleMinimum + r.ScaleMaximum) / 2);
            });
        }

        /// <summary>Scales the pan ranges by panMult and the tilt ranges by tiltMult, around their middles.</summary>
        public void multiplyRanges(double panMult, double tiltMult)
        {
            change(r =>
            {
                if (r.Attribute.Type == EAttributeType.pan) r.multiplyScales(panMult);
                else if (r.Attribute.Type == EAttributeType.tilt) r.multiplyScales(tiltMult);
            });
        }

        /// <summary>Shifts the pan and tilt ranges (in percent of the attribute's range).</summary>
        public void offsetRanges(double panOffset, double tiltOffset)
        {
            change(r =>
            {
                if (r.Attribute.Type == EAttributeType.pan) r.offsetScales(panOffset);
                else if (r.Attribute.Type == EAttributeType.tilt) r.offsetScales(tiltOffset);
            });
        }
    }

    /// <summary>Gives the receptors that have output ranges (gobos, colour wheels...) the minimum and maximum of a range.</summary>
    public class SetReceptorsOutputRangeCommand : ChangeReceptorsCommand
    {
        private readonly OutputRange m_range;
        private readonly IConsole m_console;

        public SetReceptorsOutputRangeCommand(List<Receptor> receptors, GridSimulation simulation, OutputRange range, IConsole console)
            : base(new List<Receptor>(receptors), simulation)
        {
            m_range = range;
            m_console = console;
        }

        protected override void executeInternal(List<Receptor> receptors)
        {
            // Held while both ends are set, so code taking the console lock never sees a new
            // minimum with an old maximum.
            lock (m_console.LockObject)
            {
                // Receptors without an output range evaluator are left out and keep their range.
                foreach (Receptor receptor in receptors.Where(r => r.Attribute.OutputRangeEvaluator != null))
                {
                    receptor.ScaleMinimum = m_range.Min;
                    receptor.ScaleMaximum = m_range.Max;
                }
            }
        }
    }
}
