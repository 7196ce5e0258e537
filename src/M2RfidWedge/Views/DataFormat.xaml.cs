using System.Windows.Controls;

namespace M2RfidWedge.Views
{
    /// <summary>
    /// What is typed around each tag, and how it is typed.
    /// </summary>
    public partial class DataFormat : UserControl
    {
        internal DataFormat(RfidViewModel rfidVM)
        {
            InitializeComponent();
            DataContext = rfidVM;
        }
    }
}
