using System.Windows;
using System.Windows.Controls;

namespace M2RfidWedge.Views
{
    /// <summary>
    /// Scan settings: scan time, power, beeps, scan button and tag contention.
    /// </summary>
    public partial class User : UserControl
    {
        private RfidViewModel rfidVM;

        internal User(RfidViewModel rfidVM)
        {
            InitializeComponent();
            this.rfidVM = rfidVM;
            DataContext = rfidVM;
        }

        // Railcar tags are ATA tags, so decoding is offered only by a module that reads them.
        public void UpdateUiVisibility()
        {
            decodeRailcarCheckBox.Visibility = rfidVM.supportsATA ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
