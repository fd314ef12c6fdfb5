// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Commands: constructing one registers it under its English name.
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
    /// <summary>
    /// Only four results are declared here; RhinoCommon's Result has more, such as UnknownCommand
    /// and ExitRhino.
    /// </summary>
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1
    }

    /// <summary>
    /// Carries only the English name, whereas RhinoCommon's arguments also give the command's id
    /// and result.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string englishName)
        {
            CommandEnglishName = englishName;
        }

        public string CommandEnglishName { get; }
    }

    // Declares no member named like a type the subclasses use (Result, Transform, Plane, ...).
    public abstract class Command
    {
        private static readonly Dictionary<string, Command> registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        protected Command()
        {
            var name = EnglishName;
            if (!string.IsNullOrEmpty(name))
            {
                registry[name] = this;
            }
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        internal static Command Lookup(string englishName)
        {
            return registry.TryGetValue(englishName, out var cmd) ? cmd : null;
        }

        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }

        internal static void RaiseBegin(string englishName)
        {
            HostCall.Raise(BeginCommand, null, new CommandEventArgs(englishName));
        }

        internal static void RaiseEnd(string englishName)
        {
            HostCall.Raise(EndCommand, null, new CommandEventArgs(englishName));
        }
    }
}
