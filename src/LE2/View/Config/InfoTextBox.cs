using System.Windows.Controls;

namespace LE2.View.Config
{
    /// <summary>The text box of the config pages (WebJams password): plain TextBox behaviour (Text, TextChanged).</summary>
    public class InfoTextBox : TextBox
    {
    }
}
