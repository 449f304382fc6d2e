// Stand-in for the Rhino program (a CAD host, not rebuilt): views, the plug-in and command base
// classes, and the dialogs, which read their answers from standard input and print to the console.
using System;
using System.IO;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(ViewInfo view)
        {
            ActiveViewport = new RhinoViewport(view);
        }

        public RhinoViewport ActiveViewport { get; private set; }
    }

    /// <summary>
    /// The camera of a view saved in the model.
    /// </summary>
    public class RhinoViewport
    {
        private readonly ViewInfo view;

        internal RhinoViewport(ViewInfo view)
        {
            this.view = view;
        }

        public string Name
        {
            get { return view.Name; }
        }

        public Point3d CameraLocation
        {
            get { return view.Viewport.CameraLocation; }
        }

        public Vector3d CameraDirection
        {
            get { return view.Viewport.CameraDirection; }
        }

        public Vector3d CameraUp
        {
            get { return view.Viewport.CameraUp; }
        }

        public double Camera35mmLensLength
        {
            get { return view.Viewport.Camera35mmLensLength; }
        }

        public bool IsParallelProjection
        {
            get { return view.Viewport.IsParallelProjection; }
        }

        public bool IsPerspectiveProjection
        {
            get { return view.Viewport.IsPerspectiveProjection; }
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Failure,
        UnknownCommand
    }

    public enum RunMode
    {
        Interactive
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            return RunCommand(doc, mode);
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog
    }

    public enum PlugInLoadTime
    {
        WhenNeeded,
        AtStartup
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        public virtual PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.WhenNeeded; }
        }

        internal void Load()
        {
            string errorMessage = string.Empty;
            if (OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                throw new InvalidOperationException("The plug-in did not load: " + errorMessage);
            }
        }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        public static void ShowMessage(string message, string title)
        {
            Console.WriteLine(title + ": " + message);
        }
    }

    /// <summary>
    /// Asks for the file name on the console. An empty answer keeps the default, the end of input
    /// cancels, and a relative answer is taken in InitialDirectory (when that is empty, as the
    /// documents folder is on a system that has none, in the home folder).
    /// </summary>
    public class SaveFileDialog
    {
        public string Filter { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; set; }

        public string Title { get; set; }

        public bool ShowDialog()
        {
            Console.Write(Title + " [" + FileName + "]: ");
            string answer = Console.ReadLine();
            if (answer == null)
            {
                Console.WriteLine();
                return false;
            }
            if (answer.Length > 0)
            {
                FileName = answer;
            }
            string folder = InitialDirectory;
            if (string.IsNullOrEmpty(folder))
            {
                folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            }
            FileName = Path.GetFullPath(FileName, folder);
            return true;
        }
    }
}
