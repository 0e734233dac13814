namespace LE.Model
{
    /// <summary>
    /// MIDI input mode: a note or a controller of a channel (both 0-based here), read by midi.note / midi.control
    /// (1-based), then the common options.
    /// </summary>
    public class FormulaMidiInputMode : FormulaInputModeWithOptions
    {
        public enum EMessageType { note = 0, control = 1 }

        /// <summary>
        /// Channel and id are stored 0-based; only the expression adds 1.
        /// </summary>
        public void set(EMessageType messageType, int channel, int id)
        {
            m_data.Mode = FormulaInputModeType.midi;
            m_data.setData("messageType", (int)messageType);
            m_data.setData("id", id);
            Channel = channel;
        }

        public EMessageType MessageType
        {
            get { return (EMessageType)m_data.getData("messageType", 0); }
        }

        /// <summary>The note or controller number (0-127), -1 when none is chosen.</summary>
        public int ElementId
        {
            get { return m_data.getData("id", -1); }
        }

        public override string Name
        {
            get { return "MIDI"; }
        }

        protected override void updateFormula()
        {
            // With no element chosen, the previous expression is kept.
            if (ElementId == -1)
            {
                return;
            }
            // Note 60 on channel 0 gives "midi.note(1,61)". An unset channel counts as 0.
            m_formulaExpression = string.Format("midi.{0}({1},{2})", MessageType == EMessageType.note ? "note" : "control",
                Channel.GetValueOrDefault() + 1, ElementId + 1);
            // The base class then applies the common options to this expression.
            base.updateFormula();
        }
    }
}
