/*
 * Holds one tile's ground extent and its level, row and column, fixed at construction. It also
 * holds the output filled in after drawing: encoded image bytes in Data and ground units per pixel
 * in Resolution.
 */
using OSGeo.OGR;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles
{
    public class TileInfo
    {
       public TileInfo(
           Envelope bound,
           int level, int row, int col)
        {
            this.Bound = bound;
            this.Level = level;
            this.Row = row;
            this.Column = col;
        }

        public Envelope Bound { get; private set; }

        public int Level { get; private set; }
        public int Row { get; private set; }
        public int Column { get; private set; }

        public byte[] Data { get; set; }

        /// <summary>
        ///地面分辨率
        /// </summary>
        public double Resolution { get; set; }
    }
}
