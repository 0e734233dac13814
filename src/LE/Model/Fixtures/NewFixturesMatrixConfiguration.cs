/*
 * Carries the settings for adding a grid of fixtures; the constructor sets empty strings, zero for
 * the address, universe and gaps, and a 1 by 1 size, while the start corner defaults to
 * bottom_left.
 */
namespace LE.Model.Fixtures
{
    /// <summary>
    /// Parameters for the "new fixture matrix dialog"
    /// </summary>
    public class NewFixturesMatrixConfiguration
    {
        public string modeId;
        public int dmxAddress;
        public int dmxUniverseId;
        public int gapNbFixtures;
        public int gapToInsertAfterNbFixtures;
        public string name;

        public int width;
        public int height;
        public bool snake;

        /// <summary>
        /// The constructor does not set this, so it keeps the enum's zero value, horizontal.
        /// </summary>
        public Orientation orientation;
        public StartCorner startCorner = StartCorner.bottom_left;
        
        public NewFixturesMatrixConfiguration()
        {
            this.modeId = "";
            this.dmxAddress = 0;
            this.name = "";
            this.dmxUniverseId = 0;
            this.gapNbFixtures = 0;
            this.gapToInsertAfterNbFixtures = 0;
            this.width = 1;
            this.height = 1;
        }

        public enum StartCorner { top_left, top_right, bottom_left, bottom_right };
        public enum Orientation { horizontal, vertical };
    }
}
