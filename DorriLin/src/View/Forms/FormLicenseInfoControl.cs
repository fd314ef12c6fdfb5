/*
 * Checks the license once the form has been shown. It reads the stored license file from local
 * application data and parses it with the embedded verification key. On an OK status it logs the
 * expiry, publishes the connection string, remaining days and license text to static plugin
 * fields, and returns. For a missing file or any other status it shows the reason, opens the
 * activation dialog modally with the same key, copies that dialog's result into cert, and exits
 * the application.
 */
using DorriLin.Logic.Handlers;
using QLicense;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DorriLin.View.Forms
{
    public partial class FormLicenseInfoControl : Form
    {
        /// <summary>
        /// Set true only by an OK status; after a failed check it takes the value of
        /// FormActivation.cert.
        /// </summary>
        internal static bool cert = false;
        internal static string licText = "";

        byte[] _certPubicKeyData;
        public FormLicenseInfoControl()
        {
            InitializeComponent();
        }

        internal void controlLicense()
        {
            MechsLicense.MyLicense license = null;
            string licText = "";
            string rejectReason = string.Empty;
            LicenseStatus status = 0;
            Assembly asm = Assembly.GetExecutingAssembly();

            using (MemoryStream ms = new MemoryStream())
            {
                _certPubicKeyData = Properties.Resources.MechsLicenseVerify;
            }
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriLin", "license.lic");

            if (File.Exists(path))
            {
                licText = File.ReadAllText(path);
                license = (MechsLicense.MyLicense)LicenseHandler.ParseLicenseFromBASE64String(typeof(MechsLicense.MyLicense), licText, _certPubicKeyData, out status, out rejectReason);
            }
            else
            {
                // A missing file is treated like a rejected license, and a fixed reason is shown
                // to the user.
                status = LicenseStatus.Empty;
                rejectReason = "Your copy of this application is not activated";
            }

            switch (status)
            {
                case LicenseStatus.OK:
                    cert = true;
                    // More than 3650 days left is logged as a lifetime license; otherwise the
                    // expiry date is logged.
                    if ((license.CreateDateTime + TimeSpan.FromDays(license.LicenseDays)) - DateTime.Now > TimeSpan.FromDays(3650))
                        csLogger.log("Lifetime license recognized");
                    else
                        csLogger.log($"License is valid until {(license.CreateDateTime + TimeSpan.FromDays(license.LicenseDays)).ToString("dd.MM.yyyy")}");
                    IxveNo.csDbConfig.generalBaseStr = license.ConnStr.Replace("ModelNCGeneral", "ModelNPGeneral").Replace("persist security info=True;", "");
                    DorriLinPlugin.remainingDays = ((license.CreateDateTime + TimeSpan.FromDays(license.LicenseDays)) - DateTime.Now).Days.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    DorriLinPlugin.licText = licText;
                    return;
            }

            // Every status except OK reaches this point, including Empty from a missing file.
            cert = false;
            MessageBox.Show(new Form { TopMost = true }, rejectReason, "DorriLin", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            using (FormActivation frm = new FormActivation())
            {
                frm.TopMost = true;
                frm.BringToFront();
                frm.CertificatePublicKeyData = _certPubicKeyData;
                frm.ShowDialog();
                cert = FormActivation.cert;
                // Runs after the modal dialog returns, whether or not activation succeeded.
                Application.Exit();
            } 
        }

        private bool licenseIsActive(string licText)
        {
            using (var db = new IxveNo.generalEntities())
            {
                IxveNo.License data = db.License.Where(r => r.LicBase64 == licText).FirstOrDefault();
                if (data == null)
                    return false;

                return data.isActive;
            }
        }


        private void FormLicenseInfoControl_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Running the check from Shown means this form is already displayed before any message box
        /// or activation dialog opens.
        /// </summary>
        private void FormLicenseInfoControl_Shown(object sender, EventArgs e)
        {
            this.controlLicense();
        }
    }
}
