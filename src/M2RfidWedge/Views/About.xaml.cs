using System.Windows.Controls;

namespace M2RfidWedge.Views
{
    /// <summary>
    /// The module's versions and the firmware update.
    /// </summary>
    public partial class About : UserControl
    {
        internal About(RfidViewModel rfidVM)
        {
            InitializeComponent();
            DataContext = rfidVM;
        }
    }
}
