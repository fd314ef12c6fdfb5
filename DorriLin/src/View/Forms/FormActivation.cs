/*
 * Shows the activation dialog around a license-activation control. On load it stores a first-run
 * time in user settings and then picks a purchase or trial message, depending on whether more than
 * 29 days have passed since that time. It also hands the control the app name, the license type
 * and the certificate key before showing the UID. OK validates the entered license, saves it under
 * local application data, parses it back, and publishes the connection string, license text and
 * remaining days to static plugin fields; cert reports the outcome to the caller.
 */
using QLicense.Windows.Controls;
using System;
using System.IO;
using System.Windows.Forms;
using Rhino;
using DorriLin;
using System.Drawing;
using IxveNo;
using MechsLicense;
using QLicense;
using DorriLin.Logic.Handlers;

namespace DorriLin.View.Forms
{
    public partial class FormActivation : Form
    {
        /// <summary>
        /// Read by FormLicenseInfoControl after the dialog closes; it is set true by a successful
        /// OK and false by a confirmed cancel, and otherwise keeps its earlier value.
        /// </summary>
        internal static bool cert;
        /// <summary>
        /// Must be set before the form is shown, because the Load handler copies it into the
        /// control.
        /// </summary>
        public byte[] CertificatePublicKeyData { private get; set; }

        
        public FormActivation()
        {
            this.InitializeComponent();
            this.Icon = DorriLin.Properties.Resources.ValvivelIcon;
        }

        private void FormActivation_Load(object sender, EventArgs e)
        {
            // A stored value equal to the settings default means no first-run time exists yet, so
            // the current time is saved once and later loads measure from it.
            if (Properties.Settings.Default.activateDate == DateTime.ParseExact("01/06/1995", "dd/MM/yyyy", null))
            {
                Properties.Settings.Default.activateDate = DateTime.Now;
                Properties.Settings.Default.Save();
            }
            // For example, a first run 40 days ago gives the purchase message, and one 10 days ago
            // gives the trial message.
            if (DateTime.Now - Properties.Settings.Default.activateDate > TimeSpan.FromDays(29))
                licActCtrl.setLicenseMsg("Provide the below UID when purchasing the license");
            else
                licActCtrl.setLicenseMsg("Provide the below UID to get free trial license");

            this.licActCtrl.AppName = "DorriLin";
            this.licActCtrl.LicenseObjectType = typeof(MechsLicense.MyLicense);
            this.licActCtrl.CertificatePublicKeyData = this.CertificatePublicKeyData;
            this.licActCtrl.ShowUID();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // A throwaway TopMost owner keeps the prompt above other windows, and No, the default
            // button, leaves the dialog open.
            if (MessageBox.Show(new Form() { TopMost = true }, "Are you sure to cancel?", string.Empty,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                cert = false;
                this.Close();
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (licActCtrl.ValidateLicense())
            {
                // Save license in user application data folder to prevent access denied error
                var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriLin");
                if (!Directory.Exists(appData))
                {
                    Directory.CreateDirectory(appData);
                }
                string path = Path.Combine(appData, "license.lic");
                // The license is written first and then read back, so the text that is parsed is
                // exactly the text stored for later startups.
                File.WriteAllText(path, licActCtrl.LicenseBASE64String);

                cert = true;
                string licText = File.ReadAllText(path);

                MyLicense license = (MyLicense)LicenseHandler.ParseLicenseFromBASE64String(
                    typeof(MyLicense), licText, Properties.Resources.MechsLicenseVerify, out LicenseStatus status, out string reason);

                // One substring of the license's connection string is replaced with another and
                // the persist-security-info setting is removed before the result is stored in the
                // static config.
                csDbConfig.generalBaseStr = license.ConnStr.Replace("ModelNCGeneral", "ModelNPGeneral").Replace("persist security info=True;","");
                DorriLinPlugin.licText = licText;
                // Remaining days are expiry minus now, truncated to whole days; a license created
                // exactly 100 days ago with 365 license days gives 265.
                DorriLinPlugin.remainingDays = ((license.CreateDateTime + TimeSpan.FromDays(license.LicenseDays)) - DateTime.Now).Days.ToString(System.Globalization.CultureInfo.InvariantCulture);

                MessageBox.Show(new Form() { TopMost = true }, $"License accepted\n\nExpiration date: {(license.CreateDateTime + TimeSpan.FromDays(license.LicenseDays)).ToString("dd.MM.yyyy")}", string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);

                this.Close();
            }
            else
            {
                // After a validation failure only Rhino 8 gets guidance, and other versions get no
                // message from this handler.
                if (Rhino.RhinoApp.Version.Major == 8)
                    MessageBox.Show("You have to follow below steps to change .NET selection of Rhino 8 to use ValvivelSoftware Plugins:\n\n" +
                        "- Start Rhino for Windows\n\n" +
                        "- Type the command SetDotNetRuntime\n\n" +
                        "- Select the Runtime option\n\n" +
                        "- Set the NETFramework option\n\n" +
                        "- Restart Rhino", string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void licActCtrl_Load(object sender, EventArgs e)
        {
            // Repeats the first-run bookkeeping and message choice; once a time is stored, a later
            // run only picks the message again.
            if (Properties.Settings.Default.activateDate == DateTime.ParseExact("01/06/1995", "dd/MM/yyyy", null))
            {
                Properties.Settings.Default.activateDate = DateTime.Now;
                Properties.Settings.Default.Save();
            }
            if (DateTime.Now - Properties.Settings.Default.activateDate > TimeSpan.FromDays(29))
                licActCtrl.setLicenseMsg("Provide the below UID when purchasing the license");
            else
                licActCtrl.setLicenseMsg("Provide the below UID to get free trial license");
        }
    }
}
