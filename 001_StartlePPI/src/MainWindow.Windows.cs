/*
 * The handlers that open the main window's other windows and jobs: PPI and FC calibration and
 * verification, the sound check, the camera monitor and the firmware update. Those windows are
 * not in this build yet (see README); until they are, each handler says so on the message bar.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        private string _firmwareFile;

        private void NotInThisBuild(string job) => txbMessageBar.Text = job + " is not part of this build yet.";

        private void BtnAutoCal_Click(object sender, RoutedEventArgs e) => NotInThisBuild("PPI calibration");

        private void BtnAutoCalFC_Click(object sender, RoutedEventArgs e) => NotInThisBuild("FC calibration");

        private void BtnVerifyPPI_Click(object sender, RoutedEventArgs e) => NotInThisBuild("PPI verification");

        private void BtnVerifyFC_Click(object sender, RoutedEventArgs e) => NotInThisBuild("FC verification");

        private void BtnCheckSound_Click(object sender, RoutedEventArgs e) => NotInThisBuild("The sound check");

        private void BtnCameras_Click(object sender, RoutedEventArgs e) => NotInThisBuild("The camera monitor");

        private void BtnSelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select the firmware file", Filter = "Firmware (*.s19;*.srec)|*.s19;*.srec|All files (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            _firmwareFile = dlg.FileName;
            UpdateableCubicles_SelectionChanged(sender, null);
        }

        private void UpdateableCubicles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BtnFirmware.IsEnabled = _firmwareFile != null && UpdateableCubicles.SelectedValue != null;
        }

        private void BtnFirmware_Click(object sender, RoutedEventArgs e) => NotInThisBuild("The firmware update");
    }
}
