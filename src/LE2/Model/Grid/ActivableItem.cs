/*
 * Contract for a named item with a settable id, an activation state, and formulas for activation
 * and a time multiplier.
 */
using LE.Model;

namespace LE2.Model.Grid
{
    public interface ActivableItem
    {
        /// <summary>
        /// Raised before the id changes, and paired with ActivableIdChanged, which is raised after
        /// the change.
        /// </summary>
        event ActivableItemDef.ActivableBeforeIdChangeHandler ActivableBeforeIdChange;
        event ActivableItemDef.ActivableIdChangedHandler ActivableIdChanged;
        string ActivableId { get; set; }

        event ActivableItemDef.NameChangedHandler NameChanged;
        string Name { get; set; }

        event ActivableItemDef.ActivationChangeHandler ActivationChange;
        bool IsActivated { get; }

        BaseFormula ActivationFormula { get; }
        BaseFormula TimeMultiplierFormula { get; }
    }
}
