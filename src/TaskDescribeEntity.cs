/*
 * Gathers one tiling task's settings as plain settable data; nothing here validates or derives
 * values.
 */
using System.Collections.Generic;
namespace Raster2KOTiles
{
  public class TaskDescribeEntity
  {
    public string TaskName { get; set; }
    public string TaskPath { get; set; }
    /// <summary>
    /// Both list properties start null until a caller assigns them.
    /// </summary>
    public List<string> RasterPaths { get; set; }
    public List<LayerInfo> LayerInfos { get; set; }
    public int TileSize { get; set; }
    public int Level { get; set; }
    public int ThreadNum { get; set; }
    public string TileType { get; set; }
    public double Distance { get; set; }
  }
}
