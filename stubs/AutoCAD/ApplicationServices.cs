// Stand-in for AutoCAD's application, editor and dialog services, and for the host's part of
// loading a plug-in and running the commands typed at its command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Editor Editor { get; } = new Editor();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static DialogResult ShowModalDialog(IWin32Window owner, Form form, bool persistSizeAndPosition)
        {
            return form.ShowDialog(owner);
        }

        public static void ShowAlertDialog(string message) { MessageBox.Show(message); }

        [STAThread]
        static void Main(string[] args)
        {
            Run(Assembly.LoadFrom(args[0]), Console.In);
        }

        /// <summary>
        /// Reads one command name a line and invokes the plug-in's method of that [CommandMethod]
        /// name, on one instance of its class kept for the whole run.
        /// </summary>
        public static void Run(Assembly plugIn, TextReader input)
        {
            var instances = new Dictionary<Type, object>();
            while (true)
            {
                Console.Write("Command: ");
                var name = input.ReadLine();
                if (name == null)
                    return;
                name = name.Trim();
                var method = plugIn.GetTypes().SelectMany(t => t.GetMethods()).FirstOrDefault(m =>
                    m.GetCustomAttributes<CommandMethodAttribute>().Any(a =>
                        string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)));
                if (method == null)
                {
                    Console.WriteLine("Unknown command \"{0}\".", name);
                    continue;
                }
                if (!instances.ContainsKey(method.DeclaringType))
                    instances[method.DeclaringType] = Activator.CreateInstance(method.DeclaringType);
                method.Invoke(instances[method.DeclaringType], null);
            }
        }
    }
}
