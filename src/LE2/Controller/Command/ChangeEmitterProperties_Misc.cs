/*
 * Three undoable commands that each set one emitter property on a list of emitters: position
 * interpolation, whether speed is multiplied by the parent, and the range shape. Each builds on
 * the generic ChangeEmittersCommand, with the property's type as its argument. Each
 * internalExecute writes the new value to one emitter and returns the value it replaced, and each
 * internalUndo writes an old value back.
 */
using System.Collections.Generic;
using LE2.Model.Grid;

namespace LE2.Controller.Command
{

    public class SetEmitterInterpolatePositionCommand : ChangeEmittersCommand<bool>
    {
        public SetEmitterInterpolatePositionCommand(List<Emitter> emitters, bool interpolate) : base(emitters, interpolate) { }

        protected override bool internalExecute(Emitter emitter, bool newValue)
        {
            // The old value must be read before the assignment so it can be returned for undo;
            // reversing these lines would return the new value instead.
            bool old = emitter.InterpolatePosition;
            emitter.InterpolatePosition = newValue;
            return old;
        }

        protected override void internalUndo(Emitter emitter, bool oldValue)
        {
            emitter.InterpolatePosition = oldValue;
        }
    }

    public class SetEmitterDelaySpeedMultByParentCommand : ChangeEmittersCommand<bool>
    {
        public SetEmitterDelaySpeedMultByParentCommand(List<Emitter> emitters, bool speedMultipliedByParent) : base(emitters, speedMultipliedByParent) { }

        protected override bool internalExecute(Emitter emitter, bool newValue)
        {
            bool old = emitter.SpeedMultipliedByParent;
            emitter.SpeedMultipliedByParent = newValue;
            return old;
        }

        protected override void internalUndo(Emitter emitter, bool oldValue)
        {
            emitter.SpeedMultipliedByParent = oldValue;
        }
    }

    public class SetEmitterRangeShapeCommand : ChangeEmittersCommand<Emitter.ERangeShape>
    {
        public SetEmitterRangeShapeCommand(List<Emitter> emitters, Emitter.ERangeShape shape) : base(emitters, shape) { }

        /// <summary>
        /// This uses the same capture-then-assign order as the bool commands, here for the
        /// ERangeShape enum.
        /// </summary>
        protected override Emitter.ERangeShape internalExecute(Emitter emitter, Emitter.ERangeShape newValue)
        {
            Emitter.ERangeShape old = emitter.RangeShape;
            emitter.RangeShape = newValue;
            return old;
        }

        protected override void internalUndo(Emitter emitter, Emitter.ERangeShape oldValue)
        {
            emitter.RangeShape = oldValue;
        }
    }
}
