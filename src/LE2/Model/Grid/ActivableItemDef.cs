/*
 * Holds the marker id for a disabled activable item and the delegate types used to report name, id
 * and activation changes.
 */
namespace LE2.Model.Grid
{
    public class ActivableItemDef
    {
        public const string DISABLED_ID = "";

        public delegate void NameChangedHandler(ActivableItem item, string newName);
        public delegate bool ActivableBeforeIdChangeHandler(ActivableItem item, string oldName, ref string newName);
        public delegate void ActivableIdChangedHandler(ActivableItem item);
        public delegate void ActivationChangeHandler(bool activated);
    }
}
