/*
 * Shared by mapping rows: the rows currently selected, and a flag raised while one row's edit is
 * copied to the others so those copies don't spread again.
 */
using System.Collections.Generic;

namespace LE2.View.Config.OSC
{

    class OSCAddressMappingSelection
    {

        List<OSCAddressMappingViewModel> m_selectedItems = new List<OSCAddressMappingViewModel>();
        public List<OSCAddressMappingViewModel> SelectedItems { get { return m_selectedItems; } set { m_selectedItems = value; } }


        bool m_isUpdating = false;
        public bool IsUpdating { get { return m_isUpdating; } set { m_isUpdating = value; } }

    }
}
