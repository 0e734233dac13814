namespace LE.Model.Fixtures
{
    /// <summary>
    /// Parameters for the "new fixture dialog"
    /// </summary>
    public class NewFixtureConfiguration
    {
        public string modeId;
        public bool useNextAvailableAddress;
        public int dmxAddress;
        public int dmxUniverseId;
        public int alignment;
        public int gapNbFixtures;
        public int gapToInsertAfterNbFixtures;

        /// <summary>
        /// Id of the group where the fixtures are added as a subgroup (position and id left empty for automatic placement)
        /// </summary>
        public string id;
        /// <summary>
        /// Never set in the constructor, so it keeps the int default of 0 while id starts as "".
        /// </summary>
        public int position;
        /// <summary>
        /// Group in which the fixture is placed
        /// </summary>
        public string group;


        public NewFixtureConfiguration()
        {
            this.modeId = "";
            this.useNextAvailableAddress = true;
            this.dmxAddress = 0;
            // Alignment starts at 1, unlike the other numeric fields, which start at 0.
            this.alignment = 1;
            this.gapNbFixtures = 0;
            this.gapToInsertAfterNbFixtures = 0;
            this.id = "";
            this.dmxUniverseId = 0;
            this.group = "";
        }
    }
}
