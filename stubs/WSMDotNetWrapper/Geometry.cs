// Stand-in for the geometry types of the solid-modeling kernel's wrapper: points, vectors, planes
// and 3D transforms as the importer reads them. Only the members the parts call, plus what the
// stand-in itself needs to compute with them.
using System;

namespace WSMDotNetWrapper
{
    public class APIPoint3d
    {
        public double x { get; }
        public double y { get; }
        public double z { get; }

        internal APIPoint3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }
    }

    public class APIVector3d
    {
        public double x { get; }
        public double y { get; }
        public double z { get; }

        internal APIVector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }

        internal double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }

        internal static APIVector3d Between(APIPoint3d from, APIPoint3d to)
        {
            return new APIVector3d(to.x - from.x, to.y - from.y, to.z - from.z);
        }

        internal static APIVector3d Cross(APIVector3d a, APIVector3d b)
        {
            return new APIVector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        internal static double Dot(APIVector3d a, APIVector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }

    /// <summary>A vector of length one.</summary>
    public class APIUnitVector3d
    {
        public double x { get; }
        public double y { get; }
        public double z { get; }

        internal APIUnitVector3d(APIVector3d v)
        {
            double length = v.Length;
            x = v.x / length;
            y = v.y / length;
            z = v.z / length;
        }

        internal APIVector3d AsVector { get { return new APIVector3d(x, y, z); } }
    }

    /// <summary>The plane of the points p with normal·p + dist = 0.</summary>
    public class APIPlane
    {
        private readonly APIUnitVector3d normal;
        private readonly double dist;

        internal APIPlane(APIUnitVector3d normal, double dist)
        {
            this.normal = normal;
            this.dist = dist;
        }

        public APIUnitVector3d getNormal() { return normal; }

        public double getDist() { return dist; }
    }

    /// <summary>
    /// An affine transform: the images of the three axes and of the origin. A point p goes to
    /// origin + xDir·p.x + yDir·p.y + zDir·p.z.
    /// </summary>
    public class APITransf3d
    {
        // xDir, yDir, zDir, origin; three numbers each.
        private readonly double[] m;

        /// <summary>The identity.</summary>
        public APITransf3d() : this(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }) { }

        /// <summary>From the twelve numbers xDir, yDir, zDir, origin.</summary>
        internal APITransf3d(double[] numbers)
        {
            m = (double[])numbers.Clone();
        }

        /// <summary>A turn by the angle (degrees) about the vertical axis, then a move.</summary>
        internal static APITransf3d Placement(double x, double y, double z, double degrees)
        {
            double c = Math.Cos(degrees * Math.PI / 180.0);
            double s = Math.Sin(degrees * Math.PI / 180.0);
            if (degrees % 90.0 == 0.0)
            {
                c = Math.Round(c);
                s = Math.Round(s);
            }
            return new APITransf3d(new double[] { c, s, 0, -s, c, 0, 0, 0, 1, x, y, z });
        }

        public APIVector3d xDir() { return new APIVector3d(m[0], m[1], m[2]); }
        public APIVector3d yDir() { return new APIVector3d(m[3], m[4], m[5]); }
        public APIVector3d zDir() { return new APIVector3d(m[6], m[7], m[8]); }
        public APIPoint3d origin() { return new APIPoint3d(m[9], m[10], m[11]); }

        /// <summary>This transform after the other one: (this·other)(p) = this(other(p)).</summary>
        public APITransf3d multiply(APITransf3d other)
        {
            double[] r = new double[12];
            for (int column = 0; column < 4; column++)
            {
                double[] v = { other.m[3 * column], other.m[3 * column + 1], other.m[3 * column + 2] };
                for (int row = 0; row < 3; row++)
                {
                    r[3 * column + row] = m[row] * v[0] + m[3 + row] * v[1] + m[6 + row] * v[2]
                        + (column == 3 ? m[9 + row] : 0.0);
                }
            }
            return new APITransf3d(r);
        }

        /// <summary>The move part alone.</summary>
        public APITransf3d getTranslation()
        {
            return new APITransf3d(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, m[9], m[10], m[11] });
        }

        /// <summary>Everything but the move.</summary>
        public APITransf3d getNonTranslation()
        {
            double[] r = (double[])m.Clone();
            r[9] = r[10] = r[11] = 0.0;
            return new APITransf3d(r);
        }

        internal APIPoint3d Apply(APIPoint3d p)
        {
            return new APIPoint3d(m[9] + m[0] * p.x + m[3] * p.y + m[6] * p.z,
                                  m[10] + m[1] * p.x + m[4] * p.y + m[7] * p.z,
                                  m[11] + m[2] * p.x + m[5] * p.y + m[8] * p.z);
        }
    }
}
