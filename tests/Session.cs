using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

// The plug-in, the host and the bridge each keep one state per process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorveLio.Tests
{
    /// <summary>
    /// A model made with Rhino3dm, and runs of the start with typed input.
    /// </summary>
    internal static class Session
    {
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        /// <summary>
        /// The bridge reads DORVELIO_LIVE with getenv, which sees only the C environment.
        /// </summary>
        public static void SetLive(string path)
        {
            if (path == null)
            {
                unsetenv("DORVELIO_LIVE");
            }
            else
            {
                setenv("DORVELIO_LIVE", path, 1);
            }
        }

        /// <summary>
        /// Runs the start on the model with this typed input and gives what it printed. The home
        /// folder, where the save dialog begins, is the model's folder meanwhile.
        /// </summary>
        public static string Run(string model, string input)
        {
            TextReader typed = Console.In;
            TextWriter shown = Console.Out;
            string home = System.Environment.GetEnvironmentVariable("HOME");
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            System.Environment.SetEnvironmentVariable("HOME", Path.GetDirectoryName(model));
            try
            {
                Assert.Equal(0, DorveLioExample.Program.Main(new string[] { model }));
            }
            finally
            {
                Console.SetIn(typed);
                Console.SetOut(shown);
                System.Environment.SetEnvironmentVariable("HOME", home);
            }
            return output.ToString();
        }

        /// <summary>
        /// Part.3dm in millimetres, in a folder of its own beside wood.png: layer Walls (10,20,30)
        /// holds the brep Box and the brep Plate with a hole; its child layer Glass holds the quad mesh Tile with the material Steel and a blue object
        /// colour, and an unnamed extrusion with a red object colour. Views: Top (parallel) when
        /// asked, Perspective (50 mm) and Detail (35 mm).
        /// </summary>
        public static string WriteModel(bool withTopView)
        {
            string folder = Directory.CreateTempSubdirectory("dorvelio").FullName;
            File.WriteAllBytes(Path.Combine(folder, "wood.png"), new byte[] { 0 });
            File3dm model = new File3dm();
            model.Settings.ModelUnitSystem = Rhino.UnitSystem.Millimeters;

            Layer walls = new Layer { Name = "Walls", Color = Color.FromArgb(10, 20, 30), Id = Guid.NewGuid() };
            model.AllLayers.Add(walls);
            model.AllLayers.Add(new Layer { Name = "Glass", Color = Color.Green, ParentLayerId = walls.Id });

            Material steel = new Material { Name = "Steel", SpecularColor = Color.White, Reflectivity = 0.5 };
            steel.SetBitmapTexture(new Texture { FileName = "wood.png", UvwTransform = Transform.Scale(Point3d.Origin, 0.5) });
            int steelIndex = model.AllMaterials.AddMaterial(steel);

            model.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 10, 10, 10)),
                                  new ObjectAttributes { LayerIndex = 0, Name = "Box" });
            Brep plate = Brep.CreateFromSurface(new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 5)));
            plate.Loops.AddPlanarFaceLoop(0, BrepLoopType.Inner, new Curve[] { new Circle(new Point3d(5, 2.5, 0), 1).ToNurbsCurve() });
            model.Objects.AddBrep(plate, new ObjectAttributes { LayerIndex = 0, Name = "Plate" });

            Mesh tile = new Mesh();
            tile.Vertices.Add(0, 0, 0);
            tile.Vertices.Add(1, 0, 0);
            tile.Vertices.Add(1, 1, 0);
            tile.Vertices.Add(0, 1, 0);
            tile.Faces.AddFace(0, 1, 2, 3);
            model.Objects.AddMesh(tile, new ObjectAttributes { LayerIndex = 1, Name = "Tile", MaterialIndex = steelIndex,
                                                               MaterialSource = ObjectMaterialSource.MaterialFromObject,
                                                               ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Blue });
            model.Objects.AddExtrusion(Extrusion.Create(new Circle(Plane.WorldXY, 2).ToNurbsCurve(), 3, true),
                                       new ObjectAttributes { LayerIndex = 1, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Red });

            List<ViewInfo> views = new List<ViewInfo>();
            if (withTopView)
            {
                views.Add(new ViewInfo { Name = "Top" });
                views[0].Viewport.ChangeToParallelProjection(true);
            }
            foreach (int lens in new int[] { 50, 35 })
            {
                ViewInfo view = new ViewInfo { Name = lens == 50 ? "Perspective" : "Detail" };
                view.Viewport.ChangeToPerspectiveProjection(50, true, lens);
                views.Add(view);
            }
            foreach (ViewInfo view in views)
            {
                model.AllViews.Add(view);
            }

            string path = Path.Combine(folder, "Part.3dm");
            Assert.True(model.Write(path, 8));
            return path;
        }

        /// <summary>
        /// The sends written to the live file, each from its connect to its disconnect.
        /// </summary>
        public static string[] Sends(string live)
        {
            return File.ReadAllText(live).Split("disconnect\n", StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The material name sent for the first object begun by this line.
        /// </summary>
        public static string MaterialOf(string[] lines, string begin)
        {
            int index = Array.IndexOf(lines, begin);
            while (!lines[index].StartsWith("setMaterialName "))
            {
                ++index;
            }
            return lines[index].Substring("setMaterialName ".Length);
        }
    }
}
