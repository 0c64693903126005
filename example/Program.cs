using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace EvleDor.DrawingProperties.Example
{
    /// <summary>
    /// Does the CAD host's part: keeps one drawing open and runs the plug-in's command whose name
    /// is typed at the "Command:" prompt, until the input ends.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string fileName = args.Length > 0 ? args[0] : "Drawing1.dwg";
            Editor editor = new Editor(Console.In, Console.Out);
            Application.DocumentManager.MdiActiveDocument = new Document(new Database(fileName), editor);

            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in typeof(DrawingPropertiesCommand).Assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods())
                {
                    CommandMethodAttribute? attribute = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (attribute != null)
                        commands[attribute.GlobalName] = method;
                }
            }

            while (true)
            {
                Console.Write("\nCommand: ");
                string? name = Console.ReadLine()?.Trim();
                if (name == null)
                {
                    Console.WriteLine();
                    return;
                }

                if (name.Length == 0)
                    continue;

                MethodInfo? command;
                if (!commands.TryGetValue(name, out command))
                {
                    Console.Write("\nUnknown command \"{0}\".", name);
                    continue;
                }

                try
                {
                    command.Invoke(Activator.CreateInstance(command.DeclaringType!), null);
                }
                catch (TargetInvocationException exception)
                {
                    // As on the host's command line, a failed command prints its message and the
                    // next command is read.
                    Console.Write("\n{0}", exception.InnerException!.Message);
                }
            }
        }
    }
}
