/*
 * Holds an axis-aligned rectangle in map units and gives its size, an overlap test, the
 * overlapping part and the bounding union. Intersection calls Intersects first, so it never builds
 * an inverted rectangle. Union makes no such test and takes both inputs as they are.
 */
using System;

namespace MBTiles
{
    /// <summary>
    /// 矩形范围（地图单位），XMin/YMin 为左下角，XMax/YMax 为右上角
    /// </summary>
    public class Envelope
    {
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }

        public double Width
        {
            get { return XMax - XMin; }
        }

        public double Height
        {
            get { return YMax - YMin; }
        }

        /// <summary>
        /// 两个范围是否有重叠的面积，只接触边界不算相交
        /// </summary>
        public bool Intersects(Envelope other)
        {
            // Strict comparisons, so boxes that only share an edge count as apart: X 0–10 and X
            // 10–20 give false because 10 < 10 fails. A null other also gives false.
            return other != null && XMin < other.XMax && other.XMin < XMax && YMin < other.YMax && other.YMin < YMax;
        }

        /// <summary>
        /// 两个范围的交集，不相交时返回 null
        /// </summary>
        public Envelope Intersection(Envelope other)
        {
            if (!Intersects(other)) return null;
            return new Envelope
            {
                XMin = Math.Max(XMin, other.XMin),
                YMin = Math.Max(YMin, other.YMin),
                XMax = Math.Min(XMax, other.XMax),
                YMax = Math.Min(YMax, other.YMax)
            };
        }

        /// <summary>
        /// 包含两个范围的最小范围
        /// </summary>
        public Envelope Union(Envelope other)
        {
            // Unlike Intersects, a null other throws a NullReferenceException here.
            return new Envelope
            {
                XMin = Math.Min(XMin, other.XMin),
                YMin = Math.Min(YMin, other.YMin),
                XMax = Math.Max(XMax, other.XMax),
                YMax = Math.Max(YMax, other.YMax)
            };
        }
    }
}
