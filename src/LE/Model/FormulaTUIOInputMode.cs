namespace LE.Model
{
    /// <summary>
    /// TUIO input mode: one parameter (on, x, y, angle) of a cursor or an object (ids 0-based here), read by
    /// tuio.cursor.* / tuio.object.* (1-based ids), then the common options.
    /// </summary>
    public class FormulaTUIOInputMode : FormulaInputModeWithOptions
    {
        public enum TUIOType { none, cursor, obj }
        /// <summary>
        /// The enum name is written into the expression, so renaming a member changes the variable
        /// read.
        /// </summary>
        public enum TUIOParam { on = 0, x = 1, y = 2, angle = 3 }

        public void set(TUIOType type, int id, TUIOParam param)
        {
            m_data.Mode = FormulaInputModeType.tuio;
            m_data.setData("tuioType", (int)type);
            m_data.setData("tuioId", id);
            m_data.setData("tuioParam", (int)param);
            updateFormula();
        }

        public TUIOType Type
        {
            // Defaults to none, which leaves the expression unset.
            get { return (TUIOType)m_data.getData("tuioType", (int)TUIOType.none); }
        }

        public int Id
        {
            // Id is 0-based; the expression adds 1.
            get { return m_data.getData("tuioId", 0); }
        }

        public TUIOParam Param
        {
            get { return (TUIOParam)m_data.getData("tuioParam", (int)TUIOParam.on); }
        }

        public override string Name
        {
            get { return "TUIO"; }
        }

        protected override void updateFormula()
        {
            if (Type == TUIOType.none)
            {
                return;
            }
            // Cursor 0 with param x gives "tuio.cursor.x(1)". The obj type is written as "object".
            m_formulaExpression = string.Format("tuio.{0}.{1}({2})", Type == TUIOType.cursor ? "cursor" : "object", Param, Id + 1);
            base.updateFormula();
        }
    }
}
