using System.Windows.Controls;

namespace LE2.View
{
    /// <summary>The DataGrid the views use (FormulasBrowserWindow, ReceptorConfigControl, OSC controls); plain DataGrid behaviour.</summary>
    public class MyDataGrid : DataGrid
    {
    }
}
