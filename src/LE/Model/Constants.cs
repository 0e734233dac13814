using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LE.Model
{
    /// <summary>
    /// Helpers shared by the whole model: value scaling and restraining, geometry, formatting and the data directory.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Folder name appended to the shared data root by getDataDirectory. Changing it moves
        /// where existing templates and projects are looked for.
        /// </summary>
        public const string DATA_DIRECTORY_NAME = "Jalromex";

        public delegate void DMXWriterNameChangeHandler(IDMXWriter writer, string name);
        public delegate void OnDMXUniversesChangedHandler(List<DMXUniverse> universes);
        public delegate void FixturePositionChangeHanlder(LE.Model.Fixtures.Fixture fixture);
        public delegate void FixtureGroupChangeHanlder(LE.Model.Fixtures.Fixture fixture);
        public delegate void GridAddedHandler(LE2.Model.Grid.GridSimulation grid);
        public delegate void GridDeletedHandler(LE2.Model.Grid.GridSimulation grid);
        public delegate void UserIndexChangeHandler(ISoundAnalyser analyser, int index);
        public delegate void SoundAnalyserStateChangeHandler();

        /// <summary>
        /// Expects min &lt;= max. A NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        public static double restrainValue(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>Maps value from [fromMin, fromMax] to [toMin, toMax] (either range may be reversed); the result stays in the target range.</summary>
        public static double scale(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            // The clamp uses Math.Min/Math.Max so that reversed target ranges work too. For
            // example, scale(25, 0, 100, 10, 0) gives 10 + 25 * (-10) / 100 = 7.5.
            double result = scaleNoRestrain(value, fromMin, fromMax, toMin, toMax);
            return restrainValue(result, Math.Min(toMin, toMax), Math.Max(toMin, toMax));
        }

        public static double scaleNoRestrain(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            // An empty source range would divide by zero and give infinity or NaN, so toMin is
            // returned instead.
            if (fromMax == fromMin) return toMin;
            // The result is not clamped: 5 in [0, 10] to [100, 200] gives 150, but 15 gives 250.
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        /// <summary>Maps a percentage (0-100) to [min, max].</summary>
        public static double scaleFromPercentRange(double percent, double min, double max)
        {
            return scale(percent, 0, 100, min, max);
        }

        /// <summary>Maps value from [min, max] to a percentage (0-100).</summary>
        public static double scaleToPercentRange(double value, double min, double max)
        {
            return scale(value, min, max, 0, 100);
        }

        /// <summary>Angle in degrees (0-360) of the line from point 1 to point 2, counter-clockwise on a screen whose y axis points down.</summary>
        public static double degreesBetweenPoints(double x1, double y1, double x2, double y2)
        {
            // y1 - y2 flips the screen's downward y axis. With point 2 straight above point 1,
            // Atan2(1, 0) gives 90 degrees.
            double degrees = Math.Atan2(y1 - y2, x2 - x1) * 180.0 / Math.PI;
            // Atan2 returns (-180, 180], so negative angles are shifted into [0, 360). For
            // example, -90 becomes 270.
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        public static double distanceBetweenPoints(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        public static string formatException(Exception e, string separator)
        {
            return SubsystemStatus.formatException(e, separator);
        }

        public static string formatStackTrace(Exception e, string separator)
        {
            string str = "";
            // Walks the exception chain from outermost to innermost, with the separator only
            // between entries. A null StackTrace adds nothing.
            while (e != null)
            {
                str += e.StackTrace;
                e = e.InnerException;
                if (e != null) str += separator;
            }
            return str;
        }

        /// <summary>
        /// The folder of the user data shared by every user of the computer (fixture templates, projects, updates):
        /// "Jalromex" in the folder named by the ProgramData environment variable, else in the common application data folder.
        /// </summary>
        public static string getDataDirectory()
        {
            string root = Environment.GetEnvironmentVariable("ProgramData");
            // Used when the variable is unset or empty.
            if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(root, DATA_DIRECTORY_NAME);
        }

        public static bool isAllLetters(string s)
        {
            // Null gives false, but an empty string gives true, because All over no characters is
            // true.
            return s != null && s.All(char.IsLetter);
        }

        public static string doubleToString(double value)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string formatFormulaForSingleLineDisplay(string formula)
        {
            if (formula == null) return "";
            // Each line is trimmed and joined with one space, and empty pieces are dropped. "a\r\n
            // b\t c" becomes "a b c". Runs of spaces inside a line are kept.
            return string.Join(" ", formula.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim())).Trim();
        }
    }
}
