/*
 * Activates this machine from a user name and password sent with an identifier from the logical
 * disk drive provider. On success it saves the activation and closes the dialog with a true
 * result; on failure it shows the returned message and stays open.
 */
using VeltaBex.BLL;
using VeltaBex.BLL.License;
using System;
using System.Windows;

namespace VeltaBex
{
    /// <summary>
    /// Interaction logic for ActivateWindow.xaml
    /// </summary>
    public partial class ActivateWindow : Window
    {
        public ActivateWindow()
        {
            InitializeComponent();
        }

        private async void okButton_Click(object sender, RoutedEventArgs e)
        {
            var licMgr = new LicenseManager();
            var logicalDriveID = new LogicalDiskDriveActivationProvider().GetActivationCode();
            var result = await licMgr.TryActivate(tb_userName.Text, tb_pass.Text, logicalDriveID);
            if (result.Success)
            {
                // Saves the drive identifier sent for activation together with the returned device
                // ID.
                licMgr.SaveActivation(logicalDriveID, result.DeviceID);
                this.DialogResult = true;
            }
            else
            {
                MessageBox.Show(result.Message);
            }

        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog, so ShowDialog returns false.
            this.DialogResult = false;
        }
    }
}
