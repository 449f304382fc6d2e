// Stand-in for the Rhino program (a CAD host, not rebuilt): the document that a plug-in's commands
// run against, read from a .3dm model with Rhino3dm's File3dm, and the host's calls that load a
// plug-in and run a command by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        private RhinoDoc(string path)
        {
            Path = path;
            Model = path == null ? new Rhino.FileIO.File3dm() : Rhino.FileIO.File3dm.Read(path);
            if (Model == null)
            {
                throw new IOException("Cannot read the model " + path);
            }
            Views = new ViewTable(Model);
            NamedViews = new NamedViewTable(Model);
            Objects = new ObjectTable(this);
            Bitmaps = new BitmapTable(this);
        }

        /// <summary>
        /// Opens the .3dm model at path as the active document; with no path, a new, untitled,
        /// empty document.
        /// </summary>
        public static RhinoDoc Open(string path)
        {
            ActiveDoc = new RhinoDoc(path);
            return ActiveDoc;
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>
        /// The model file's full path, null when untitled.
        /// </summary>
        internal string Path { get; private set; }

        internal Rhino.FileIO.File3dm Model { get; private set; }

        public string Name
        {
            get { return Path == null ? string.Empty : System.IO.Path.GetFileName(Path); }
        }

        public UnitSystem ModelUnitSystem
        {
            get { return Model.Settings.ModelUnitSystem; }
        }

        public Rhino.FileIO.File3dmLayerTable Layers
        {
            get { return Model.AllLayers; }
        }

        public ViewTable Views { get; private set; }

        public NamedViewTable NamedViews { get; private set; }

        public ObjectTable Objects { get; private set; }

        public BitmapTable Bitmaps { get; private set; }

        private Material defaultMaterial;

        /// <summary>
        /// The material of objects that have none: an entry of the model's material table whose
        /// index is -1, which is what makes IsDefaultMaterial true.
        /// </summary>
        internal Material DefaultMaterial
        {
            get
            {
                if (defaultMaterial == null)
                {
                    int index = Model.AllMaterials.AddMaterial(new Material());
                    defaultMaterial = Model.AllMaterials.FindIndex(index);
                    defaultMaterial.Index = -1;
                }
                return defaultMaterial;
            }
        }
    }

    public static class RhinoApp
    {
        private static readonly List<Rhino.Commands.Command> commands = new List<Rhino.Commands.Command>();

        /// <summary>
        /// Loads a plug-in assembly as Rhino does: creates its PlugIn class once, calls OnLoad, and
        /// creates one instance of each public, non-abstract Command class in it.
        /// </summary>
        public static Rhino.PlugIns.PlugIn LoadPlugIn(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Rhino.PlugIns.PlugIn plugIn = null;
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsAbstract && typeof(Rhino.PlugIns.PlugIn).IsAssignableFrom(type))
                {
                    plugIn = (Rhino.PlugIns.PlugIn)Activator.CreateInstance(type);
                }
            }
            if (plugIn == null)
            {
                throw new InvalidOperationException("No plug-in class in " + assemblyPath);
            }
            plugIn.Load();

            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsAbstract && typeof(Rhino.Commands.Command).IsAssignableFrom(type))
                {
                    Rhino.Commands.Command command = (Rhino.Commands.Command)Activator.CreateInstance(type);
                    commands.RemoveAll(c => c.EnglishName == command.EnglishName);
                    commands.Add(command);
                }
            }
            return plugIn;
        }

        /// <summary>
        /// Runs the loaded command whose English name is the script against the active document.
        /// </summary>
        public static Rhino.Commands.Result RunScript(string script, bool echo)
        {
            if (echo)
            {
                Console.WriteLine(script);
            }
            foreach (Rhino.Commands.Command command in commands)
            {
                if (string.Equals(command.EnglishName, script, StringComparison.OrdinalIgnoreCase))
                {
                    return command.Run(RhinoDoc.ActiveDoc, Rhino.Commands.RunMode.Interactive);
                }
            }
            Console.WriteLine("Unknown command: " + script);
            return Rhino.Commands.Result.UnknownCommand;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// The model's views; a model with none gets one Perspective view. Rhino3dm hands back the
    /// views and the named views as one list, so those with a named-view id count as named views.
    /// </summary>
    public class ViewTable : IEnumerable<Rhino.Display.RhinoView>
    {
        private readonly List<Rhino.Display.RhinoView> views = new List<Rhino.Display.RhinoView>();

        internal ViewTable(Rhino.FileIO.File3dm model)
        {
            foreach (ViewInfo view in model.AllViews)
            {
                if (view.NamedViewId == Guid.Empty)
                {
                    views.Add(new Rhino.Display.RhinoView(view));
                }
            }
            if (views.Count == 0)
            {
                ViewInfo perspective = new ViewInfo();
                perspective.Name = "Perspective";
                perspective.Viewport.ChangeToPerspectiveProjection(50, true, 50);
                perspective.Viewport.SetCameraLocation(new Rhino.Geometry.Point3d(50, -50, 50));
                perspective.Viewport.SetCameraDirection(new Rhino.Geometry.Vector3d(-1, 1, -1));
                perspective.Viewport.SetCameraUp(Rhino.Geometry.Vector3d.ZAxis);
                views.Add(new Rhino.Display.RhinoView(perspective));
            }
        }

        public Rhino.Display.RhinoView ActiveView
        {
            get { return views[0]; }
        }

        public IEnumerator<Rhino.Display.RhinoView> GetEnumerator()
        {
            return views.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly List<ViewInfo> namedViews = new List<ViewInfo>();

        internal NamedViewTable(Rhino.FileIO.File3dm model)
        {
            foreach (ViewInfo view in model.AllNamedViews)
            {
                if (view.NamedViewId != Guid.Empty)
                {
                    namedViews.Add(view);
                }
            }
        }

        public IEnumerator<ViewInfo> GetEnumerator()
        {
            return namedViews.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ObjectTable
    {
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            foreach (Rhino.FileIO.File3dmObject modelObject in doc.Model.Objects)
            {
                objects.Add(RhinoObject.Create(doc, modelObject));
            }
        }

        public RhinoObject[] FindByLayer(Layer layer)
        {
            return objects.FindAll(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        }
    }

    public class BitmapTable
    {
        private readonly RhinoDoc doc;

        internal BitmapTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Finds a texture file as given or beside the model (a path written on Windows included)
        /// and gives its full path.
        /// </summary>
        public bool Find(string name, bool createFile, out string fileName)
        {
            fileName = null;
            List<string> candidates = new List<string>();
            candidates.Add(name);
            if (doc.Path != null)
            {
                candidates.Add(Path.Combine(Path.GetDirectoryName(doc.Path), Path.GetFileName(name.Replace('\\', '/'))));
            }
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    fileName = Path.GetFullPath(candidate);
                    return true;
                }
            }
            return false;
        }
    }
}
