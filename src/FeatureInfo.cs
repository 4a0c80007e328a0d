/*
 * Pairs a name and code with an OGR feature; it only carries data.
 */
using OSGeo.OGR;

namespace Raster2KOTiles
{
  public class FeatureInfo
  {
    public string Name { get; set; }
    public string Code { get; set; }
    public Feature Shape { get; set; }
  }
}
