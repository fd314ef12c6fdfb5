// Stands in for the QLicense library (not served here), written for this project.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QLicense.Windows.Controls
{
    /// <summary>
    /// Activation panel: a message, this machine's UID (read-only) and a box to paste a licence.
    /// </summary>
    public class LicenseActivateControl : UserControl
    {
        readonly Label lblMsg = new Label();
        readonly Label lblUID = new Label();
        readonly TextBox txtUID = new TextBox();
        readonly Label lblLicense = new Label();
        readonly TextBox txtLicense = new TextBox();

        public string AppName { get; set; }
        public Type LicenseObjectType { get; set; }
        public bool ShowMessageAfterValidation { get; set; } = true;
        public byte[] CertificatePublicKeyData { get; set; }

        public string LicenseBASE64String => txtLicense.Text.Trim();

        public LicenseActivateControl()
        {
            SuspendLayout();
            lblMsg.SetBounds(3, 3, 402, 18);
            lblMsg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblUID.SetBounds(3, 26, 40, 18);
            lblUID.Text = "UID:";
            txtUID.SetBounds(46, 23, 359, 20);
            txtUID.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtUID.ReadOnly = true;
            lblLicense.SetBounds(3, 50, 402, 18);
            lblLicense.Text = "License:";
            txtLicense.SetBounds(3, 70, 402, 146);
            txtLicense.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtLicense.Multiline = true;
            txtLicense.ScrollBars = ScrollBars.Vertical;
            Controls.AddRange(new Control[] { lblMsg, lblUID, txtUID, lblLicense, txtLicense });
            Size = new Size(408, 219);
            ResumeLayout(false);
        }

        public void setLicenseMsg(string msg)
        {
            lblMsg.Text = msg;
        }

        public void ShowUID()
        {
            txtUID.Text = LicenseHandler.GenerateUID();
        }

        /// <summary>
        /// Parses the pasted text as LicenseObjectType with CertificatePublicKeyData; true only
        /// when the status is OK.
        /// </summary>
        public bool ValidateLicense()
        {
            LicenseHandler.ParseLicenseFromBASE64String(LicenseObjectType, LicenseBASE64String, CertificatePublicKeyData, out LicenseStatus status, out string reason);
            bool ok = status == LicenseStatus.OK;
            if (ShowMessageAfterValidation)
            {
                MessageBox.Show(ok ? "The license is valid." : reason, AppName ?? string.Empty, MessageBoxButtons.OK,
                    ok ? MessageBoxIcon.Information : MessageBoxIcon.Exclamation);
            }
            return ok;
        }
    }
}
