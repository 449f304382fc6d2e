using System;
using System.Drawing;
using System.IO;
using Rhino.DocObjects;
using Xunit;

namespace DorveLio.Tests
{
    /// <summary>
    /// The rules that Export and Render rest on.
    /// </summary>
    public class RuleTests
    {
        private static DorveLioCommand.ObjectData Sent(bool withBitmap, Action<DorveLioCommand.ObjectData> change)
        {
            DorveLioCommand.ObjectData data = new DorveLioCommand.ObjectData();
            data.name = "Tile";
            data.serialNumber = 7;
            data.material = new Material { Name = "Steel", DiffuseColor = Color.Gray, SpecularColor = Color.White, Reflectivity = 0.5 };
            if (withBitmap)
            {
                data.material.SetBitmapTexture(new Texture { FileName = "wood.png" });
            }
            change(data);
            return data;
        }

        [Fact]
        public void ObjectChangesThatCount()
        {
            // Stored as LayerData.update stores it.
            DorveLioCommand.ObjectData stored = new DorveLioCommand.ObjectData(Sent(true, d => { }));

            Assert.False(stored.isUpdated(Sent(true, d => { })));
            Assert.True(stored.isUpdated(Sent(true, d => d.name = "Other")));
            Assert.True(stored.isUpdated(Sent(true, d => d.serialNumber = 8)));
            Assert.True(stored.isUpdated(Sent(true, d => d.material.DiffuseColor = Color.Red)));
            Assert.True(stored.isUpdated(Sent(true, d => d.material.SpecularColor = Color.Red)));
            Assert.True(stored.isUpdated(Sent(true, d => d.material.Name = "Brass")));
            Assert.True(stored.isUpdated(Sent(true, d => d.material.Reflectivity = 1)));
            Assert.True(stored.isUpdated(Sent(false, d => { })));
            Assert.True(new DorveLioCommand.ObjectData(Sent(false, d => { })).isUpdated(Sent(true, d => { })));
        }

        [Fact]
        public void LiveSendsResendChangedLayersAndSkipHiddenObjects()
        {
            string model = Session.WriteModel(true);
            string live = Path.Combine(Path.GetDirectoryName(model), "live.txt");
            Rhino.RhinoApp.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "DorveLio.dll"));
            Rhino.RhinoDoc doc = Rhino.RhinoDoc.Open(model);
            Layer walls = doc.Layers.FindIndex(0);
            Layer glass = doc.Layers.FindIndex(1);
            Session.SetLive(live);
            Func<Action, string> send = change =>
            {
                change();
                Assert.Equal(Rhino.Commands.Result.Success, Rhino.RhinoApp.RunScript("DorveLio6Render", false));
                string[] sends = Session.Sends(live);
                return sends[sends.Length - 1];
            };

            send(() => { });
            // A renamed layer resends its objects and those of its child layers.
            string renamed = send(() => walls.Name = "Shell");
            Assert.Contains("beginNURBSObject Box", renamed);
            Assert.Contains("beginTriangleObject Tile", renamed);
            // A re-parented layer resends its own objects only.
            string reparented = send(() => glass.ParentLayerId = Guid.Empty);
            Assert.DoesNotContain("beginNURBSObject Box", reparented);
            Assert.Contains("beginTriangleObject Tile", reparented);
            // A hidden layer is left out, and sent again when shown.
            Assert.DoesNotContain("beginGroup Glass", send(() => glass.IsVisible = false));
            Assert.Contains("beginTriangleObject Tile", send(() => glass.IsVisible = true));
            // A hidden object is left out.
            RhinoObject extrusion = doc.Objects.FindByLayer(glass)[1];
            Assert.DoesNotContain("beginGroup Glass\nsetFlags 0x10400", send(() => extrusion.Attributes.Visible = false));
            // A DorveLio whose scene is empty gets everything again.
            string fresh = send(() => File.Delete(live));
            Assert.Contains("wasEmpty 1", fresh);
            Assert.Contains("beginNURBSObject Box", fresh);
            Session.SetLive(null);
        }

        [Fact]
        public void MaterialsGeometryNamesAndCameras()
        {
            string model = Session.WriteModel(false);
            string folder = Path.GetDirectoryName(model);
            Session.Run(model, "DorveLio6Export\n" + Path.Combine(folder, "Scene.bip") + "\n");
            Assert.Single(Directory.GetFiles(folder, "*.bip"));
            string[] lines = File.ReadAllLines(Path.Combine(folder, "Scene.bip"));

            // The object's own material comes before its colour.
            Assert.Equal("Steel", Session.MaterialOf(lines, "beginTriangleObject Tile"));
            int tile = Array.IndexOf(lines, "setMaterialName Steel");
            // Specular is scaled by reflectivity; the texture is found beside the model and its
            // scale is 1 / the UVW transform's diagonal.
            Assert.Equal("setSpecular 0.5 0.5 0.5", lines[tile + 2]);
            Assert.Equal("setDiffuseTexture " + Path.Combine(folder, "wood.png"), lines[tile + 3]);
            Assert.Equal("setDiffuseTextureScale 2 2", lines[tile + 4]);

            // A quad is split into ABC and ACD.
            Assert.Contains("addIndices [0 1 2 0 2 3] 6", lines);
            // Knots are padded at each end, control points go with U fastest, and the outer loop
            // is sent as 1, the hole as 0.
            int plate = Array.IndexOf(lines, "beginNURBSObject Plate");
            Assert.Equal("addSurfaceKnots [0 0 10 10] 4 [0 0 5 5] 4", lines[plate + 2]);
            Assert.Equal("addSurfaceControlPoint 10 0 0 1", lines[plate + 4]);
            Assert.Equal(new string[] { "addTrimInside 1", "addTrimInside 0" },
                         Array.FindAll(lines[plate..], l => l.StartsWith("addTrimInside ")).AsSpan(0, 2).ToArray());
            Assert.Contains(lines[plate..], l => l.StartsWith("addTrimKnots [0 0 0 ") && l.EndsWith("] 12"));

            // An unnamed object takes its layer's name; a 50 mm lens gives about 39.6 degrees.
            Assert.Contains("beginTriangleObject Glass", lines);
            Assert.Contains("setFov 39.5977521240791", lines);

            // The active view is the active camera when it is a perspective view.
            string live = Path.Combine(folder, "live.txt");
            Session.SetLive(live);
            Session.Run(model, "DorveLio6Render\n");
            Session.SetLive(null);
            Assert.Contains("setActiveCam Perspective\n", File.ReadAllText(live));
        }
    }
}
