// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Plug-ins: the host loads them (OnLoad) and shuts them down (OnShutdown).
using System;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        WhenNeeded = 0,
        AtStartup = 1
    }

    public enum LoadReturnCode
    {
        Success = 0,
        ErrorShowDialog = 1,
        ErrorNoDialog = 2
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        protected virtual void OnShutdown()
        {
        }

        // Host-side: loads the plug-in as Rhino does, by calling OnLoad. An exception fails the load.
        public LoadReturnCode HostLoad(out string errorMessage)
        {
            string message = "";
            try
            {
                var code = OnLoad(ref message);
                errorMessage = message;
                return code;
            }
            catch (Exception ex)
            {
                RhinoApp.Report(ex, "PlugIn.OnLoad");
                errorMessage = ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        // Host-side: shuts the plug-in down, by calling OnShutdown.
        public void HostShutdown()
        {
            HostCall.Guard(OnShutdown, "PlugIn.OnShutdown");
        }
    }
}
