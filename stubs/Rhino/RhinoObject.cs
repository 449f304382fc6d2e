// Stand-in for the Rhino program (a CAD host, not rebuilt): the document's objects and layers, over
// the objects and layers of a model read with Rhino3dm. Meshing is the plainest form: a face's
// control net stands in for Rhino's mesher.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        private static uint lastSerialNumber;

        private readonly RhinoDoc doc;
        private readonly Rhino.FileIO.File3dmObject modelObject;
        private Mesh[] createdMeshes;

        internal RhinoObject(RhinoDoc doc, Rhino.FileIO.File3dmObject modelObject)
        {
            this.doc = doc;
            this.modelObject = modelObject;
            Geometry = modelObject.Geometry;
            RuntimeSerialNumber = ++lastSerialNumber;
        }

        internal static RhinoObject Create(RhinoDoc doc, Rhino.FileIO.File3dmObject modelObject)
        {
            switch (modelObject.Geometry.ObjectType)
            {
                case ObjectType.Brep:
                    return new BrepObject(doc, modelObject);
                case ObjectType.Extrusion:
                    return new ExtrusionObject(doc, modelObject);
                case ObjectType.Mesh:
                    return new MeshObject(doc, modelObject);
                default:
                    return new RhinoObject(doc, modelObject);
            }
        }

        protected GeometryBase Geometry { get; private set; }

        public ObjectAttributes Attributes
        {
            get { return modelObject.Attributes; }
        }

        public string Name
        {
            get { return Attributes.Name ?? string.Empty; }
        }

        public bool Visible
        {
            get { return Attributes.Visible; }
        }

        public Guid Id
        {
            get { return Attributes.ObjectId; }
        }

        public ObjectType ObjectType
        {
            get { return Geometry.ObjectType; }
        }

        /// <summary>
        /// Unique for each object in this session.
        /// </summary>
        public uint RuntimeSerialNumber { get; private set; }

        /// <summary>
        /// The model's material for this object, by its material source: the object's own index or
        /// its layer's render material. Else the document's default material.
        /// </summary>
        public Material GetMaterial(bool frontMaterial)
        {
            int index = Attributes.MaterialIndex;
            if (Attributes.MaterialSource != ObjectMaterialSource.MaterialFromObject)
            {
                Layer layer = doc.Model.AllLayers.FindIndex(Attributes.LayerIndex);
                index = layer == null ? -1 : layer.RenderMaterialIndex;
            }
            Material material = index >= 0 ? doc.Model.AllMaterials.FindIndex(index) : null;
            return material ?? doc.DefaultMaterial;
        }

        /// <summary>
        /// The render meshes that the model holds, one per Brep face or the extrusion's, or those
        /// that CreateMeshes made.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            if (createdMeshes != null)
            {
                return createdMeshes;
            }
            List<Mesh> meshes = new List<Mesh>();
            Brep brep = Geometry as Brep;
            if (brep != null)
            {
                foreach (BrepFace face in brep.Faces)
                {
                    meshes.Add(face.GetMesh(meshType));
                }
            }
            Extrusion extrusion = Geometry as Extrusion;
            if (extrusion != null)
            {
                meshes.Add(extrusion.GetMesh(meshType));
            }
            meshes.RemoveAll(m => m == null);
            return meshes.ToArray();
        }

        /// <summary>
        /// Makes a render mesh for each face from its control net and keeps them for GetMeshes.
        /// </summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            Brep brep = Geometry as Brep;
            Extrusion extrusion = Geometry as Extrusion;
            if (extrusion != null)
            {
                brep = extrusion.ToBrep();
            }
            if (brep == null)
            {
                return 0;
            }
            List<Mesh> meshes = new List<Mesh>();
            foreach (BrepFace face in brep.Faces)
            {
                Mesh mesh = Mesh.CreateFromSurfaceControlNet(face);
                if (mesh != null)
                {
                    mesh.Normals.ComputeNormals();
                    meshes.Add(mesh);
                }
            }
            createdMeshes = meshes.ToArray();
            return createdMeshes.Length;
        }
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc doc, Rhino.FileIO.File3dmObject modelObject) : base(doc, modelObject)
        {
        }

        public Brep BrepGeometry
        {
            get { return (Brep)Geometry; }
        }
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(RhinoDoc doc, Rhino.FileIO.File3dmObject modelObject) : base(doc, modelObject)
        {
        }

        public Extrusion ExtrusionGeometry
        {
            get { return (Extrusion)Geometry; }
        }
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc doc, Rhino.FileIO.File3dmObject modelObject) : base(doc, modelObject)
        {
        }

        public Mesh MeshGeometry
        {
            get { return (Mesh)Geometry; }
        }
    }

    public static class LayerExtensions
    {
        /// <summary>
        /// The active document's layers whose parent is this layer, null when there are none.
        /// </summary>
        public static Layer[] GetChildren(this Layer layer)
        {
            List<Layer> children = new List<Layer>();
            foreach (Layer other in RhinoDoc.ActiveDoc.Layers)
            {
                if (other.ParentLayerId == layer.Id)
                {
                    children.Add(other);
                }
            }
            return children.Count == 0 ? null : children.ToArray();
        }
    }
}
