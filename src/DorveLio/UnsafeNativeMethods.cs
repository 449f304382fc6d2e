/*
 * Declares, as static extern methods, the entry points of a native library whose name comes from
 * Import.lib, all using the Cdecl convention, under which the caller clears the arguments from the
 * stack after each call. The calls cover connecting and error reporting, opening and closing a
 * file, groups, triangle meshes, trimmed NURBS surfaces, materials and cameras. Groups, triangle
 * objects, NURBS objects and cameras each have a begin and end declaration with matching names.
 * Only connect, setActiveCam and wasEmpty return a value, a Boolean, and getLastError returns a
 * pointer; every other call returns void. The class is internal and static, so only code in this
 * assembly can reach these declarations.
 */
using System;
using System.Runtime.InteropServices;

namespace DorveLio
{
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Boolean in a P/Invoke signature is marshalled by default as a four-byte Win32 BOOL, so
        /// any nonzero value from the native side reads as true; the same holds for connect and
        /// wasEmpty, and for the ortho argument of setProjection.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Boolean setActiveCam(byte[] activeCamName);

        /// <summary>
        /// Text arguments go as raw byte arrays, and the native side receives only a pointer to the
        /// first element and reads up to a terminator, so callers encode the text with a zero byte
        /// appended.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Boolean connect(byte[] modelName);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Boolean wasEmpty();
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void disconnect();

        /// <summary>
        /// The error text comes back as a pointer to zero-terminated text, since an array cannot be
        /// marshalled as a return value. Read it with Marshal.PtrToStringUTF8.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr getLastError();

        /// <summary>
        /// Unlike connect, openFile returns void, so the caller gets no result to check from the
        /// call itself.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void openFile(byte[] fileName);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void closeFile();
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void beginGroup(byte[] name);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void endGroup();
        
        /// <summary>
        /// The flags go as a single 32-bit unsigned value, copied into the call.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setFlags(UInt32 flags);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void beginTriangleObject(byte[] name);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void endTriangleObject();
        
        /// <summary>
        /// Float and Int32 arrays are blittable, so the marshaller pins the managed array and hands
        /// the native code a pointer to its first element for the duration of the call. The native
        /// side cannot see the array length, which is why each array travels with an explicit count
        /// that must not describe more data than the array holds.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addVertices(float[] vertices, Int32 numVertices);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addIndices(Int32[] indices, Int32 numIndices);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addNormals(float[] normals, Int32 numNormals);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addUvs(float[] uvs, Int32 numUvs);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void beginNURBSObject(byte[] name);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void endNURBSObject();

        /// <summary>
        /// The four doubles and two Int32 values are passed by value in declaration order.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setNURBSParams(Double uMin, Double uMax, Double vMin, Double vMax,
                                                   Int32 uOrder, Int32 vOrder);
        
        /// <summary>
        /// Each knot vector carries its own count because the u and v directions of a surface can
        /// have knot vectors of different lengths.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addSurfaceKnots(Double[] uKnots, Int32 uNumKnots, Double[] vKnots,
                                                    Int32 vNumKnots);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addSurfaceControlPoint(Double x, Double y, Double z, Double w);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimCount(Int32 trimCount);

        /// <summary>
        /// inside is declared as Int32 rather than Boolean, so the raw integer reaches the native
        /// side with no BOOL conversion.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimInside(Int32 inside);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimOrder(Int32 order);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimKnots(Double[] knots, Int32 numKnots);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimDomain(Double min, Double max);
        
        /// <summary>
        /// Trim control points take three values, x, y and weight w, where surface points in
        /// addSurfaceControlPoint take four.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void addTrimControlPoint(Double x, Double y, Double w);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setMaterialName(byte[] name);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDiffuse(float red, float green, float blue);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setSpecular(float red, float green, float blue);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setRoughness(float roughness);
        
        /// <summary>
        /// Texture names use the same zero-terminated byte encoding as the other text arguments.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDiffuseTexture(byte[] texture);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setBumpTexture(byte[] texture);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setOpacityTexture(byte[] texture);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDiffuseTextureScale(float scaleU, float scaleV);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setBumpTextureScale(float scaleU, float scaleV);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setOpacityTextureScale(float scaleU, float scaleV);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setMeterScale(float meterScale);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void beginCamera(byte[] name);

        /// <summary>
        /// Location, direction and up each go as three separate doubles rather than an array, so
        /// nothing needs pinning for these calls.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setLocation(double x, double y, double z);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setDirection(double x, double y, double z);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setUp(double x, double y, double z);
        
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setFov(double fov);

        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setProjection(Boolean ortho);
        
        /// <summary>
        /// Matched by name with beginCamera, in the same way that endGroup, endTriangleObject and
        /// endNURBSObject match their begin declarations.
        /// </summary>
        [DllImport(Import.lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void endCamera();
    }
}
