// Stand-in for Revit 2020's API (RevitAPI.dll): points, curves and locations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public double DistanceTo(XYZ p) { return Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z)); }
        public XYZ Normalize() { double l = DistanceTo(Zero); return new XYZ(X / l, Y / l, Z / l); }
        public XYZ CrossProduct(XYZ v) { return new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
    }

    [Serializable]
    public abstract class Curve
    {
        public abstract double Length { get; }
        internal abstract Curve Moved(XYZ translation);
    }

    [Serializable]
    public class Line : Curve
    {
        private XYZ start, end;
        /// <summary>
        /// This stub does no length check, whereas Revit throws when the two points are closer than
        /// its short curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) { return new Line { start = endpoint1, end = endpoint2 }; }
        public override double Length { get { return start.DistanceTo(end); } }
        internal override Curve Moved(XYZ translation) { return CreateBound(start + translation, end + translation); }
    }

    [Serializable]
    public class Arc : Curve
    {
        private readonly XYZ center;
        private readonly double startAngle, includedAngle;

        internal Arc(XYZ center, double radius, double startAngle, double includedAngle)
        {
            this.center = center;
            Radius = radius;
            this.startAngle = startAngle;
            this.includedAngle = includedAngle;
        }

        public double Radius { get; private set; }
        public override double Length { get { return Radius * Math.Abs(includedAngle); } }
        internal override Curve Moved(XYZ translation) { return new Arc(center + translation, Radius, startAngle, includedAngle); }
    }

    public class CurveLoop : IEnumerable<Curve>, IDisposable
    {
        private readonly List<Curve> curves;
        internal CurveLoop(params Curve[] curves) { this.curves = new List<Curve>(curves); }
        public IEnumerator<Curve> GetEnumerator() { return curves.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    [Serializable]
    public class Location { }

    [Serializable]
    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    [Serializable]
    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    [Serializable]
    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; private set; }
        public XYZ UpDirection { get; private set; }
        public XYZ ForwardDirection { get; private set; }
    }
}
