/*
 * The main window's camera monitor and firmware update.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using StartlePPI.Classes;
using StartlePPI.Main;
using StartlePPI.ViewModel;
using StartlePPI.Video;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Stays null until a file is picked, so the update button stays off until both a file and
        /// a cubicle are chosen.
        /// </summary>
        private string _firmwareFile;

        private void BtnCameras_Click(object sender, RoutedEventArgs e) => CameraMonitorWindow.ShowSingle(this);

        private void BtnSelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select the firmware file", Filter = "Firmware (*.s19;*.srec)|*.s19;*.srec|All files (*.*)|*.*" };
            if (dlg.ShowDialog() != true) return;
            _firmwareFile = dlg.FileName;
            // Passes null event args only to recompute whether the update button is enabled.
            UpdateableCubicles_SelectionChanged(sender, null);
        }

        private void UpdateableCubicles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BtnFirmware.IsEnabled = _firmwareFile != null && UpdateableCubicles.SelectedValue != null;
        }

        /// <summary>
        /// Loads the chosen S-record file and sends it block by block to the chosen cubicle, which
        /// must accept every block and, at the end, the count and sum of what it received.
        /// </summary>
        private void BtnFirmware_Click(object sender, RoutedEventArgs e)
        {
            // The selected cubicle is used as a 0-based index into the four boards, and as cubicle
            // + 1 in the packets and messages.
            int cubicle = (int)UpdateableCubicles.SelectedValue;
            FWUpdateClass.Read_S19(_firmwareFile, isCboard01: new[] { CPD1, CPD2, CPD3, CPD4 }[cubicle].IsCBOARD01);
            // A CRC or file error from reading the image ends the update before any packet is
            // built or sent.
            if (FWUpdateClass.CRC_Error || FWUpdateClass.File_Error)
            {
                txbMessageBar.Text = "The firmware file is not valid; nothing was sent.";
                return;
            }
            var packets = FirmwareBlocks.Packets(FWUpdateClass.image, FWUpdateClass.BASE_ADDRESS, (byte)(cubicle + 1));
            BtnFirmware.IsEnabled = false;
            prgWriting.Maximum = packets.Count;
            prgWriting.Value = 0;
            // Polling is paused for the whole transfer and restarted on the dispatcher after the
            // loop, whether it finished or stopped.
            StopCubiclesPoll();
            Task.Run(() =>
            {
                // The success text reports Count - 1, one fewer than the number of packets sent.
                string result = "Firmware update of cubicle " + (cubicle + 1) + " done: " + (packets.Count - 1) + " blocks.";
                foreach (var pkt in packets)
                {
                    // The address is read big-endian from bytes 3 to 6; for example 00 01 20 00
                    // gives 0x00012000.
                    string what = pkt[1] == FirmwareBlocks.END_CMD ? "the end of the update" : "the block at 0x" + (pkt[3] << 24 | pkt[4] << 16 | pkt[5] << 8 | pkt[6]).ToString("X8");
                    var reply = Request(cubicle, pkt, 4, "BtnFirmware_Click");
                    // A null reply counts as length 0; any rejected packet ends the loop, so later
                    // packets are never sent.
                    if (!FirmwareBlocks.Accepted(reply, reply?.Length ?? 0, pkt[1]))
                    {
                        result = "Firmware update of cubicle " + (cubicle + 1) + " stopped: the board " + (reply == null ? "did not answer" : "refused") + " " + what + ".";
                        break;
                    }
                    // InvokeAsync lets the worker go on without waiting for the progress bar to
                    // update.
                    Dispatcher.InvokeAsync(() => prgWriting.Value++);
                }
                Dispatcher.Invoke(() =>
                {
                    myViewModel.ListFwUpdMessages.Add(new ProgramInfoViewModel.RunLogMessage { Message = result, ForeColor = result.Contains("stopped") ? Brushes.Red : Brushes.LightBlue });
                    txbMessageBar.Text = result;
                    BtnFirmware.IsEnabled = true;
                    StartCubiclesPoll();
                });
            });
        }
    }
}
