// Stand-in for AutoCAD's geometry types. A transform here is only a displacement, since the
// drawing files of this stand-in hold no scale or rotation.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d transform)
        {
            return new Point3d(X + transform.Displacement.X, Y + transform.Displacement.Y, Z + transform.Displacement.Z);
        }
    }

    public struct Matrix3d
    {
        internal Point3d Displacement;
    }
}
