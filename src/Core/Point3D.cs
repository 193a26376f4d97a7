/*
 * Mutable value type holding one point's X, Y and Z coordinates.
 */
namespace Jaldefen.Mve.Core
{
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
