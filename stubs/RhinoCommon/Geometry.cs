// Stand-in for Rhino's SDK (RhinoCommon): geometry, colours, render materials and textures.
// Only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public record struct Color4f(float R, float G, float B, float A);
}

namespace Rhino.Geometry
{
    public record struct Point3d(double X, double Y, double Z);
    public record struct Vector3d(double X, double Y, double Z);
    public record struct Point3f(float X, float Y, float Z);
    public record struct Point2f(float X, float Y);
    public record struct BoundingBox(Point3d Min, Point3d Max);

    public record struct MeshFace(int A, int B, int C, int D)
    {
        public bool IsQuad => C != D;
    }

    public struct Transform
    {
        /// <summary>
        /// A default Transform has no matrix here, so indexing it throws; in RhinoCommon it reads
        /// zeros.
        /// </summary>
        double[] m;

        public double this[int row, int column] => m[row * 4 + column];

        public static Transform Translation(double dx, double dy, double dz) =>
            new Transform { m = new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 } };
    }

    public class GeometryBase { }

    public class Point(Point3d location) : GeometryBase
    {
        public Point3d Location => location;
    }

    public class Mesh : GeometryBase
    {
        public List<Point3f> Vertices { get; } = new();
        public List<MeshFace> Faces { get; } = new();
        public List<Point2f> TextureCoordinates { get; } = new();

        /// One quad a side, each side mapped onto the whole texture.
        public static Mesh CreateFromBox(BoundingBox box)
        {
            var mesh = new Mesh();
            double[][] bounds = { new[] { box.Min.X, box.Max.X }, new[] { box.Min.Y, box.Max.Y }, new[] { box.Min.Z, box.Max.Z } };
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    int n = mesh.Vertices.Count;
                    foreach (var (u, v) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                    {
                        var p = new double[3];
                        p[axis] = bounds[axis][side];
                        p[(axis + 1) % 3] = bounds[(axis + 1) % 3][u];
                        p[(axis + 2) % 3] = bounds[(axis + 2) % 3][v];
                        mesh.Vertices.Add(new Point3f((float)p[0], (float)p[1], (float)p[2]));
                        mesh.TextureCoordinates.Add(new Point2f(u, v));
                    }
                    mesh.Faces.Add(side == 1 ? new MeshFace(n, n + 1, n + 2, n + 3) : new MeshFace(n, n + 3, n + 2, n + 1));
                }
            return mesh;
        }
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        public enum StandardChildSlots { Diffuse }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Color4f Color { get; set; }
        public double Opacity { get; set; } = 1;
        public RenderTexture DiffuseTexture { get; set; }

        public uint RenderHash => (uint)HashCode.Combine(Name, Color, Opacity, DiffuseTexture);

        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => DiffuseTexture;

        public PhysicallyBasedMaterial ConvertToPhysicallyBased(RenderTexture.TextureGeneration tex) =>
            new PhysicallyBasedMaterial { BaseColor = Color, Opacity = Opacity };
    }

    /// A bitmap, row by row from the bottom.
    public class RenderTexture(int width, int height, Color4f[] pixels)
    {
        public enum TextureGeneration { Skip }

        [Flags]
        public enum TextureEvaluatorFlags { DisableLocalMapping = 1, DisableAdjustment = 2, DisableProjectionChange = 4 }

        public void PixelSize(out int u, out int v, out int w)
        {
            u = width;
            v = height;
            w = 1;
        }

        /// <summary>
        /// This always returns channel 1, whatever the texture's mapping, unlike RhinoCommon.
        /// </summary>
        public int GetMappingChannel() => 1;

        public TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => new TextureEvaluator(uvw =>
            pixels[Math.Clamp((int)(uvw.Y * height), 0, height - 1) * width + Math.Clamp((int)(uvw.X * width), 0, width - 1)]);
    }

    public class TextureEvaluator(Func<Point3d, Color4f> sample) : IDisposable
    {
        public Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy) => sample(uvw);
        public void Dispose() { }
    }
}
