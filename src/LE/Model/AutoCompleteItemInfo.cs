namespace LE.Model
{
    public enum AutoCompleteItemType
    {
        function, variable, constant, macro, separators
    }

    /// <summary>A name the formula editor can complete: its full dotted name and its parts.</summary>
    public class AutoCompleteItemInfo
    {
        public AutoCompleteItemType type;
        public string name;
        public string fullName;
        public int nbParts;
        public string[] parts;

    }
}
