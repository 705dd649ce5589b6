// The simulated instrument: the telescope's pointing and the geometry of the scene, shared by the total-station,
// camera and scanner parts. Angles in radian: Hz clockwise from north, V zenith angle; V above pi is face 2.
// Scene lines: "prism HZ V SD" (face-1 angles and slope distance of a prism), "surface H" (the ground, H metres
// below the trunnion axis), "telescope HZ V" (where the telescope points at the start).
using System;

namespace Simulator
{
    public partial class SimulatorSensor
    {
        /// <summary>Telescope angles without the orientation offset.</summary>
        public double Hz, V = Math.PI / 2;

        /// <summary>Orientation offset, added to every horizontal angle the instrument reads.</summary>
        public double HzOffset;

        public static double Normalize(double angle)
        {
            return (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        }

        /// <summary>The horizontal angle the instrument reads.</summary>
        public double ReadHz { get { return Normalize(Hz + HzOffset); } }

        /// <summary>The same direction in face 1.</summary>
        public static void Face1(ref double hz, ref double v)
        {
            if (v > Math.PI)
            {
                hz = Normalize(hz + Math.PI);
                v = 2 * Math.PI - v;
            }
        }

        /// <summary>Angle between two directions.</summary>
        public static double Separation(double hz1, double v1, double hz2, double v2)
        {
            Face1(ref hz1, ref v1);
            Face1(ref hz2, ref v2);
            double c = Math.Cos(v1) * Math.Cos(v2) + Math.Sin(v1) * Math.Sin(v2) * Math.Cos(hz1 - hz2);
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }

        /// <summary>The scene's prism (face-1 angles without offset), or false when the scene has none.</summary>
        public bool Prism(out double hz, out double v, out double sd)
        {
            hz = Scene.Number("prism", 0, double.NaN);
            v = Scene.Number("prism", 1, double.NaN);
            sd = Scene.Number("prism", 2, double.NaN);
            return !double.IsNaN(sd);
        }

        /// <summary>True when the prism lies within the tolerance around the direction.</summary>
        public bool PrismNear(double hz, double v, double tolerance)
        {
            double phz, pv, psd;
            return Prism(out phz, out pv, out psd) && Separation(hz, v, phz, pv) <= tolerance;
        }

        /// <summary>Slope distance along the direction to the ground, NaN when it doesn't hit it.</summary>
        public double SurfaceDistance(double hz, double v)
        {
            Face1(ref hz, ref v);
            double depth = Scene.Number("surface", 0, double.NaN);
            return Math.Cos(v) < -1e-6 ? depth / -Math.Cos(v) : double.NaN;
        }
    }
}
