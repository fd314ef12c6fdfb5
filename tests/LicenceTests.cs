/*
 * Tests the plug-in's licence gate: a load with no licence file, the activation form's trial UID,
 * its refusal of a licence that is not valid, its confirmation before cancelling, and the SQL that
 * a licence lookup by text becomes. The window tests start from Harness.Reset and run the code
 * inside Harness.AnswerDialogs, with a chooser that names the button to press in each modal
 * window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DorriLin.View.Forms;
using QLicense;
using Rhino.PlugIns;
using Xunit;

namespace DorriLin.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// The licence file that the load looks for; the tests assert it is absent before and
        /// after, so a run must leave nothing there.
        /// </summary>
        static readonly string LicencePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriLin", "license.lic");

        /// <summary>
        /// Answers the activation form with Cancel so that its confirmation appears, and answers
        /// any other window with Yes if it has that button, else OK. This gives the three-window
        /// sequence checked below.
        /// </summary>
        static string PressOkOrYes(Form form) =>
            form is FormActivation ? "Cancel" : form.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? "Yes" : "OK";

        [Fact]
        public void LoadWithoutLicenceShowsTheReasonThenActivationAndFails()
        {
            Harness.Reset();
            Assert.False(File.Exists(LicencePath));
            string message = null;
            var code = LoadReturnCode.Success;

            // HostLoad opens modal windows one after another, so it runs inside AnswerDialogs; the
            // lambda captures both the return code and the message.
            var shown = Harness.AnswerDialogs(() => code = DorriLinPlugin.Instance.HostLoad(out message), PressOkOrYes);

            Assert.Equal(LoadReturnCode.ErrorShowDialog, code);
            // The order is fixed: the reason box, then the activation form (it has no msgbox_text
            // field, so its type name is recorded), then the confirmation raised by its Cancel.
            Assert.Equal(new[] { "Your copy of this application is not activated", "FormActivation", "Are you sure to cancel?" }, shown);
            Assert.False(FormLicenseInfoControl.cert);
        }

        [Fact]
        public void ActivationShowsUidAndTrialRefusesAnInvalidLicenceAndAsksBeforeCancel()
        {
            Harness.Reset();
            // An old activation date is stored first, so the next assert can show that showing the
            // form replaces it with the current time.
            Properties.Settings.Default.activateDate = new DateTime(1995, 6, 1);
            var form = new FormActivation { CertificatePublicKeyData = Properties.Resources.MechsLicenseVerify };
            form.Show();
            Application.DoEvents();
            Assert.True(DateTime.Now - Properties.Settings.Default.activateDate < TimeSpan.FromMinutes(1));
            var control = (Control)typeof(FormActivation).GetField("licActCtrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Contains(control.Controls.OfType<Label>(), l => l.Text == "Provide the below UID to get free trial license");
            var boxes = control.Controls.OfType<TextBox>().ToList();
            Assert.Contains(boxes, b => b.ReadOnly && b.Text == LicenseHandler.GenerateUID());

            // Three bytes of Base64 are not a licence, so OK must raise exactly one message, write
            // no file and leave cert false.
            boxes.Single(b => b.Multiline).Text = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            var okButton = form.Controls.OfType<Button>().Single(b => b.Text == "OK");
            var refusal = Harness.AnswerDialogs(okButton.PerformClick, f => "OK");
            Assert.Single(refusal);
            Assert.False(File.Exists(LicencePath));
            Assert.False(FormActivation.cert);

            var cancel = form.Controls.OfType<Button>().Single(b => b.Text == "Cancel");
            // Answering No keeps the form open; the second click, answered Yes, hides it.
            Assert.Equal(new[] { "Are you sure to cancel?" }, Harness.AnswerDialogs(cancel.PerformClick, f => "No"));
            Assert.True(form.Visible);
            Harness.AnswerDialogs(cancel.PerformClick, f => "Yes");
            Assert.False(form.Visible);
        }

        [Fact]
        public void LicenceLookupByTextMapsToSql()
        {
            // The query is never enumerated, only turned into SQL text by ToString. The captured
            // local becomes the parameter @p__linq__0 instead of a literal.
            IxveNo.csDbConfig.generalBaseStr = "metadata=res://*/ModelNPGeneral.csdl|res://*/ModelNPGeneral.ssdl|res://*/ModelNPGeneral.msl;" +
                "provider=System.Data.SqlClient;provider connection string=\"data source=(local);initial catalog=general;integrated security=True\"";
            using (var db = new IxveNo.generalEntities())
            {
                string text = "abc";
                var sql = db.License.Where(r => r.LicBase64 == text).ToString();
                Assert.Contains("FROM [dbo].[License]", sql);
                Assert.Contains("[LicBase64] = @p__linq__0", sql);
                Assert.Contains("FROM [dbo].[Version]", db.Version.ToString());
            }
        }
    }
}
