// The start: does Rhino's part for the DorveLio plug-in. It loads the plug-in that lies beside this
// program, opens the model named on the command line (none: a new, untitled one), then runs each
// command name read at the "Command: " prompt until the end of input. Dialogs read their answers
// from the same input.
using System;
using System.IO;

namespace DorveLioExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Rhino.RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "DorveLio.dll"));
            try
            {
                Rhino.RhinoDoc.Open(args.Length > 0 ? Path.GetFullPath(args[0]) : null);
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            Console.Write("Command: ");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(Rhino.RhinoApp.RunScript(line.Trim(), Console.IsInputRedirected));
                }
                Console.Write("Command: ");
            }
            Console.WriteLine();
            return 0;
        }
    }
}
