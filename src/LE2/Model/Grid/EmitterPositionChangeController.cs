/*
 * Contract that decides whether an emitter may move, and may adjust the requested position through
 * the ref argument.
 */
using LE.Model;

namespace LE2.Model.Grid
{
    public interface EmitterPositionChangeController
    {
        bool trySetEmitterPosition(Emitter emitter, ref IntPoint newPos, bool isInEvaluate);
    }
}
