using System.Collections.Generic;
using System.Linq;

namespace LE.Model
{
    /// <summary>
    /// Sound input mode: the overview bands of a sound analyser (0 overall, 1 low, 2 mid, 3 hi: the variables music.N,
    /// music.N.low, .mid, .hi) as an instant level, an average, a beat amplitude or a beat pulse; several bands give
    /// their maximum.
    /// </summary>
    public class FormulaSoundInputMode : FormulaInputMode
    {
        public enum EValueMode { instant, rawBeat, avg, cleanedBeat }

        /// <summary>
        /// Indexed by band number. Band 0, the overall band, has no suffix.
        /// </summary>
        private static readonly string[] OVERVIEW_VARIABLES = { "", ".low", ".mid", ".hi" };

        /// <summary>
        /// Bands are kept as one comma-separated string, so an empty selection is stored as "".
        /// </summary>
        public void set(int analyserIndex, IEnumerable<int> bands, bool overview, EValueMode valueMode)
        {
            m_data.Mode = FormulaInputModeType.sound;
            m_data.setData("analyser", analyserIndex);
            m_data.setData("bands", string.Join(",", bands));
            m_data.setData("overview", overview);
            m_data.setData("valueMode", (int)valueMode);
            updateFormula();
        }

        /// <summary>The analyser's user index (0-based), -1 when none is chosen.</summary>
        public int AnalyserIndex
        {
            get { return InputModeType == FormulaInputModeType.sound ? m_data.getData("analyser", -1) : -1; }
        }

        public IEnumerable<int> Bands
        {
            get
            {
                if (InputModeType != FormulaInputModeType.sound) return new int[0];
                // Empty entries are skipped, so "" gives no bands. An entry that isn't an integer
                // makes int.Parse throw.
                return m_data.getData("bands", "").Split(',').Where(s => s != "").Select(int.Parse).ToList();
            }
        }

        public bool isOverview
        {
            // Overview is assumed when it was never set.
            get { return m_data.getData("overview", true); }
        }

        public EValueMode ValueMode
        {
            get { return (EValueMode)m_data.getData("valueMode", 0); }
        }

        public override string Name
        {
            get { return "Sound"; }
        }

        /// <summary>Only the overview bands have variables; a selection of detail bands keeps the expression.</summary>
        private void updateFormula()
        {
            // Bands outside 0-3 are detail bands with no variable, so they are dropped.
            List<int> bands = Bands.Where(b => b >= 0 && b < OVERVIEW_VARIABLES.Length).ToList();
            // In any of these cases the expression is left as it was.
            if (AnalyserIndex == -1 || !isOverview || bands.Count == 0)
            {
                return;
            }
            // rawBeat and cleanedBeat both read .beat. cleanedBeat is also wrapped in onbeat
            // below.
            string suffix = ValueMode == EValueMode.avg ? ".avg" : (ValueMode == EValueMode.instant ? "" : ".beat");
            // Analyser 0, band 2 and avg give "music.1.mid.avg".
            List<string> variables = bands.Select(b => "music." + (AnalyserIndex + 1) + OVERVIEW_VARIABLES[b] + suffix).ToList();
            // Bands 1 and 3 in instant mode give "max(music.1.low,music.1.hi)".
            string expression = variables.Count == 1 ? variables[0] : "max(" + string.Join(",", variables) + ")";
            m_formulaExpression = ValueMode == EValueMode.cleanedBeat ? "onbeat(" + expression + ")" : expression;
        }
    }
}
