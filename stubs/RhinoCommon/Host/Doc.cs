// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// The document, the application object and the document event arguments.
using System;
using System.Collections.Generic;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        private static RhinoDoc active = new RhinoDoc();

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }

        public static RhinoDoc ActiveDoc => active;

        public ObjectTable Objects { get; }

        public ViewTable Views { get; }

        public GroupTable Groups { get; }

        public InstanceDefinitionTable InstanceDefinitions { get; }

        public double ModelAbsoluteTolerance => 0.001;

        // Host-side: starts a fresh empty document and makes it the active one (Open and tests use it).
        public static RhinoDoc New()
        {
            active = new RhinoDoc();
            return active;
        }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;

        internal void RaiseAdd(RhinoObject obj)
        {
            HostCall.Raise(AddRhinoObject, this, new RhinoObjectEventArgs(obj));
        }

        internal void RaiseDelete(RhinoObject obj)
        {
            HostCall.Raise(DeleteRhinoObject, this, new RhinoObjectEventArgs(obj));
        }

        internal void RaiseReplace(RhinoObject oldObj, RhinoObject newObj)
        {
            HostCall.Raise(ReplaceRhinoObject, this, new RhinoReplaceObjectEventArgs(oldObj, newObj));
        }

        internal void RaiseBeforeTransform(int count)
        {
            HostCall.Raise(BeforeTransformObjects, this, new RhinoTransformObjectsEventArgs(count));
        }

        internal void RaiseEndOpen(string fileName, bool merge)
        {
            HostCall.Raise(EndOpenDocument, this, new DocumentOpenEventArgs(fileName, merge));
        }

        internal void RaiseEndSave(string fileName)
        {
            HostCall.Raise(EndSaveDocument, this, new DocumentSaveEventArgs(fileName));
        }
    }

    public static class RhinoApp
    {
        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
        }

        public static event EventHandler Idle;

        public static Version Version { get; } = new Version(7, 0);

        // Runs a script: the first token names a command, the following tokens answer its prompts.
        public static bool RunScript(string script, bool echo)
        {
            return ScriptRunner.Run(script, echo);
        }

        // Host-side: raises Idle once (the host program calls it after the plug-in has loaded).
        public static void RaiseIdle()
        {
            HostCall.Each(Idle, h => h(null, EventArgs.Empty), "Idle handler");
        }

        // The Result of the last command RunScript ran (built-ins included).
        internal static Result LastCommandResult { get; set; } = Result.Nothing;

        // Host-side: every exception the host caught from plug-in code (commands, event handlers,
        // conduits, mouse callbacks, panels); it is also printed on standard error. Tests may clear it.
        public static List<Exception> HostErrors { get; } = new List<Exception>();

        internal static void Report(Exception ex, string where)
        {
            HostErrors.Add(ex);
            Console.Error.WriteLine("[Rhino] exception in " + where + ": " + ex);
        }
    }

    // Calls into plug-in code the way Rhino does: an exception is reported and does not stop the host.
    internal static class HostCall
    {
        internal static void Raise<T>(EventHandler<T> handler, object sender, T args)
        {
            Each(handler, h => h(sender, args), typeof(T).Name + " handler");
        }

        // Calls each handler of an event in turn, each one guarded.
        internal static void Each<D>(D handler, Action<D> call, string where) where D : Delegate
        {
            foreach (D h in handler?.GetInvocationList() ?? new Delegate[0])
            {
                Guard(() => call(h), where);
            }
        }

        internal static void Guard(Action action, string where)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                RhinoApp.Report(ex, where);
            }
        }
    }

    public class DocumentOpenEventArgs : EventArgs
    {
        internal DocumentOpenEventArgs(string fileName, bool merge)
        {
            FileName = fileName;
            Merge = merge;
        }

        public bool Merge { get; }

        public string FileName { get; }
    }

    public class DocumentSaveEventArgs : EventArgs
    {
        internal DocumentSaveEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj)
        {
            TheObject = obj;
        }

        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObj, RhinoObject newObj)
        {
            OldRhinoObject = oldObj;
            NewRhinoObject = newObj;
        }

        public RhinoObject OldRhinoObject { get; }

        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(int count)
        {
            ObjectCount = count;
        }

        public int ObjectCount { get; }
    }
}
