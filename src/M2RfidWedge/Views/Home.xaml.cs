using System.Windows;
using System.Windows.Controls;

namespace M2RfidWedge.Views
{
    /// <summary>
    /// Test Scan with the tags it read, and the kind of scan.
    /// </summary>
    public partial class Home : UserControl
    {
        private RfidViewModel rfidVM;

        internal Home(RfidViewModel rfidVM)
        {
            InitializeComponent();
            this.rfidVM = rfidVM;
            DataContext = rfidVM;
        }

        // The tag type is offered only by a module that reads ATA tags.
        public void UpdateUiVisibility()
        {
            tagTypeCheckBox.Visibility = rfidVM.supportsATA ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
