/*
 * Carries a layer's source path, name and integer index as plain settable data.
 */
namespace Raster2KOTiles
{
  public class LayerInfo
  {
    public string LayerSourcePath { get; set; }
    public string LayerName { get; set; }
    public int LayerIndex { get; set; }
  }
}
