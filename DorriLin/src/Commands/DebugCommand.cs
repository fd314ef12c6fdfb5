/*
 * Asks the user to pick one whole object, with sub-object picking off, and prints its id to the
 * command line. A cancelled or failed pick ends the command with the getter's own result. A pick
 * that resolves to no object fails.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using DorriLin.Logic.Handlers;

namespace DorriLin.Commands
{
    public class DebugCommand : Command
    {
        public DebugCommand()
        {
            // Each construction overwrites Instance, so it refers to the most recently created
            // command.
            Instance = this;
        }

        public static DebugCommand Instance { get; private set; }

        public override string EnglishName => "DebugCommand";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Bir obje seçin");
            go.SubObjectSelect = false;
            go.Get();

            // Passing the getter's result through, for example Cancel, ends the command the same
            // way.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            ObjRef objRef = go.Object(0);
            RhinoObject rhObj = objRef.Object();

            if (rhObj == null)
            {
                RhinoApp.WriteLine("Obje bulunamadı.");
                return Result.Failure;
            }

            RhinoApp.WriteLine($"Seçilen objenin ID'si: {rhObj.Id}");

            return Result.Success;
        }
    }
}
