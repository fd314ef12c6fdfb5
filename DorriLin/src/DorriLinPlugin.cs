/*
 * Loads a Rhino plug-in at startup and gates loading on a license check. On success it attaches
 * csEventHandler to document and command events and restores connection data from a file, which is
 * saved again on shutdown. The license type chosen in OnLoad is kept in static fields. The first
 * Idle event then uses it to ask a database whether that license is still active, and the handler
 * detaches itself once that check returns.
 */
using System;
using System.IO;
using System.Linq;
using QLicense;
using Rhino.PlugIns;
using Rhino.UI;
using IxveNo;
using DorriLin.View;
using DorriLin.Logic.Conduit;
using DorriLin.Logic.Handlers;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using DorriLin.View.Forms;


namespace DorriLin {
    public class DorriLinPlugin : Rhino.PlugIns.PlugIn {
        internal static string licenseType;
        internal static string remainingDays = null;
        internal static string licText = "";

        public DorriLinPlugin() {
            // Instance is assigned only here, so it is null until Rhino constructs the plug-in.
            Instance = this;

            // Idle fires after startup, so the license database query runs outside OnLoad.
            RhinoApp.Idle += OnIdle;
        }

        /// <summary>Gets the only instance of the DorriLinPlugin .</summary>
        public static DorriLinPlugin Instance { get; private set; }

        /// <summary>
        /// Plug-in should load as soon as possible to capture early events from Rhino and other plug-ins.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage) {
            #region license
            // The fixed "PCLicense" argument selects the certificate branch; any non-Success
            // result returns before the panel, event handlers or connection file are touched.
            LoadReturnCode lrcLicense = controlLicense(@"PCLicense");
            if (lrcLicense != LoadReturnCode.Success) return lrcLicense;
            #endregion

            // The as-cast leaves mainPanel null if the panel found for that id is not a ucMain.
            MechanismBrepConduit.mainPanel = Panels.GetPanel(MechanismBrepConduit.PanelId) as ucMain;

			EventHandlers();

			// Counterpart of SaveToFile in OnShutdown; both use the same
			// csConnections.safeFileName.
			csConnectionsExtensions.LoadFromFile(csConnections.safeFileName);

			return LoadReturnCode.Success;
        }


		private void EventHandlers() {

			RhinoDoc.AddRhinoObject += csEventHandler.RhinoDoc_AddRhinoObject;
			RhinoDoc.BeforeTransformObjects += csEventHandler.OnBeforeTransformObjects;
			RhinoDoc.ReplaceRhinoObject += csEventHandler.OnReplaceRhinoObject;
			RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
			Rhino.Commands.Command.BeginCommand += csEventHandler.OnBeginCommand;
			Rhino.Commands.Command.EndCommand += csEventHandler.OnEndCommand;
			Rhino.RhinoDoc.EndOpenDocument += csEventHandler.OnEndOpenDocument;
			RhinoDoc.EndSaveDocument += csEventHandler.EndSaveDocument;

			// The watcher is held only in this local, so nothing here keeps a reference to it
			// after EventHandlers returns.
			EmptyClickWatcher watcher = new EmptyClickWatcher(ClearHighlight);
			watcher.Enabled = true;

		}


		private void ClearHighlight() {
			// Works on whichever document is active when the empty click happens.
			RhinoDoc.ActiveDoc.Objects.UnselectAll();
			RhinoDoc.ActiveDoc.Views.Redraw();
		}

		protected override void OnShutdown() {
			csConnectionsExtensions.SaveToFile(csConnections.safeFileName);
		}

		void OnIdle(object sender, EventArgs e)
        {
            // licenseType is set by controlLicense during OnLoad; any other type skips the
            // database check.
            if (licenseType == @"PCLicense") {
                if (!licenseIsActive(licText)) {
                    while (true) {
                        csLogger.msgBox("License is deactivated! Please close Rhino and delete plugin files from below paths!\n" +
                            "\nC:\\Program Files\\Common Files\\McNeel\\Rhinoceros\\6.0\\Plug-ins" +
                            "\r\n\r\nC:\\Users\\YOUR_USERNAME\\AppData\\Roaming\\McNeel\\Rhinoceros\\6.0\\Plug-ins" +
                            "\r\n\r\nC:\\Program Files\\Common Files\\McNeel\\Rhinoceros\\7.0\\Plug-ins" +
                            "\r\n\r\nC:\\Users\\YOUR_USERNAME\\AppData\\Roaming\\McNeel\\Rhinoceros\\7.0\\Plug-ins");
                    }
                }
            }

			RhinoApp.Idle -= OnIdle;

        }
        private bool licenseIsActive(string licText) {
            using (generalEntities ge = new generalEntities()) {
                try {
                    // Finds the license by exact match of its stored base64 text against licText;
                    // no matching row counts as inactive.
                    License lic = ge.License.FirstOrDefault(r => r.LicBase64 == licText);
                    if (lic == null) return false;

                    return lic.isActive;
                }
                catch (Exception) {
                    // Any exception during the query makes the license count as active.
                    return true;
                }
            }
        }
        private LoadReturnCode controlLicense(string licType) {
            // Stored before branching, so OnIdle sees the type even when loading fails:
            // "CloudLicense" returns ErrorNoDialog, "PCLicense" needs checkLicense, any other
            // string loads unchecked.
            licenseType = licType;

            if (licType == @"CloudLicense") {
                return LoadReturnCode.ErrorNoDialog;
            }
            else if (licType == @"PCLicense") {
                if (!checkLicense()) return LoadReturnCode.ErrorShowDialog;
                else {
                    // Creates a per-user folder under local application data; the existence check
                    // skips creation on later loads.
                    string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvivelHydroStab");
                    if (!Directory.Exists(appDataFolder))
                        Directory.CreateDirectory(appDataFolder);

                    return LoadReturnCode.Success;
                }
            }

            else return LoadReturnCode.Success;
        }
        private bool checkLicense() {
            FormLicenseInfoControl fLifc = new FormLicenseInfoControl();
            fLifc.controlLicense();
            // The result is read from the static cert field after controlLicense runs, not from a
            // return value.
            return FormLicenseInfoControl.cert;
        }
    }
}
