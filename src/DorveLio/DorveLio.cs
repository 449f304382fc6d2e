/*
 * Sends the active Rhino document's cameras, layer tree, objects and materials to a native
 * library, either over a live connection for rendering or into a .bip file. Both commands call
 * outputDocument, which emits views and named views as cameras and then walks the root layers
 * recursively, opening a native group for each visible layer and each object and sending triangle
 * meshes and trimmed NURBS faces with a material. Each begin call is paired with its end call, and
 * data goes between them in a fixed order. A per-layer cache on the plug-in singleton lets a
 * render session resend geometry only for objects or layers that changed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorveLio
{
    /// <summary>
    /// Static helpers that turn document content into calls on the native library. The only state
    /// they share is the layerDatas cache on DorveLioPlugin.Instance.
    /// </summary>
    internal class DorveLioExport
    {
        public DorveLioExport()
        {
        }

        
        /// <summary>
        /// Picks the material with a fixed precedence: the object's own non-default material first,
        /// then a synthetic one from the object colour, then a synthetic one from the layer colour.
        /// The result is never null, and the ObjectData comparison relies on that.
        /// </summary>
        static Rhino.DocObjects.Material getMaterial(RhinoObject obj, Layer layer)
        {
            Rhino.DocObjects.Material mat = null;
            bool set = false;

            Rhino.DocObjects.Material objMaterial = obj.GetMaterial(true);

            // GetMaterial(true) asks for the front-face material. A default material does not
            // count, so the object falls through to the colour rules below.
            if (objMaterial != null && !objMaterial.IsDefaultMaterial)
            {
                mat = objMaterial;
                set = true;
            }

            // The synthetic name encodes the colour, for example "Color:255:0:0" for red, so
            // objects with the same colour get the same material name.
            if (!set && obj.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
            {
                mat = new Rhino.DocObjects.Material();
                mat.DiffuseColor = obj.Attributes.ObjectColor;
                mat.SpecularColor = System.Drawing.Color.White;
                mat.Reflectivity = 1;
                mat.Shine = 255;
                mat.Name = System.String.Format("Color:{0}:{1}:{2}", mat.DiffuseColor.R, mat.DiffuseColor.G, mat.DiffuseColor.B);
                set = true;
            }

            // The layer fallback prefixes the layer name, for example "Walls:128:128:128".
            if (!set)
            {
                mat = new Rhino.DocObjects.Material();
                mat.DiffuseColor = layer.Color;
                mat.SpecularColor = System.Drawing.Color.White;
                mat.Reflectivity = 1;
                mat.Shine = 255;
                string layerName = layer.Name;
                mat.Name = System.String.Format("{0}:{1}:{2}:{3}", layerName, mat.DiffuseColor.R, mat.DiffuseColor.G, mat.DiffuseColor.B);
                set = true;
            }

            // An empty name is replaced so the native side always receives a non-empty string.
            if (mat.Name.Length == 0)
            {
                mat.Name = "(unnamed)";
            }

            return mat;
           
        }
        /// <summary>
        /// Writes one material into the object currently open on the native side, so it must be
        /// called between a begin and an end call. Colours go from 0–255 bytes to 0–1 floats.
        /// </summary>
        static void outputMaterial(Rhino.DocObjects.Material material)
        {
            // Strings crossing to the native side are UTF-8 bytes with an explicit terminating
            // zero byte appended.
            UnsafeNativeMethods.setMaterialName(System.Text.Encoding.UTF8.GetBytes(material.Name + "\0"));
            UnsafeNativeMethods.setDiffuse((float)material.DiffuseColor.R / 255.0f,
                                          (float)material.DiffuseColor.G / 255.0f,
                                          (float)material.DiffuseColor.B / 255.0f);

            // Specular is scaled by reflectivity. For example, with reflectivity 0.5 and a white
            // specular colour, each channel is 0.5 * 255 / 255 = 0.5. The synthetic materials use
            // reflectivity 1, so their specular is full white.
            UnsafeNativeMethods.setSpecular((float)material.Reflectivity * material.SpecularColor.R / 255.0f,
                                           (float)material.Reflectivity * material.SpecularColor.G / 255.0f,
                                           (float)material.Reflectivity * material.SpecularColor.B / 255.0f);


            // The diffuse, bump and transparency textures each go through the same steps: they are
            // skipped when absent, disabled or with an empty file name.
            Rhino.DocObjects.Texture bitmapTexture = material.GetBitmapTexture();
            if (bitmapTexture != null)
            {
                if (bitmapTexture.Enabled)
                {
                    if (bitmapTexture.FileName.Length > 0)
                    {
                        string filename = null;
                        // Asks the document's bitmap table for a file path for the texture. The
                        // path is sent only when one comes back, but the scale below is sent
                        // either way.
                        RhinoDoc.ActiveDoc.Bitmaps.Find(bitmapTexture.FileName, true, out filename);
                        if (filename != null && filename.Length > 0)
                        {
                            UnsafeNativeMethods.setDiffuseTexture(System.Text.Encoding.UTF8.GetBytes(filename + "\0"));
                        }

                        // The scale is the reciprocal of the UVW transform's diagonal. For
                        // example, a U scale of 0.5 is sent as 2.
                        UnsafeNativeMethods.setDiffuseTextureScale(1.0f / (float)bitmapTexture.UvwTransform[0, 0],
                                                                     1.0f / (float)bitmapTexture.UvwTransform[1, 1]);
                    }
                }
            }
            Rhino.DocObjects.Texture bumpTexture = material.GetBumpTexture();
            if (bumpTexture != null)
            {
                if (bumpTexture.Enabled)
                {
                    if (bumpTexture.FileName.Length > 0)
                    {
                        string filename = null;
                        RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTexture.FileName, true, out filename);
                        if (filename!= null && filename.Length > 0)
                        {
                            UnsafeNativeMethods.setBumpTexture(System.Text.Encoding.UTF8.GetBytes(filename + "\0"));
                        }

                        UnsafeNativeMethods.setBumpTextureScale(1.0f / (float)bumpTexture.UvwTransform[0, 0],
                                                                  1.0f / (float)bumpTexture.UvwTransform[1, 1]);
                    }
                }
            }

            Rhino.DocObjects.Texture transparencyTexture = material.GetTransparencyTexture();
            if (transparencyTexture != null)
            {
                if (transparencyTexture.Enabled)
                {
                    if (transparencyTexture.FileName.Length > 0)
                    {
                        string filename = null;
                        RhinoDoc.ActiveDoc.Bitmaps.Find(transparencyTexture.FileName, true, out filename);
                        if (filename != null && filename.Length > 0)
                        {
                            UnsafeNativeMethods.setOpacityTexture(System.Text.Encoding.UTF8.GetBytes(filename + "\0"));
                        }

                        UnsafeNativeMethods.setOpacityTextureScale(1.0f / (float)transparencyTexture.UvwTransform[0, 0],
                                                                     1.0f / (float)transparencyTexture.UvwTransform[1, 1]);
                    }

                }
            }
        }
        /// <summary>
        /// Sends one mesh as flat arrays: xyz vertex floats, triangle indices, xyz normals and uv
        /// pairs. Each count is the array length, not the number of elements.
        /// </summary>
        static void outputMesh(Rhino.Geometry.Mesh mesh)
        {

            // ToFloatArray flattens the vertices to x,y,z triples, so 4 vertices give 12 floats.
            float[] vertices = mesh.Vertices.ToFloatArray();
            UnsafeNativeMethods.addVertices(vertices, vertices.Length);
            List<int> indices = new List<int>();
            foreach (MeshFace face in mesh.Faces)
            {
                // Each quad is split along its A–C diagonal into triangles ABC and ACD. For
                // example, 10 quads plus 2 triangles give 10*6 + 2*3 = 66 indices.
                if (face.IsQuad)
                {
                    indices.Add(face.A);
                    indices.Add(face.B);
                    indices.Add(face.C);
                    indices.Add(face.A);
                    indices.Add(face.C);
                    indices.Add(face.D);
                }
                else
                {
                    indices.Add(face.A);
                    indices.Add(face.B);
                    indices.Add(face.C);
                }
            }
            int[] indexArray = indices.ToArray();
            UnsafeNativeMethods.addIndices(indexArray, indexArray.Length);

            // A mesh without normals or texture coordinates sends an empty array with count 0.
            List<float> normalsList = new List<float>();
            foreach (Rhino.Geometry.Vector3f normal in mesh.Normals)
            {
                normalsList.Add(normal.X);
                normalsList.Add(normal.Y);
                normalsList.Add(normal.Z);
            }
            float[] normalArray = normalsList.ToArray();
            UnsafeNativeMethods.addNormals(normalArray, normalArray.Length);

            List<float> uvsList = new List<float>();
            foreach (Rhino.Geometry.Point2f uv in mesh.TextureCoordinates)
            {
                uvsList.Add(uv.X);
                uvsList.Add(uv.Y);
            }
            float[] uvsArray = uvsList.ToArray();
            UnsafeNativeMethods.addUvs(uvsArray, uvsArray.Length);
        }
        /// <summary>
        /// Sends one untrimmed NURBS surface: the parameter domain and orders, then the knot
        /// vectors, then the weighted control points.
        /// </summary>
        static void outputNURBS(Rhino.Geometry.NurbsSurface nurbsSurf)
        {
            // Making the surface rational gives every control point a weight, which is read below.
            nurbsSurf.MakeRational();
            Rhino.Geometry.Interval interval1 = nurbsSurf.Domain(0);
            Rhino.Geometry.Interval interval2 = nurbsSurf.Domain(1);
            double uMinimum = interval1[0];
            double uMaximum = interval1[1];
            double vMinimum = interval2[0];
            double vMaximum = interval2[1];
            int uOrder = nurbsSurf.OrderU;
            int vOrder = nurbsSurf.OrderV;
        
            // The domain bounds and orders must come before the knots and control points.
            UnsafeNativeMethods.setNURBSParams(uMinimum,  uMaximum, vMinimum, vMaximum, uOrder, vOrder);
            nurbsSurf.KnotsU.SuperfluousKnot(true);

            List<double> uKnotsList = new List<double>();
            // Rhino stores knot vectors without the two end knots that standard NURBS use, so the
            // first and last knots are repeated. For example, a cubic (order 4) span with 4
            // control points has 6 stored knots and 8 sent.
            uKnotsList.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; ++i)
            {
                uKnotsList.Add(nurbsSurf.KnotsU[i]);
            }
            uKnotsList.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
            double[] uKnotsArray = uKnotsList.ToArray();

            List<double> vKnotsList = new List<double>();
            vKnotsList.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; ++i)
            {
                vKnotsList.Add(nurbsSurf.KnotsV[i]);
            }
            vKnotsList.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
            double[] vKnotsArray = vKnotsList.ToArray();

            UnsafeNativeMethods.addSurfaceKnots(uKnotsArray, uKnotsArray.Length, vKnotsArray, vKnotsArray.Length);

            // Control points go out with V in the outer loop and U in the inner loop, so U varies
            // fastest.
            for (int i = 0; i < nurbsSurf.Points.CountV; ++i)
            {
                for (int j = 0; j < nurbsSurf.Points.CountU; ++j)
                {
                    Rhino.Geometry.ControlPoint cp = nurbsSurf.Points.GetControlPoint(j, i);
                    Rhino.Geometry.Point3d loc = cp.Location;
                    UnsafeNativeMethods.addSurfaceControlPoint(loc.X, loc.Y, loc.Z, cp.Weight);
                }
            }
        }
        /// <summary>
        /// Emits each face of the brep as its own NURBS object, named after the object or, if that
        /// is empty, after the layer. The face's surface is followed by its trim loops and then the
        /// material.
        /// </summary>
        static public void outputBrep(Rhino.Geometry.Brep brep, RhinoObject obj, Layer layer)
        {
            foreach (Rhino.Geometry.BrepFace face in brep.Faces)
            {
                // Faces whose surface cannot be converted are skipped silently.
                Rhino.Geometry.NurbsSurface nurbsSurf = face.ToNurbsSurface();
                if (nurbsSurf == null)
                    continue;

                string name = obj.Name;
                if (name.Length == 0)
                {
                    name = layer.Name;
                }

                UnsafeNativeMethods.beginNURBSObject(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                outputNURBS(nurbsSurf);
                foreach (Rhino.Geometry.BrepLoop loop in face.Loops)
                {
                    UnsafeNativeMethods.addTrimCount(loop.Trims.Count);
                    // Inner loops (holes) are flagged 0; every other loop type, outer included, is
                    // flagged 1.
                    int trim_inside = 0;
                    if (loop.LoopType == BrepLoopType.Inner)
                    {
                        trim_inside = 0;
                    }
                    else
                    {
                        trim_inside = 1;
                    }

                    UnsafeNativeMethods.addTrimInside(trim_inside);
                    foreach (Rhino.Geometry.BrepTrim trim in loop.Trims)
                    {
                        // Each trim is sent with its order, its padded knot vector (padded as in
                        // outputNURBS), its domain and its control points.
                        Rhino.Geometry.NurbsCurve nurbsCurve = trim.ToNurbsCurve();
                        UnsafeNativeMethods.addTrimOrder(nurbsCurve.Order);

                        List<double> tKnotsList = new List<double>();
                        tKnotsList.Add(nurbsCurve.Knots[0]);
                        for (int i = 0; i < nurbsCurve.Knots.Count; ++i)
                        {
                            tKnotsList.Add(nurbsCurve.Knots[i]);
                        }
                        tKnotsList.Add(nurbsCurve.Knots[nurbsCurve.Knots.Count - 1]);
                        double[] tKnotsArray = tKnotsList.ToArray();
                        UnsafeNativeMethods.addTrimKnots(tKnotsArray, tKnotsArray.Length);

                        Rhino.Geometry.Interval interval = nurbsCurve.Domain;
                        UnsafeNativeMethods.addTrimDomain(interval.Min, interval.Max);

                        foreach (Rhino.Geometry.ControlPoint cp in nurbsCurve.Points)
                        {
                            Rhino.Geometry.Point3d loc = cp.Location;
                            // Only X and Y are sent, because trim curves live in the face's 2D
                            // parameter space.
                            UnsafeNativeMethods.addTrimControlPoint(loc.X, loc.Y, cp.Weight);
                        }
                    }
                }
                // The material is written last, just before the object is closed.
                outputMaterial(getMaterial(obj, layer));
                UnsafeNativeMethods.endNURBSObject();
            }
        }
        /// <summary>
        /// Sends the object's render meshes, one triangle object each, and creates them with
        /// default meshing parameters when none exist yet.
        /// </summary>
        static public void outputObjectMeshes(RhinoObject obj, Layer layer)
        {
            Rhino.Geometry.Mesh[] meshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);

            if (meshes.Length == 0)
            {
                // CreateMeshes returns how many meshes it made. The meshes are fetched again only
                // when it made at least one.
                int wasMeshed = obj.CreateMeshes(Rhino.Geometry.MeshType.Render, Rhino.Geometry.MeshingParameters.Default, false);
                if (wasMeshed > 0)
                {
                    meshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
                }
            }
            
            if (meshes.Length > 0)
            {
                foreach (Rhino.Geometry.Mesh mesh in meshes)
                {
                    // Meshes with no faces are skipped, so they produce no triangle object.
                    if (mesh.Faces.Count == 0)
                        continue;

                    string name = obj.Name;
                    if (name.Length == 0)
                    {
                        name = layer.Name;
                    }
                    UnsafeNativeMethods.beginTriangleObject(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                    outputMesh(mesh);
                    outputMaterial(getMaterial(obj, layer));
                    UnsafeNativeMethods.endTriangleObject();
                }
            }
        }
        /// <summary>
        /// A brep object is sent twice into the same group: once as render meshes and once as
        /// trimmed NURBS faces.
        /// </summary>
        static public void outputBrepObject(BrepObject brepObject, Layer layer)
        {
            outputObjectMeshes(brepObject, layer);
            outputBrep(brepObject.BrepGeometry, brepObject, layer);
        }
        /// <summary>
        /// Extrusions are handled like breps: render meshes first, then their brep form.
        /// </summary>
        static void outputExtrusion(ExtrusionObject extObj, Layer layer)
        {
            outputObjectMeshes(extObj, layer);

            Rhino.Geometry.Extrusion extrusion = extObj.ExtrusionGeometry;
            Rhino.Geometry.Brep brep = extrusion.ToBrep();

            // If ToBrep gives nothing, a second conversion is tried, but only when the extrusion
            // reports a brep form. When both fail, only the meshes are sent.
            if (brep == null)
            {
                if (extrusion.HasBrepForm)
                {
                    brep = Brep.TryConvertBrep(extrusion);
                }
            }
            if (brep != null)
            {
                outputBrep(brep, extObj, layer);
            }
        }

        /// <summary>
        /// Emits one object as a body group and records its state for change detection. Geometry is
        /// resent only when the layer changed, the object is new to the cache, or its name, serial
        /// number or material differ from the cached copy. Only brep, extrusion and mesh objects
        /// produce output.
        /// </summary>
        static public void outputObject(RhinoObject obj, Layer layer, bool layerUpdated)
        {
            // Objects that belong to block definitions are left out.
            if (obj.Attributes.IsInstanceDefinitionObject)
                return;

            // Hidden objects return before they are recorded, so after the layer's update() they
            // fall out of the cache and count as new once visible again.
            if (!obj.Visible)
                return;

            string name = obj.Name;
            if (name.Length == 0)
            {
                name = layer.Name;
            }

            Rhino.DocObjects.Material objectMaterial = getMaterial(obj, layer);
            bool updated = layerUpdated;
            // The layer's entry must already exist; outputLayer creates it before calling here.
            DorveLioCommand.LayerData layerData = DorveLioCommand.DorveLioPlugin.Instance.layerDatas[layer.Id];

            DorveLioCommand.ObjectData newObjectData = new DorveLioCommand.ObjectData();
            newObjectData.name = name;
            newObjectData.serialNumber = obj.RuntimeSerialNumber;
            newObjectData.material = objectMaterial;
            // The new state is staged in newObjectDatas and becomes the cached state only when
            // outputLayer calls update() on the layer.
            layerData.newObjectDatas[obj.Id] = newObjectData;

            if (layerData.objectDatas.ContainsKey(obj.Id) == false)
            {
                updated = true;
            }
            else
            {
                DorveLioCommand.ObjectData oldObjectData = layerData.objectDatas[obj.Id];
                if (oldObjectData.isUpdated(newObjectData))
                {
                    updated = true;
                }
            }



            // The group is opened and closed even when nothing changed, so an unchanged object
            // still appears in the parent's processed groups, which matters under
            // luxGROUP_REMOVE_UNUSED_GROUPS.
            switch (obj.ObjectType)
            {
                case ObjectType.Brep:
                    {
                        BrepObject brepObj = obj as BrepObject;
                        if (brepObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                            if (updated)
                            {
                                // Flags mark the group as a separate body and drop objects in it
                                // that are not sent again.
                                UnsafeNativeMethods.setFlags((uint)(GroupFlags.luxGROUP_BODY | GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS));
                                outputBrepObject(brepObj, layer);
                            }
                            UnsafeNativeMethods.endGroup();
                        }
                    }
                    break;
              case ObjectType.Extrusion:
                    {
                        ExtrusionObject extObj = obj as ExtrusionObject;
                        if (extObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                            if (updated)
                            {
                                UnsafeNativeMethods.setFlags((uint)(GroupFlags.luxGROUP_BODY | GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS));
                                outputExtrusion(extObj, layer);
                            }
                            UnsafeNativeMethods.endGroup();
                        }
                    }
                    break;
              case ObjectType.Mesh:
                    {
                        // A mesh object sends its own mesh geometry directly, not render meshes,
                        // with the material already computed above.
                        MeshObject meshObj = obj as Rhino.DocObjects.MeshObject;
                        if (meshObj != null)
                        {
                            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                            if (updated)
                            {
                                UnsafeNativeMethods.setFlags((uint)(GroupFlags.luxGROUP_BODY | GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS));
                                UnsafeNativeMethods.beginTriangleObject(System.Text.Encoding.UTF8.GetBytes(name + "\0"));
                                outputMesh(meshObj.MeshGeometry);
                                outputMaterial(objectMaterial);
                                UnsafeNativeMethods.endTriangleObject();
                            }
                            UnsafeNativeMethods.endGroup();
                        }
                    }
                    break;


            }
        }

        /// <summary>
        /// Emits one layer and its subtree. A layer counts as changed when it is new to the cache,
        /// its parent changed, it went from hidden to visible, or it was renamed, and a change is
        /// passed down to every object and child layer. Objects come before child layers, inside
        /// the layer's group.
        /// </summary>
        static public void outputLayer(Layer layer, bool parentUpdated)
        {
            bool layerUpdated = parentUpdated;

            // First sight of a layer creates its cache entry, so every object on it is sent.
            if (DorveLioCommand.DorveLioPlugin.Instance.layerDatas.ContainsKey(layer.Id) == false)
            {
                DorveLioCommand.LayerData layerData = new DorveLioCommand.LayerData();
                DorveLioCommand.DorveLioPlugin.Instance.layerDatas[layer.Id] = layerData;
                layerUpdated = true;

                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;
            }
            else
            {
                DorveLioCommand.LayerData layerData = DorveLioCommand.DorveLioPlugin.Instance.layerDatas[layer.Id];

                if (layerData.parentId != layer.ParentLayerId)
                {
                    layerUpdated = true;
                }
                // Only a change from hidden to visible counts; a layer becoming hidden does not
                // set the flag.
                if (layerData.visibility == false && layerData.visibility != layer.IsVisible)
                {
                    layerUpdated = true;
                }
                if (layerData.name != layer.Name)
                {
                    layerUpdated = true;
                }

                // Current values are staged in the new* fields and committed by update() at the
                // end.
                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;
            }

            // Hidden layers emit nothing and their child layers are not visited.
            if (layer.IsVisible == true)
            {
                UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(layer.Name + "\0"));
                UnsafeNativeMethods.setFlags((uint)(GroupFlags.luxGROUP_REMOVE_UNUSED_GROUPS | GroupFlags.luxGROUP_NO_COLLAPSE));
                // Objects are looked up layer by layer, so each object is output under the layer
                // that holds it.
                Rhino.DocObjects.RhinoObject[] objects = RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);
                foreach (Rhino.DocObjects.RhinoObject obj in objects)
                {
                    outputObject(obj, layer, layerUpdated);
                }

                // Children get this layer's changed flag, so a rename or move resends the whole
                // subtree.
                Rhino.DocObjects.Layer[] layerChildren = layer.GetChildren();
                if (layerChildren != null)
                {
                    foreach (Rhino.DocObjects.Layer ch in layerChildren)
                    {
                        outputLayer(ch, layerUpdated);
                    }
                }
                UnsafeNativeMethods.endGroup();
            }

            // update() runs for hidden layers too. Their staged object list is empty, so their
            // cache is cleared and everything is resent when they reappear.
            DorveLioCommand.DorveLioPlugin.Instance.layerDatas[layer.Id].update();
        }
        /// <summary>
        /// Sends each open view's active viewport as a named camera with location, direction, up
        /// vector, projection type and field of view.
        /// </summary>
        static public void outputViews(ViewTable views)
        {
            foreach (Rhino.Display.RhinoView view in views)
            {
                Rhino.Display.RhinoViewport viewport = view.ActiveViewport;
                Rhino.Geometry.Point3d position = viewport.CameraLocation;
                Rhino.Geometry.Vector3d direction = viewport.CameraDirection;
                Rhino.Geometry.Vector3d up = viewport.CameraUp;

                double fov = 0;
                // Field of view in degrees from the 35 mm lens length: 2*atan(18/lens) in radians,
                // times 360/(2π). For example, a 50 mm lens gives 2*atan(0.36) ≈ 0.691 rad ≈
                // 39.6°.
                fov = (2 * Math.Atan(18 / viewport.Camera35mmLensLength)) / (2*3.1415927) * 360.0;

                UnsafeNativeMethods.beginCamera(System.Text.Encoding.UTF8.GetBytes(viewport.Name + "\0"));
                UnsafeNativeMethods.setLocation(position.X, position.Y, position.Z);
                UnsafeNativeMethods.setDirection(direction.X, direction.Y, direction.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(viewport.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }

        }

        /// <summary>
        /// Same camera output as outputViews, for saved named views, each named after the view.
        /// </summary>
        static public void outputNamedViews(NamedViewTable namedViews)
        {
            foreach (Rhino.DocObjects.ViewInfo viewInfo in namedViews)
            {
                Rhino.DocObjects.ViewportInfo viewport = viewInfo.Viewport;
                Rhino.Geometry.Point3d position = viewport.CameraLocation;
                Rhino.Geometry.Vector3d direction = viewport.CameraDirection;
                Rhino.Geometry.Vector3d up = viewport.CameraUp;
                double fov = 0;
                fov = (2 * Math.Atan(18 / viewport.Camera35mmLensLength)) / (2 * 3.1415927) * 360.0;

                UnsafeNativeMethods.beginCamera(System.Text.Encoding.UTF8.GetBytes(viewInfo.Name + "\0"));
                UnsafeNativeMethods.setLocation(position.X, position.Y, position.Z);
                UnsafeNativeMethods.setDirection(direction.X, direction.Y, direction.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(viewport.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }

        }
        /// <summary>
        /// Emits the whole document: cameras first, then one root group named after the file,
        /// holding the layer tree.
        /// </summary>
        static public void outputDocument(RhinoDoc doc)
        {
            string filename = "Untitled.3dm";
            if (doc.Name.Length > 0)
            {
                filename = doc.Name;
            }

            // Drops the last four characters, so "House.3dm" becomes "House".
            if (filename.EndsWith("3dm"))
            {
                filename = filename.Remove(filename.Length-4);
            }

            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);
 
            // The root group removes child groups not sent again, so deleted layers disappear on
            // the native side.
            UnsafeNativeMethods.beginGroup(System.Text.Encoding.UTF8.GetBytes(filename + "\0"));
            UnsafeNativeMethods.setFlags((uint)(GroupFlags.luxGROUP_REMOVE_UNUSED_GROUPS));

            List<Layer> rootLayers = new List<Layer>();
            foreach (Rhino.DocObjects.Layer layer in doc.Layers)
            {
                // Only top-level layers start a recursion; outputLayer reaches the nested ones
                // through GetChildren.
                if (layer.ParentLayerId == Guid.Empty)
                {
                    rootLayers.Add(layer);
                }
            }
            foreach (Rhino.DocObjects.Layer layer in rootLayers)
            {
                outputLayer(layer, false);
            }

            UnsafeNativeMethods.endGroup();
        }
    }


   /// <summary>
   /// Command that streams the document to a running renderer over a connection, sending only what
   /// changed since the previous run unless the renderer reports an empty scene.
   /// </summary>
   public class DorveLioRenderCommand : Rhino.Commands.Command
   {
      private string Str
      {
         get;
         set;
      }

      public override string EnglishName
      {
         get { return "DorveLio6Render"; }
      }

      /// <summary>
      /// Scale, active camera and other settings are sent before connect, then the document is
      /// output, and the connection is closed.
      /// </summary>
      protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
      {
        string filename = "Untitled.3dm";
        if (Rhino.RhinoDoc.ActiveDoc.Name.Length > 0)
        {
            filename = Rhino.RhinoDoc.ActiveDoc.Name;
        }

        if (filename.EndsWith("3dm"))
        {
            filename = filename.Remove(filename.Length - 4);
        }

        // UnitScale gives how many model units make one meter. For example, a model in millimeters
        // gives 1000.
        double meterScale = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        UnsafeNativeMethods.setMeterScale((float)meterScale);

        string activeCam = string.Empty;
        // The active camera is the active view when it is perspective. Otherwise it is the last
        // perspective view found, or an empty string if there is none.
        if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
        {
            activeCam = doc.Views.ActiveView.ActiveViewport.Name;
        }
        else
        {
            foreach (Rhino.Display.RhinoView view in doc.Views)
            {
                if (view.ActiveViewport.IsPerspectiveProjection)
                {
                    activeCam = view.ActiveViewport.Name;
                }
            }
        }
        UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(activeCam + "\0"));

        // On a failed connection the command stops before any output and returns Failure.
        bool ok = UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(filename + "\0"));
        if (!ok)
        {
            Rhino.UI.Dialogs.ShowMessage("A connection error occurred. Please check your DorveLio 6 installation.", "DorveLio plugin");
            return Rhino.Commands.Result.Failure;
        }

        // An empty scene on the renderer side clears the cache, so every layer and object counts
        // as new and is sent in full.
        bool isEmpty = UnsafeNativeMethods.wasEmpty();
        if (isEmpty)
        {
            DorveLioCommand.DorveLioPlugin.Instance.layerDatas.Clear();
        }

        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);

        UnsafeNativeMethods.disconnect();
  
        return Rhino.Commands.Result.Success;
      }
   }


    /// <summary>
    /// Command that writes the full document to a .bip file chosen in a save dialog.
    /// </summary>
    public class DorveLioExportCommand : Rhino.Commands.Command
    {
        private string Str
        {
            get;
            set;
        }

        public override string EnglishName
        {
            get { return "DorveLio6Export"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            string defaultname = "Untitled.3dm";
            if (Rhino.RhinoDoc.ActiveDoc.Name.Length > 0)
            {
                defaultname = Rhino.RhinoDoc.ActiveDoc.Name;
            }

            if (defaultname.EndsWith("3dm"))
            {
                defaultname = defaultname.Remove(defaultname.Length - 4);
            }

            // Clearing the cache makes every layer and object count as changed, so the file gets
            // complete geometry.
            DorveLioCommand.DorveLioPlugin.Instance.layerDatas.Clear();

            Rhino.UI.SaveFileDialog dlg = new Rhino.UI.SaveFileDialog();
            dlg.Filter = "DorveLio (.bip)|*.bip||";
            dlg.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            dlg.FileName = defaultname + ".bip";
            dlg.Title = "Export to .bip";

            String fileName = string.Empty;
            if (dlg.ShowDialog())
            {
                fileName = dlg.FileName;
                // A name without the .bip extension has it appended, for example "scene" becomes
                // "scene.bip".
                if (!fileName.EndsWith(".bip"))
                {
                    fileName = fileName.Insert(fileName.Length, ".bip");
                }

                double meterScale = Rhino.RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                UnsafeNativeMethods.setMeterScale((float)meterScale);

                // The output calls go to the file opened here, so openFile must come before
                // outputDocument and closeFile after it.
                UnsafeNativeMethods.openFile(System.Text.Encoding.UTF8.GetBytes(fileName + "\0"));

                DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);

                UnsafeNativeMethods.closeFile();

                return Result.Success;
  
            }
            // A cancelled dialog writes nothing and reports Failure.
            return Result.Failure;
        }
    }

    /// <summary>
    /// Command that opens the plug-in's help page through the shell's default handler.
    /// </summary>
    public class DorveLioHelpCommand : Rhino.Commands.Command
    {
        private string Str
        {
            get;
            set;
        }

        public override string EnglishName
        {
            get { return "DorveLio6Help"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://help.example/wiki/display/KP/Rhinoceros") { UseShellExecute = true });
            return Result.Success;
        }
    }
}

namespace DorveLioCommand
{
    /// <summary>
    /// Snapshot of an object's name, runtime serial number and material, used to tell whether the
    /// object must be resent.
    /// </summary>
    public class ObjectData
    {
       public ObjectData()
        {
            name = string.Empty;
            serialNumber = 0;
            material = null;
        }

       /// <summary>
       /// Copy constructor used when the staged state is committed. It makes a new Material holding
       /// only the fields isUpdated compares: diffuse, specular, name, bitmap texture and
       /// reflectivity.
       /// </summary>
       public ObjectData(ObjectData newObjectData)
        {
            name = newObjectData.name;
            serialNumber = newObjectData.serialNumber;
            if (material == null && newObjectData.material != null)
            {
                material = new Rhino.DocObjects.Material();
                material.DiffuseColor = newObjectData.material.DiffuseColor;
                material.SpecularColor = newObjectData.material.SpecularColor;
                material.Name = newObjectData.material.Name;
                if (newObjectData.material.GetBitmapTexture() != null)
                {
                    material.SetBitmapTexture(newObjectData.material.GetBitmapTexture());
                }
                material.Reflectivity = newObjectData.material.Reflectivity;
            }
        }

        /// <summary>
        /// Both materials must be non-null. getMaterial never returns null, and the copy
        /// constructor keeps that true. A bitmap texture that is added, removed or changed counts
        /// as a change.
        /// </summary>
        public bool isUpdated(ObjectData newObjectData)
        {
            // Every field is compared, and any single difference marks the object as changed.
            bool updated = false;

            if (name != newObjectData.name)
            {
                updated = true;
            }
            if (serialNumber != newObjectData.serialNumber)
            {
                updated = true;
            }
            if (material.DiffuseColor != newObjectData.material.DiffuseColor)
            {
                updated = true;
            }
            if (material.SpecularColor != newObjectData.material.SpecularColor)
            {
                updated = true;
            }
            if (material.Name != newObjectData.material.Name)
            {
                updated = true;
            }
            // Texture comparison goes by file name only; other texture settings are not compared.
            if (newObjectData.material.GetBitmapTexture() != null)
            {
                if (material.GetBitmapTexture() != null)
                {
                    if (newObjectData.material.GetBitmapTexture().FileName != material.GetBitmapTexture().FileName)
                    {
                        updated = true;
                    }
                }
                else
                {
                    updated = true;
                }
            }
            else if (material.GetBitmapTexture() != null)
            {
                updated = true;
            }

            if (material.Reflectivity != newObjectData.material.Reflectivity)
            {
                updated = true;
            }

            return updated;
        }

        // Members
        public string name;
        /// <summary>
        /// Runtime serial number of the Rhino object, which differs when Rhino replaces the object.
        /// </summary>
        public UInt32 serialNumber;
        /// <summary>
        /// Material returned by getMaterial or a copy of it.
        /// </summary>
        public Rhino.DocObjects.Material material;
    }

    /// <summary>
    /// Per-layer cache with two sets of values: the committed ones from the previous output and the
    /// new* ones staged during the current pass. update() moves the staged values into the
    /// committed fields.
    /// </summary>
    public class LayerData
    {
        public LayerData()
        {
            objectDatas = new Dictionary<Guid, ObjectData>();
            newObjectDatas = new Dictionary<Guid, ObjectData>();
        
            parentId = newParentId = Guid.Empty;
            visibility = newVisibility = true;
            name = newName = string.Empty;
        }

        /// <summary>
        /// Replaces the committed object map with copies of the staged entries, so objects not
        /// staged this pass are forgotten, then empties the staged map and commits the layer's
        /// parent, visibility and name.
        /// </summary>
        public void update()
        {
            objectDatas.Clear();
            foreach (Guid objId in newObjectDatas.Keys)
            {
                // Copies rather than shared references go into the committed map.
                objectDatas[objId] = new ObjectData(newObjectDatas[objId]);
            }
            newObjectDatas.Clear();

            parentId = newParentId;
            visibility = newVisibility;
            name = newName;
        }

        //Members
        public Dictionary<Guid, ObjectData> objectDatas;
        /// <summary>
        /// Objects recorded by outputObject during the current pass, keyed by object id.
        /// </summary>
        public Dictionary<Guid, ObjectData> newObjectDatas;
        public Guid parentId;
        public Guid newParentId;
        public bool visibility;
        public bool newVisibility;
        public string name;
        public string newName;

    };

    /// <summary>
    /// Plug-in class holding the layer cache, keyed by layer id, for as long as the plug-in is
    /// loaded, so render runs can compare against earlier runs.
    /// </summary>
    public class DorveLioPlugin : Rhino.PlugIns.PlugIn
    {
        //Members
        public Dictionary<Guid, LayerData> layerDatas;

        public DorveLioPlugin()
        {
            // The static Instance is set when Rhino constructs the plug-in; the export code
            // reaches the cache through it.
            Instance = this;
            layerDatas = new Dictionary<Guid, LayerData>();
        }

        ///<summary>Gets the only instance of the plug-in.</summary>
        public static DorveLioPlugin Instance { get; private set; }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        /// <summary>
        /// The plug-in loads at startup, so Instance and the cache exist before any command runs.
        /// </summary>
        public override Rhino.PlugIns.PlugInLoadTime LoadTime
        {
            get { return Rhino.PlugIns.PlugInLoadTime.AtStartup; }
        }
    }
}
