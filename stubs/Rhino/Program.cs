// Stand-in for the Rhino 7 host (the Rhino program), written for this project.
// mono Rhino.exe <plugin.dll>: loads the plug-in, creates its commands, loads it (OnLoad), raises
// Idle, runs each line of standard input with RhinoApp.RunScript, then shuts the plug-in down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Rhino.exe <plugin.dll>");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(path);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => Resolve(folder, e.Name);

            Type[] types;
            try
            {
                types = LoadableTypes(Assembly.LoadFrom(path));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot load " + path + ": " + ex.Message);
                return 2;
            }
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (plugInType == null)
            {
                Console.Error.WriteLine("No plug-in class in " + path);
                return 2;
            }

            PlugIn plugIn;
            try
            {
                plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot create " + plugInType.FullName + ": " + (ex.InnerException ?? ex));
                return 1;
            }
            foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    Activator.CreateInstance(t);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Cannot create command " + t.FullName + ": " + (ex.InnerException ?? ex));
                }
            }

            var code = plugIn.HostLoad(out string message);
            if (code != LoadReturnCode.Success)
            {
                Console.WriteLine("Plug-in " + plugInType.Name + " failed to load: " + code + ": " + message);
                return 1;
            }

            RhinoApp.RaiseIdle();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    RhinoApp.RunScript(line, true);
                }
            }
            plugIn.HostShutdown();
            return 0;
        }

        // Assemblies the plug-in needs: one already loaded, or a .dll in the plug-in's folder.
        private static Assembly Resolve(string folder, string fullName)
        {
            string name = new AssemblyName(fullName).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }
            string candidate = Path.Combine(folder, name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
