/*
 * Turns one or more GDAL raster files into a SQLite tile database. The union of the rasters'
 * extents is padded to a square and cut into a quadtree of tiles for each level. Each tile is then
 * either rendered here and inserted in one transaction, or handled by ReadRaster workers that pass
 * their TilesRead batches to a shared WriteDatabase holding the connection. An optional vector
 * layer is rasterized into a mask that every worker receives, and a second tiling mode takes its
 * tiles from vector layers instead of the quadtree. The instance keeps the opened rasters,
 * extents, workers and writer between calls, so Stop and Dispose act on whatever the last run left
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OSGeo.GDAL;
using OSGeo.OSR;
using System.Data.SQLite;
using System.Data;
using System.Windows.Forms;
using OSGeo.OGR;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles
{
    /// <summary>
    /// 将多个栅格文件转换为MBTiles文件
    /// </summary>
    public class MultRaster2MBTiles
    {
        /// <summary>
        /// Runs once before the type is first used, so GDAL drivers are registered before any
        /// instance opens a file.
        /// </summary>
        static MultRaster2MBTiles()
        {
            Gdal.AllRegister();
        }

        public MultRaster2MBTiles()
        {
            // JPEG is the starting format. ImgFormat is written into the Format metadata row and
            // handed to every worker.
            ImgFormat = ImageFormat.Jpeg;
        }

        /// <summary>
        /// 获取或设置图片格式
        /// </summary>
        public ImageFormat ImgFormat
        {
            get;
            set;
        }

        /// <summary>
        /// 获取或设置金字塔层数
        /// </summary>
        public int Level
        {
            get;
            set;
        }

        /// <summary>
        /// 压缩比
        /// </summary>
        public int CompressRate
        {
            // The default of 25 is passed only to the workers of the quadtree runs; the
            // best-resolution runs don't set it on their workers.
            get;
            set;
        } = 25;

        /// <summary>
        /// 生成拥挤数据
        /// </summary>
        public event CompareTileInfo CompareIntersect = null;

        /// <summary>
        /// 获取或设置瓦片大小
        /// </summary>
        public int TiledSize
        {
            get;
            set;
        }

        /// <summary>
        /// 最高显示比例尺
        /// </summary>
        public double BestResolution
        {
            get;
            set;
        }

        /// <summary>
        /// 获取或设置数据文件路径
        /// </summary>
        public string MBTilesPath
        {
            get;
            set;
        }
        /// <summary>
        /// 遮挡矢量
        /// </summary>
        public int Index
        {
            get;
            set;
        }

        /// <summary>
        /// The vector layer that CreateLayer burns into a mask raster. The runs dispose it and set
        /// it to null on Done or on stop, so it must be assigned again before each run that needs a
        /// mask.
        /// </summary>
        public Layer TopLayer
        {
            get;
            set;
        }

        /// <summary>
        /// 保存方式
        /// </summary>
        public EnumSaveType SaveType
        {
            get;
            set;
        }

        /// <summary>
        /// Rasters opened from the input files, in file order; the first one supplies the
        /// projection for the metadata and the mask. Nothing here clears the list, so a second run
        /// on the same instance keeps the first run's rasters as well.
        /// </summary>
        private List<RasterInfo> Rasters = new List<RasterInfo>();

        /// <summary>
        /// Single-band mask dataset written by CreateLayer, or null when no TopLayer was given.
        /// </summary>
        private Dataset topRasterDs = null;

        /// <summary>
        /// RasterInfo wrapper around the mask; every worker receives it as TopRasterInfo.
        /// </summary>
        private RasterInfo topRaster = null;

        /// <summary>
        /// Union extent padded to a square. Its top-left corner is the grid origin, and its width
        /// divided by TiledSize is the level-0 pixel size.
        /// </summary>
        private Envelope maxExtent = null;

        /// <summary>
        /// Unpadded union of the raster extents, written as the Bounds metadata.
        /// </summary>
        private Envelope rasterExtent;

        /// <summary>
        /// Workers of the last run, kept so StopCreateMulFilesKOTiles can stop each one.
        /// </summary>
        private List<ReadRaster> readRasterList = new List<ReadRaster>();

        /// <summary>
        /// Shared writer: workers push tile batches into it, and it raises Report and Done. A stop
        /// sets it to null, and the null-conditional calls in the TilesRead handlers then drop any
        /// later batches.
        /// </summary>
        private WriteDatabase pWriteDatabase = null;

        /// <summary>
        /// Set by RasterizeProgress once GDAL reports the rasterization as complete.
        /// </summary>
        private bool isComplete = false;

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Walks the installed GDI+ codecs and returns the first whose FormatID matches the
            // format's Guid, or null when none matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取所有的瓶片信息
        /// 只获取四叉树范围内，空瓦片忽略不计
        /// </summary>
        /// <returns></returns>
        private List<TileInfo> GetAllTiles(Envelope extent, Envelope envelopeCut = null)
        {
            // Tiles come out ordered by level, then column, then row. Row 0 is the top strip, so
            // rows count downward from YMax.
            List<TileInfo> tiles = new List<TileInfo>();
            //滑动窗口迭代生成所有瓦片数据
            double x0 = extent.XMin;
            double yMax = extent.YMax;
            // Level counts levels: levels 0 to Level-1 are produced, and a Level of 0 or less
            // yields an empty list.
            for (int l = 0; l < Level; l++)
            {
                // Level l is a 2^l by 2^l grid, so Level 3 gives 1 + 4 + 16 = 21 tiles before any
                // clipping.
                int s = (int)Math.Pow(2, l);
                // The tile side comes from the width alone, so cells are square only because the
                // extent was squared first. A 51200-unit extent gives 12800-unit tiles at level 2.
                double delta = extent.Width / s;
                for (int Column = 0; Column < s; Column++)
                {
                    for (int Row = 0; Row < s; Row++)
                    {
                        double xMin = x0 + Column * delta;
                        // Row r has its top edge at YMax - r*delta, and the envelope below spans
                        // one delta downward from there.
                        double yMin = yMax - Row * delta;
                        Envelope tileEnv = new Envelope
                        {
                            XMin = xMin,
                            YMin = yMin - delta,
                            XMax = xMin + delta,
                            YMax = yMin
                        };
                        // Tiles that don't touch the clip envelope are dropped, but the kept tiles
                        // keep their level, row and column, so the grid numbering is unchanged.
                        if (envelopeCut != null && !tileEnv.Intersects(envelopeCut))
                        {
                            continue;
                        }
                        tiles.Add(new TileInfo(tileEnv, l, Row, Column));
                    }
                }
            }
            // A CompareIntersect handler can return a completely different list. With several
            // handlers attached, the delegate call returns the last handler's list.
            return CompareIntersect != null ? CompareIntersect(tiles) : tiles;
        }

        /// <summary>
        /// 创建可变瓦片
        /// </summary>
        /// <param name="tile"></param>
        private void CreateKOTiles(TileInfo tile)
        {
            // Four bytes per pixel for a TiledSize by TiledSize 32-bit image; the fourth byte of
            // each pixel is alpha.
            byte[] rgb = new byte[TiledSize * TiledSize * 4];
            //先赋上白色（默认）
            for (int i = 0; i < TiledSize * TiledSize; i++)
            {
                // Only the colour bytes are set to 255 and alpha stays 0, so a pixel that no
                // raster writes is transparent white wherever the format keeps alpha.
                rgb[i * 4] = 255;
                rgb[i * 4 + 1] = 255;
                rgb[i * 4 + 2] = 255;
            }
            // Map units per tile pixel at this tile's level; a 12800-unit tile at 512 pixels gives
            // 25 units.
            double resolution = tile.Bound.Width / TiledSize;
            
            // Counts the pixels copied from the rasters. Black or zero source pixels skip the
            // increment, so they don't add to it.
            int count = 0;
            // Rasters are drawn in list order, so where they overlap, a later raster's non-black
            // pixels overwrite an earlier raster's.
            foreach (var raster in Rasters)
            {
                //找到栅格和这个瓦片相交的范围
                Envelope intersectExtent = tile.Bound.Intersection(raster.Extent);
                // A null intersection means this raster doesn't cover the tile at all.
                if (intersectExtent == null)
                {
                    continue;
                }
                //相交范围在栅格上的大小
                Rectangle rasterRect = Envelope2Rect(raster, intersectExtent);
                //相交范围在瓦片上的位置
                Rectangle tileRect = Envelope2Rect(tile.Bound, intersectExtent, resolution);
                // Rasters with three or more bands are read as bands 1, 2 and 3. Rasters with one
                // or two bands take the grey branch, which reads band 1 only.
                if (raster.Bands > 2)
                {
                    // Band-sequential buffer: with zero pixel, line and band spacing, GDAL packs
                    // band 1 as a whole plane, then band 2, then band 3, each Width by Height
                    // bytes.
                    byte[] rgbdata = new byte[tileRect.Width * tileRect.Height * 3];
                    //读取真彩色
                    CPLErr error = raster.Dataset.ReadRaster(rasterRect.X, rasterRect.Y, rasterRect.Width, rasterRect.Height, rgbdata, tileRect.Width, tileRect.Height, 3, new int[3] { 1, 2, 3 }, 0, 0, 0);
                    // Any read error aborts this tile with the tile's level, column and row in the
                    // message.
                    if (error != CPLErr.CE_None)
                    {
                        throw new Exception(string.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                    }
                    //将读取的瓦片值写入BMP流中，颜色为黑色的舍弃
                    for (int w = 0; w < tileRect.Width; w++)
                    {
                        for (int h = 0; h < tileRect.Height; h++)
                        {
                            try
                            {
                                // Offset of the pixel inside one band plane. Adding Width*Height
                                // once or twice reaches the same pixel in band 2 or band 3.
                                int index = w + h * tileRect.Width;
                                byte blue = rgbdata[index];
                                byte green = rgbdata[index + tileRect.Width * tileRect.Height];
                                byte red = rgbdata[index + tileRect.Width * tileRect.Height * 2];
                                // Black in all three bands counts as no data and leaves the tile's
                                // transparent white pixel in place.
                                if (blue == 0 && green == 0 && red == 0)
                                {
                                    continue;
                                }
                                // Position in the whole tile: the window's offset plus the pixel's
                                // offset, with rows TiledSize pixels long.
                                int n = tileRect.X + w + (tileRect.Y + h) * TiledSize;
                                // Format32bppArgb stores bytes in blue, green, red, alpha order.
                                // Band 3 therefore goes into the first byte and band 1 into the
                                // third, which puts band 1 in the red channel.
                                rgb[n * 4] = red;
                                rgb[n * 4 + 1] = green;
                                rgb[n * 4 + 2] = blue;
                                // Alpha 255 makes every copied pixel opaque.
                                rgb[n * 4 + 3] = 255;
                            }
                            catch (Exception e)
                            {
                                throw e;
                            }
                            count++;
                        }
                    }
                }
                else
                {
                    // One byte per pixel, from band 1 only.
                    byte[] rgbdata = new byte[tileRect.Width * tileRect.Height];
                    //读取单色色彩
                    CPLErr error = raster.Dataset.GetRasterBand(1).ReadRaster(rasterRect.X, rasterRect.Y, rasterRect.Width, rasterRect.Height, rgbdata, tileRect.Width, tileRect.Height, 0, 0);
                    if (error != CPLErr.CE_None)
                    {
                        throw new Exception(string.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                    }
                    //将读取的瓦片值写入BMP流中，颜色为黑色的舍弃
                    for (int w = 0; w < tileRect.Width; w++)
                    {
                        for (int h = 0; h < tileRect.Height; h++)
                        {
                            try
                            {
                                int index = w + h * tileRect.Width;
                                byte blue = rgbdata[index];
                                // A zero value counts as no data, like black in the colour branch.
                                if (blue == 0)
                                {
                                    continue;
                                }
                                int n = tileRect.X + w + (tileRect.Y + h) * TiledSize;
                                // The single value goes into all three colour bytes, giving a
                                // neutral grey pixel.
                                rgb[n * 4] = blue;
                                rgb[n * 4 + 1] = blue;
                                rgb[n * 4 + 2] = blue;
                                rgb[n * 4 + 3] = 255;
                            }
                            catch (Exception)
                            {
                            }
                            count++;
                        }
                    }
                }
            }

            // A tile with no copied pixels gets no Data, and every caller skips inserting such a
            // tile.
            if (count == 0)
            {
                return;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                // A fresh bitmap is made for each tile and is disposed in the finally below once
                // it has been encoded into the stream.
                Bitmap bitmap = new Bitmap(TiledSize, TiledSize, PixelFormat.Format32bppArgb);
                try
                {
                    // Locking the whole bitmap exposes its raw pixel memory. A 32-bit row is
                    // exactly TiledSize*4 bytes, so the buffer can be copied in one block.
                    BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        //这里直接就拷贝到Bmp中，这样速度最快
                        Marshal.Copy(rgb, 0, bitmapData.Scan0, rgb.Length);
                    }
                    finally
                    {
                        // Unlocking in finally returns the memory to GDI+ even when the copy
                        // throws.
                        bitmap.UnlockBits(bitmapData);
                    }
                    // The square root of the pixel total is TiledSize. At 512, a tile with fewer
                    // than 512 copied pixels is saved as JPEG and any other tile as PNG; ImgFormat
                    // is not read here.
                    if (count < Math.Sqrt(rgb.Length / 4))
                    {
                        bitmap.Save(ms, ImageFormat.Jpeg);
                    }
                    else
                    {
                        bitmap.Save(ms, ImageFormat.Png);
                        // Logs the pixel total minus the copied count. Overlapping rasters can
                        // make the result negative, because a pixel is counted once per raster
                        // that writes it.
                        Console.WriteLine("PNG:" + (rgb.Length / 4 - count).ToString());
                    }
                }
                finally
                {
                    bitmap.Dispose();
                }
                // The encoded bytes are taken after the bitmap is disposed; the stream still holds
                // them.
                tile.Data = ms.ToArray();
            }
        }

        /// <summary>
        /// 读取矩形位置
        /// </summary>
        /// <param name="rasterInfo"></param>
        /// <param name="extent"></param>
        /// <returns></returns>
        public static Rectangle Envelope2Rect(RasterInfo rasterInfo, Envelope extent)
        {
            // Pixel rectangle inside the raster, using its TransScale as the pixel size. Only the
            // right and bottom edges are trimmed to the raster's size.
            Rectangle result = Envelope2Rect(rasterInfo.Extent, extent, rasterInfo.TransScale);
            if (result.Right > rasterInfo.XSize)
            {
                // Rounding can push the rectangle past the raster's edge. For a 1000-pixel-wide
                // raster, a result that ends at 1001 loses one pixel of width.
                result.Width -= result.Right - rasterInfo.XSize;
            }
            if (result.Bottom > rasterInfo.YSize)
            {
                result.Height -= result.Bottom - rasterInfo.YSize;
            }
            return result;
        }

        /// <summary>
        /// 读取矩形位置
        /// </summary>
        /// <param name="baseExtent"></param>
        /// <param name="extent"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public static Rectangle Envelope2Rect(Envelope baseExtent, Envelope extent, double resolution)
        {
            // Each value is rounded to the nearest pixel by adding 0.5 before the cast. At
            // resolution 10, 1234 units gives 123.4 + 0.5, so 123 pixels, while 1235 units gives
            // 124.
            int w = (int)((extent.XMax - extent.XMin) / resolution + 0.5);
            int h = (int)((extent.YMax - extent.YMin) / resolution + 0.5);
            int l = (int)((extent.XMin - baseExtent.XMin) / resolution + 0.5);
            // The top offset is measured down from the base extent's YMax, because image rows grow
            // downward while map Y grows upward.
            int t = (int)((baseExtent.YMax - extent.YMax) / resolution + 0.5);
            return new Rectangle(l, t, w, h);
        }

        /// <summary>
        /// 获取栅格文件的并集范围
        /// </summary>
        /// <returns></returns>
        private Envelope GetExtent()
        {
            return GetExtent(Rasters);
        }

        /// <summary>
        /// 获取栅格文件的并集范围
        /// </summary>
        /// <param name="rasters"></param>
        /// <returns></returns>
        private static Envelope GetExtent(List<RasterInfo> rasters)
        {
            // The first raster seeds the union, so an empty list throws when indexed.
            Envelope env = rasters[0].Extent;
            for (int i = 1; i < rasters.Count; i++)
            {
                env = env.Union(rasters[i].Extent);
            }
            return env;
        }

        private static Envelope GetSquareExtent(Envelope e)
        {
            Envelope env = new Envelope
            {
                XMax = e.XMax,
                XMin = e.XMin,
                YMax = e.YMax,
                YMin = e.YMin,
            };

            // Half the difference between width and height is added on each side of the shorter
            // axis, so the centre stays fixed.
            double cdelta = (env.Width - env.Height) / 2;
            if (cdelta > 0)
            {
                // Wider than tall: a 100 by 60 extent has cdelta 20 and becomes 100 by 100,
                // growing 20 units above and 20 below.
                env.YMax += cdelta;
                env.YMin -= cdelta;
            }
            else
            {
                // Taller or equal: cdelta is zero or negative, so subtracting it widens X on both
                // sides. A 60 by 100 extent grows 20 units left and 20 right.
                env.XMax -= cdelta;
                env.XMin += cdelta;
            }
            return env;
        }

        /// <summary>
        /// 规定文件数据存储
        /// </summary>
        /// <param name="files"></param>
        public void CreateMulFilesKOTiles(List<string> files)
        {
            // Files that throw or return null are skipped silently. At least one must open, or
            // GetExtent throws.
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) Rasters.Add(raster);
                }
                catch (Exception)
                {
                }
            }
            //影像数据范围
            rasterExtent = GetExtent();
            //layer范围转为正方形
            //考虑多个文件时，每个文件占据空白区域
            maxExtent = GetSquareExtent(rasterExtent);
            //计算需要读取的瓦片信息
            List<TileInfo> tiles = GetAllTiles(maxExtent);

            // The output is rebuilt every time: any existing file is deleted and replaced by the
            // embedded template before the connection opens.
            string conn = "Data Source=" + MBTilesPath;
            if (File.Exists(MBTilesPath))
            {
                File.Delete(MBTilesPath);
            }
            File.WriteAllBytes(MBTilesPath, Elrozo.Mobile.Raster2KOTiles.Properties.Resources.Template);
            using (var connection = new SQLiteConnection(conn))
            {
                connection.Open();
                try
                {
                    //开启事务
                    SQLiteTransaction trans = connection.BeginTransaction();
                    // All inserts run inside one transaction, and only the Commit at the end,
                    // after the index and the metadata, makes this run's rows durable.
                    SQLiteCommand insertCommand = new SQLiteCommand(connection);
                    //插入数据
                    insertCommand.CommandText = "insert into tiles (zoom_level,tile_column,tile_row,tile_data) values(@zoom_level,@tile_column,@tile_row,@tile_data)";
                    // The four parameters are created once and reused, and each tile sets their
                    // values by position. Their order here must match the Parameters[0] to [3]
                    // assignments below.
                    insertCommand.Parameters.Add(new SQLiteParameter("@zoom_level", DbType.Int32));
                    insertCommand.Parameters.Add(new SQLiteParameter("@tile_column", DbType.Int32));
                    insertCommand.Parameters.Add(new SQLiteParameter("@tile_row", DbType.Int32));
                    insertCommand.Parameters.Add(new SQLiteParameter("@tile_data", DbType.Binary));
                    foreach (TileInfo tileInfo in tiles)
                    {
                        // Any exception for one tile, whether in reading, encoding or inserting,
                        // is swallowed, and the loop moves on to the next tile.
                        try
                        {
                            //读取瓦片值
                            CreateKOTiles(tileInfo);
                            //无数据跳过不创建
                            if (tileInfo.Data == null)
                            {
                                continue;
                            }
                            insertCommand.Parameters[0].Value = tileInfo.Level;
                            insertCommand.Parameters[1].Value = tileInfo.Column;
                            // Row is the quadtree row counted from the top of the square, and it
                            // is stored as tile_row unchanged.
                            insertCommand.Parameters[2].Value = tileInfo.Row;
                            insertCommand.Parameters[3].Value = tileInfo.Data;
                            insertCommand.ExecuteNonQuery();
                            // Dropping the encoded bytes after the insert keeps at most one tile's
                            // image in memory at a time.
                            tileInfo.Data = null;
                        }
                        catch
                        {
                        }
                    }

                    //生成索引
                    insertCommand.CommandText = "CREATE INDEX tiles_index ON tiles (zoom_level,tile_column,tile_row);";
                    // The index is created after the inserts, so it is built once over all rows
                    // instead of being updated with each insert.
                    insertCommand.ExecuteNonQuery();

                    //添加元数据信息
                    string commandText = "insert into metadata values('{0}','{1}')";
                    // Metadata values are formatted straight into the SQL text. EnCode doubles
                    // single quotes so that a projection string containing quotes stays inside its
                    // literal.
                    insertCommand.CommandText = string.Format(commandText, "Size", EnCode(TiledSize));
                    insertCommand.ExecuteNonQuery();
                    insertCommand.CommandText = string.Format(commandText, "Format", EnCode(ImgFormat.ToString()));
                    insertCommand.ExecuteNonQuery();
                    insertCommand.CommandText = string.Format(commandText, "Projection", EnCode(Rasters[0].Dataset.GetProjection()));
                    insertCommand.ExecuteNonQuery();
                    insertCommand.CommandText = string.Format(commandText, "Bounds", EnCode(string.Format("{0},{1},{2},{3}", rasterExtent.XMin, rasterExtent.YMin, rasterExtent.XMax, rasterExtent.YMax)));
                    insertCommand.ExecuteNonQuery();
                    // Origin is the top-left corner of the padded square, where column 0, row 0
                    // starts at every level.
                    insertCommand.CommandText = string.Format(commandText, "Origin", EnCode(string.Format("{0},{1}", maxExtent.XMin, maxExtent.YMax)));
                    insertCommand.ExecuteNonQuery();
                    // Pixel size at level 0, where one tile spans the whole square: a 51200-unit
                    // square with 512-pixel tiles gives 100 units per pixel.
                    double resolution = maxExtent.Width / TiledSize;
                    insertCommand.CommandText = string.Format(commandText, "Resolution", EnCode(resolution));
                    insertCommand.ExecuteNonQuery();
                    const double screenPixelsPerMetre = 3779.527559055118; //96 dpi 屏幕每米像素数
                    // Units per pixel times screen pixels per metre gives a scale denominator when
                    // the units are metres; 100 metres per pixel gives about 377953.
                    double scale = screenPixelsPerMetre * resolution;
                    insertCommand.CommandText = string.Format(commandText, "Scale", EnCode(scale));
                    insertCommand.ExecuteNonQuery();
                    insertCommand.CommandText = string.Format(commandText, "Level", EnCode(Level));
                    insertCommand.ExecuteNonQuery();
                    // The last metadata row is written as true here and as false by
                    // CreateDataBase.
                    insertCommand.CommandText = string.Format(commandText, "Elrozo", "true");
                    insertCommand.ExecuteNonQuery();

                    insertCommand.Dispose();
                    trans.Commit();
                    trans.Dispose();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    connection.Close();
                    GC.Collect();
                }
            }
        }

        #region 图像拼接

        //平铺，将文件投影到指定的投影类型下

        public string ConvertProject(string inputPath, string outputPath, int epsg)
        {
            try
            {
                // The EPSG code becomes a -t_srs argument for the warp. The output goes into
                // outputPath under the input file's base name with a .tiff extension.
                string[] options = Gdal.ParseCommandLine(string.Format("-t_srs EPSG:{0}", epsg));

                List<Dataset> batches = new List<Dataset>();
                Dataset inDataset = Gdal.Open(inputPath, Access.GA_ReadOnly);
                batches.Add(inDataset);

                string outFileName = Path.GetFileNameWithoutExtension(inputPath);
                string outFilePath = Path.Combine(outputPath, outFileName + ".tiff");
                // Tells GDAL that the file names passed to it are UTF-8, so paths with non-ASCII
                // characters open correctly.
                Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
                // The progress function is null, and the last argument is passed as callback data.
                Dataset outDataset = Gdal.Warp(outFilePath, batches.ToArray(), new GDALWarpAppOptions(options), null, "project");

                // Both datasets are flushed and disposed before the overviews are built, so the
                // warped file is complete on disk when CreatePyramids reopens it for update.
                inDataset.FlushCache();
                inDataset.Dispose();

                outDataset.FlushCache();
                outDataset.Dispose();
                GC.Collect();

                if (!string.IsNullOrWhiteSpace(outFilePath))
                {
                    CreatePyramids(outFilePath);
                }

                return outFilePath;
            }
            catch (Exception)
            {
                // Any failure, in the warp or in the steps after it, makes the method return an
                // empty string instead of a path.
                return "";
            }
        }

        // 创建金字塔
        private bool CreatePyramids(string filename)
        {
            try
            {
                Gdal.AllRegister();
                // GDAL's USE_RRD option asks for the overviews to be stored in an external .aux
                // file rather than inside the raster.
                Gdal.SetConfigOption("USE_RRD", "YES");
                Dataset dataset = Gdal.Open(filename, Access.GA_Update);
                Driver drv = dataset.GetDriver();
                int width = dataset.RasterXSize;
                int height = dataset.RasterYSize;

                // Overview factors start at 4 and double. One factor is added for each time a
                // quarter of the pixel count is divided by 4, until the value falls to 4096 or
                // below. Because the loop is a do-while, factor 4 is always included.
                int size = width * height;
                int pyrmtLevel = 4096; //金字塔最高虚拟参数
                int index = size / 4;
                int[] iBuffIntArray = new int[1024];
                int nLevel = 0;
                do
                {
                    iBuffIntArray[nLevel] = Convert.ToInt32(Math.Pow(2, nLevel + 2));
                    nLevel++;
                    // For a 10000 by 10000 raster, index starts at 25,000,000 and drops through
                    // 6,250,000, 1,562,500, 390,625, 97,656, 24,414, 6,103 and 1,525. This gives
                    // seven factors: 4, 8, 16, 32, 64, 128 and 256.
                    index = index / 4;
                } while (index > pyrmtLevel);

                // Only the filled part of the 1024-slot buffer is copied, because BuildOverviews
                // takes the array's length as the number of overviews.
                int[] iLevel = new int[nLevel];
                for (int i = 0; i < nLevel; i++)
                {
                    iLevel[i] = iBuffIntArray[i];
                }

                // Nearest resampling copies source pixels without averaging them.
                dataset.BuildOverviews("nearest", iLevel);

                dataset.Dispose();
                drv.Dispose();
                return true;
            }
            catch (Exception )
            {
                // Every failure, including a file that won't open, is reported only as false.
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Turns any value into SQL-literal text: null becomes an empty string, and each single
        /// quote is doubled, so a'b becomes a''b. ToString follows the current culture, so decimal
        /// separators depend on the machine's settings.
        /// </summary>
        private string EnCode(object value)
        {
            if (value == null)
            {
                return "";
            }
            return value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 多文件创建可变瓦片
        /// </summary>
        /// <param name="files">需要合并的文件名称</param>
        /// <param name="threadnumber">线程数</param>
        /// <param name="converWebMercator">是否转换为Web墨卡托投影</param>
        /// <param name="envelopeCut">判断要创建的数据范围是否进行裁剪</param>
        public void CreateMulFilesKOTiles(List<string> files, int threadnumber,bool converWebMercator, Envelope envelopeCut = null)
        {
            foreach (String file in files)
            {
                // A file that fails to open or warp, including one without a coordinate system, is
                // skipped.
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    // Extents and the tile grid are then computed from the warped rasters, in EPSG
                    // 3857 units.
                    if (converWebMercator)
                    {
                        // When reprojecting, the raster opened above is closed and replaced by the
                        // Web Mercator result, as long as the warp returns a dataset.
                        SpatialReference spaWM = new SpatialReference("");
                        spaWM.ImportFromEPSG(3857);
                        Dataset dataset = GdalWarp(file, spaWM);
                        if (dataset != null)
                        {
                            raster.Dispose();
                            raster = RasterInfo.Create(dataset);
                        }

                    }
                    if (raster != null) Rasters.Add(raster);
                }
                catch
                {
                }
            }
            // The mask is built before the extent fields are set; CreateLayer computes its own
            // union of Rasters.
            if (TopLayer != null)
                CreateLayer();
            //影像数据范围
            rasterExtent = GetExtent();
            //layer范围转为正方形
            //考虑多个文件时，每个文件占据空白区域
            maxExtent = GetSquareExtent(rasterExtent);
            //计算需要读取的瓦片信息
            List<TileInfo> tiles = GetAllTiles(maxExtent, envelopeCut);
            int start = 0;
            // The tiles are split into threadnumber consecutive slices of Count / threadnumber
            // tiles each, and the last slice also takes the remainder. For example, 103 tiles on 4
            // threads become slices of 25, 25, 25 and 28. A threadnumber of 0 divides by zero.
            int nums = tiles.Count / threadnumber;
            // The mask wrapper is created once and shared by all workers.
            if (topRasterDs != null) topRaster = RasterInfo.Create(topRasterDs);
            // The writer exists before any worker starts, so early TilesRead batches have a
            // target. Its connection and tile count are assigned only after all workers have been
            // started.
            pWriteDatabase = new WriteDatabase();
            for (int i = 0; i < threadnumber; i++)
            {
                if (i == threadnumber - 1) nums = nums + tiles.Count % threadnumber;
                var threadTiles = tiles.GetRange(start, nums);
                start = start + nums;
                // Each worker receives the file paths and the Web Mercator flag rather than the
                // opened Rasters, plus its own slice of tiles.
                ReadRaster readRaster = new ReadRaster(files,converWebMercator)
                {
                    ImgFormat = this.ImgFormat,
                    TiledSize = this.TiledSize,
                    TileInfos = threadTiles,
                    TopRasterInfo = topRaster,
                    CompressRate = CompressRate
                };
                readRaster.TilesRead += (d, e) =>
                {
                    // Each batch arrives as the event sender, cast to TileInfo[]. The writer field
                    // is read when the event fires, so after a stop has set it to null the batch
                    // is dropped.
                    pWriteDatabase?.InsertDataRange(d as TileInfo[]);
                };
                readRaster.Dowork();
                readRasterList.Add(readRaster);
            }
            SQLiteConnection insertConnection = null;
            // Level mode writes the template together with its metadata, and Resolution mode
            // writes the other embedded database with no metadata. Any other SaveType leaves the
            // connection null.
            if (this.SaveType == EnumSaveType.Level)
                insertConnection = CreateDataBase();
            else if (this.SaveType == EnumSaveType.Resolution)
                insertConnection = CreateBestDataBase();
            pWriteDatabase.Conn = insertConnection;
            // TileCount is the size of the whole tile list, which is the sum of all workers'
            // slices.
            pWriteDatabase.TileCount = tiles.Count;
            pWriteDatabase.Done += (s, e) =>
            {
                if (topRaster != null) topRaster.Dispose();
                if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
                if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
                CreatDown?.Invoke(s, e);
            };
            pWriteDatabase.Report += (s, e) =>
            {
                if (Report != null)
                {
                    Report(s, e);
                }
            };

            // The writer loop that matches SaveType starts last, after all workers and handlers
            // are in place.
            if (this.SaveType == EnumSaveType.Level)
            {
                pWriteDatabase.DoWorkLevel();
            }
            else if (this.SaveType == EnumSaveType.Resolution)
            {
                pWriteDatabase.BestDoWork();
            }
        }

        /// <summary>
        /// Follows the same flow as the Web Mercator overload but without reprojection. The
        /// database is created before the writer, so the writer has its connection before any
        /// worker starts.
        /// </summary>
        public void CreateMulFilesKOTiles(List<string> files, int threadnumber, Envelope envelopeCut = null)
        {
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) Rasters.Add(raster);
                }
                catch
                {
                }
            }
            if (TopLayer != null)
                CreateLayer();
            //影像数据范围
            rasterExtent = GetExtent();
            //layer范围转为正方形
            //考虑多个文件时，每个文件占据空白区域
            maxExtent = GetSquareExtent(rasterExtent);
            //计算需要读取的瓦片信息
            List<TileInfo> tiles = GetAllTiles(maxExtent, envelopeCut);
            int start = 0;
            int nums = tiles.Count / threadnumber;
            if (topRasterDs != null) topRaster = RasterInfo.Create(topRasterDs);
            SQLiteConnection insertConnection = null;
            if (this.SaveType == EnumSaveType.Level)
                insertConnection = CreateDataBase();
            else if (this.SaveType == EnumSaveType.Resolution)
                insertConnection = CreateBestDataBase();
            pWriteDatabase = new WriteDatabase
            {
                Conn = insertConnection,
                TileCount = tiles.Count
            };
            for (int i = 0; i < threadnumber; i++)
            {
                if (i == threadnumber - 1) nums = nums + tiles.Count % threadnumber;
                var threadTiles = tiles.GetRange(start, nums);
                start = start + nums;
                // Workers here receive only the file paths, with no Web Mercator flag.
                ReadRaster readRaster = new ReadRaster(files)
                 {
                     ImgFormat = this.ImgFormat,
                     TiledSize = this.TiledSize,
                     TileInfos = threadTiles,
                     TopRasterInfo = topRaster,
                     CompressRate = CompressRate,
                 };
                readRaster.TilesRead += (d, e) => pWriteDatabase?.InsertDataRange(d as TileInfo[]);
                readRaster.Dowork();
                readRasterList.Add(readRaster);
            }
            pWriteDatabase.Done += (s, e) =>
            {
                if (topRaster != null) topRaster.Dispose();
                if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
                if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
                CreatDown?.Invoke(s, e);
            };
            pWriteDatabase.Report += (s, e) =>
            {
                if (Report != null)
                {
                    Report(s, e);
                }
            };

            if (this.SaveType == EnumSaveType.Level)
            {
                pWriteDatabase.DoWorkLevel();
            }
            else if (this.SaveType == EnumSaveType.Resolution)
            {
                pWriteDatabase.BestDoWork();
            }
        }

        /// <summary>
        /// Forces a single slice: threadnumber is overwritten with 1, so one worker receives every
        /// tile and runs DoworkNoThread. No clip envelope is applied.
        /// </summary>
        public void CreateMulFilesKotilesNoThread(List<string> files, int threadnumber)
        {
            threadnumber = 1;
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) Rasters.Add(raster);
                }
                catch
                {
                }
            }
            if (TopLayer != null)
                CreateLayer();
            //影像数据范围
            rasterExtent = GetExtent();
            //layer范围转为正方形
            //考虑多个文件时，每个文件占据空白区域
            maxExtent = GetSquareExtent(rasterExtent);
            //计算需要读取的瓦片信息
            List<TileInfo> tiles = GetAllTiles(maxExtent);
            int start = 0;
            // With threadnumber 1, nums equals Count and the remainder is 0, so GetRange takes the
            // whole list.
            int nums = tiles.Count / threadnumber;
            if (topRasterDs != null) topRaster = RasterInfo.Create(topRasterDs);
            SQLiteConnection insertConnection = null;
            if (this.SaveType == EnumSaveType.Level)
                insertConnection = CreateDataBase();
            else if (this.SaveType == EnumSaveType.Resolution)
                insertConnection = CreateBestDataBase();
            pWriteDatabase = new WriteDatabase
            {
                Conn = insertConnection,
                TileCount = tiles.Count
            };
            for (int i = 0; i < threadnumber; i++)
            {
                if (i == threadnumber - 1) nums = nums + tiles.Count % threadnumber;
                var threadTiles = tiles.GetRange(start, nums);
                start = start + nums;
                ReadRaster readRaster = new ReadRaster(files)
                {
                    ImgFormat = this.ImgFormat,
                    TiledSize = this.TiledSize,
                    TileInfos = threadTiles,
                    TopRasterInfo = topRaster,
                    CompressRate = CompressRate,
                };
                readRaster.TilesRead += (d, e) => pWriteDatabase?.InsertDataRange(d as TileInfo[]);
                readRaster.DoworkNoThread();
                readRasterList.Add(readRaster);
            }
            pWriteDatabase.Done += (s, e) =>
            {
                if (topRaster != null) topRaster.Dispose();
                if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
                if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
                CreatDown?.Invoke(s, e);
            };
            pWriteDatabase.Report += (s, e) =>
            {
                if (Report != null)
                {
                    Report(s, e);
                }
            };

            if (this.SaveType == EnumSaveType.Level)
            {
                pWriteDatabase.DoWorkLevel();
            }
            else if (this.SaveType == EnumSaveType.Resolution)
            {
                pWriteDatabase.BestDoWork();
            }
        }

        /// <summary>
        /// Returns a dataset in the requested reference system, and the caller takes ownership of
        /// it.
        /// </summary>
        public static Dataset GdalWarp(string inputFile, SpatialReference tileSpatialReference)
        {
            Dataset dataset = Gdal.OpenShared(inputFile, Access.GA_ReadOnly);

            SpatialReference reference = dataset.GetSpatialRef();
            // A raster without a coordinate system cannot be warped; its dataset is closed first.
            if (reference == null) { dataset.Dispose(); throw new Exception(inputFile + "没有坐标系统"); }
            Dataset resultDataset = null;
            // When the source already matches the target, the shared dataset opened above is
            // itself returned and is not disposed here.
            if (reference.IsSame(tileSpatialReference, null) > 0)
            {
                resultDataset = dataset;
            }
            else
            {
                try
                {
                    // Warp output is a VRT written to a Temp folder beside the application, under
                    // a GUID name so that concurrent calls use different files.
                    string tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");

                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }
                    string warpAppOptionsFile = Path.Combine(tempDir, Guid.NewGuid().ToString().Replace("-", "") + ".VRT");

                    tileSpatialReference.ExportToWkt(out string wkt, null);

                    // The target system is passed to -t_srs as WKT, with rms resampling and VRT as
                    // the output format.
                    string[] vargs = { "-t_srs", wkt, "-r", "rms", "-of", "VRT" };

                    // The progress callback always returns 1, which tells GDAL to continue, so the
                    // warp cannot be cancelled from here.
                    Gdal.GDALProgressFuncDelegate progressDelegate =
                        new Gdal.GDALProgressFuncDelegate((double complete, IntPtr msg, IntPtr data) =>
                        {
                            return 1;
                        });

                    resultDataset = Gdal.Warp(warpAppOptionsFile, new Dataset[] { dataset }, new GDALWarpAppOptions(vargs), progressDelegate, null);
                    // The warped dataset lives in memory, so its VRT file is not kept in Temp.
                    File.Delete(warpAppOptionsFile);
                }
                finally
                {
                    // The source dataset is disposed even when the warp throws.
                    dataset.Dispose();
                }
            }
            return resultDataset;
        }


        /// <summary>
        /// 停止转换
        /// </summary>
        public void StopCreateMulFilesKOTiles()
        {
            // Each worker is told to stop and the list is emptied, so a second stop call finds no
            // workers.
            foreach (var read in readRasterList)
            {
                read.Stop();
            }
            readRasterList.Clear();
            if (pWriteDatabase != null)
            {
                // Once the writer is cleared, the workers' TilesRead handlers drop any batches
                // that arrive later.
                pWriteDatabase.Stop();
                pWriteDatabase = null;
            }
            // The mask objects are released the same way as in the Done handlers.
            if (topRaster != null) topRaster.Dispose();
            if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
            if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
            GC.Collect();
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        private SQLiteConnection CreateDataBase()
        {
            // Writes the template file and its metadata, then returns the connection closed,
            // leaving the writer to open it again.
            string conn = "Data Source=" + MBTilesPath;

            // 删除已存在的输出文件
            if (File.Exists(MBTilesPath))
            {
                // A garbage collection and one pass of the Windows message loop run before the
                // delete. A delete that still fails becomes an exception reporting the file as
                // occupied.
                GC.Collect();
                Application.DoEvents();
                try
                {
                    File.Delete(MBTilesPath);
                }
                catch (Exception)
                {
                    throw new Exception("输出文件监测到被占用,请重试！");
                }
            }
            // The output folder is created when it is missing, so MBTilesPath may point into a new
            // directory.
            string outputDir = Path.GetDirectoryName(MBTilesPath);
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            File.WriteAllBytes(MBTilesPath, Elrozo.Mobile.Raster2KOTiles.Properties.Resources.Template);
            var connection = new SQLiteConnection(conn);
            connection.Open();
            try
            {
                SQLiteTransaction trans = connection.BeginTransaction();
                SQLiteCommand command = new SQLiteCommand(connection);

                //添加元数据信息
                string commandText = "insert into metadata values('{0}','{1}')";
                command.CommandText = string.Format(commandText, "Size", EnCode(TiledSize));
                command.ExecuteNonQuery();
                command.CommandText = string.Format(commandText, "Format", EnCode(ImgFormat.ToString()));
                command.ExecuteNonQuery();
                // The first raster's projection stands for all the inputs.
                command.CommandText = string.Format(commandText, "Projection", EnCode(Rasters[0].Dataset.GetProjection()));
                command.ExecuteNonQuery();
                command.CommandText = string.Format(commandText, "Bounds", EnCode(string.Format("{0},{1},{2},{3}", rasterExtent.XMin, rasterExtent.YMin, rasterExtent.XMax, rasterExtent.YMax)));
                command.ExecuteNonQuery();
                command.CommandText = string.Format(commandText, "Origin", EnCode(string.Format("{0},{1}", maxExtent.XMin, maxExtent.YMax)));
                command.ExecuteNonQuery();
                double resolution = maxExtent.Width / TiledSize;
                command.CommandText = string.Format(commandText, "Resolution", EnCode(resolution));
                command.ExecuteNonQuery();
                const double screenPixelsPerMetre = 3779.527559055118; //96 dpi 屏幕每米像素数
                double scale = screenPixelsPerMetre * resolution;
                command.CommandText = string.Format(commandText, "Scale", EnCode(scale));
                command.ExecuteNonQuery();
                command.CommandText = string.Format(commandText, "Level", EnCode(Level));
                command.ExecuteNonQuery();
                // The last metadata row is false here, whereas the single-threaded run writes
                // true.
                command.CommandText = string.Format(commandText, "Elrozo", "false");
                command.ExecuteNonQuery();

                command.Dispose();
                trans.Commit();
                trans.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                connection.Close();
                GC.Collect();
            }
            // Close runs in finally before this return, so the returned connection is always
            // closed and carries only its connection string.
            return connection;
        }

        public void Dispose()
        {
            // Releases only the mask dataset and its wrapper.
            if (topRasterDs != null)
                topRasterDs.Dispose();
            if (topRaster != null)
                topRaster.Dispose();
        }

        /// <summary>
        /// 创建数据库完成
        /// </summary>
        public event EventHandler CreatDown;

        /// <summary>
        /// 进度汇报
        /// </summary>
        public event ProgressReport Report;

        /// <summary>
        /// 性能测试
        /// </summary>
        /// <returns></returns>
        public static double Test()
        {
            // Times one single-threaded run over three fixed input files with 6 levels of
            // 512-pixel tiles, which is 1365 tiles before empty ones are skipped. Exceptions are
            // swallowed, so the elapsed seconds are returned either way.
            DateTime t1 = DateTime.Now;
            MultRaster2MBTiles images2MBTiles = new MultRaster2MBTiles();
            try
            {
                List<string> files = new List<string>();
                files.Add(@"D:\测试用户\数据\110105朝阳区\20130011010501朝阳区\1101052013WV2DOM.img");
                files.Add(@"D:\测试用户\数据\110105朝阳区\20130011010501朝阳区\1101052013WV1DOM.img");
                files.Add(@"D:\测试用户\数据\110105朝阳区\20130011010502朝阳区\1101052013WV2DOM.img");

                images2MBTiles.Level = 6;
                images2MBTiles.TiledSize = 512;
                images2MBTiles.MBTilesPath = Application.StartupPath + "\\Demo.kotiles";
                images2MBTiles.CreateMulFilesKOTiles(files);
            }
            catch (Exception)
            {
            }

            DateTime t2 = DateTime.Now;
            TimeSpan timeSpan = t2.Subtract(t1);
            return timeSpan.TotalSeconds;
        }

        /// <summary>
        /// 获取图层分辨率
        /// </summary>
        /// <param name="files">影像文件路径</param>
        /// <param name="level">瓦片级数</param>
        /// <param name="tilesize">瓦片大小</param>
        /// <returns></returns>
        public static double GetResolution(List<string> files, int level, int tilesize)
        {
            List<RasterInfo> rasters = new List<RasterInfo>();
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) rasters.Add(raster);
                }
                catch (Exception e)
                {
                    // Unlike the tiling runs, a file that fails to open here aborts the call, with
                    // the file's path in the message.
                    throw new Exception(file + "读取异常", e);
                }
            }
            Envelope e1 = GetExtent(rasters);
            Envelope e2 = GetSquareExtent(e1);
            foreach (RasterInfo raster in rasters)
            {
                // The rasters are opened only to read their extents and are disposed before the
                // result is computed.
                raster.Dispose();
            }
            // Square width divided by tilesize divided by 2^level. A 51200-unit square with
            // 256-pixel tiles at level 3 gives 200 / 8 = 25.
            return (e2.Width / tilesize) / Math.Pow(2, level);
        }

        /// <summary>
        /// 获取最佳分辨率
        /// </summary>
        /// <param name="files">影像文件</param>
        /// <param name="level">瓦片级数</param>
        /// <param name="tilesize">瓦片大小</param>
        /// <returns></returns>
        public static double GetBestLevelAndSize(List<string> files, out int level, out int tilesize)
        {
            //读取最佳分辨率
            List<RasterInfo> rasters = new List<RasterInfo>();
            foreach (string file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) rasters.Add(raster);
                }
                catch (Exception)
                {
                }
            }
            // The smallest TransScale across the inputs is the finest pixel size. With no readable
            // file it stays at double.MaxValue, and GetExtent then throws.
            double bestResolution = double.MaxValue;
            foreach (RasterInfo raster in rasters)
            {
                bestResolution = bestResolution > raster.TransScale ? raster.TransScale : bestResolution;
            }
            Envelope e1 = GetExtent(rasters);
            Envelope e2 = GetSquareExtent(e1);
            foreach (RasterInfo raster in rasters)
            {
                raster.Dispose();
            }

            //计算最佳分辨率
            int maxTileSize = 512;
            int minTileSize = 256;
            int maxLevel = 20;
            int minLevel = 1;
            level = 0;
            tilesize = 0;
            double lastResolution = 0;
            // Candidates run from level 20 down to level 1, and within each level from 512 down to
            // 256 pixels per tile.
            for (int l = maxLevel; l >= minLevel; l--)
            {
                for (int s = maxTileSize; s >= minTileSize; s--)
                {
                    // Pixel size grows steadily along this scan. The first r above bestResolution
                    // is paired with the previous value lastResolution, which is at or below it.
                    var r = e2.Width / s / Math.Pow(2, l);
                    // Example: for a 102400-unit square and a finest size of 0.5, at level 9 s =
                    // 400 gives exactly 0.5, which is not above it, and s = 399 gives 0.50125. The
                    // gap above (0.00125) exceeds the gap below (0), so the previous candidate is
                    // chosen.
                    if (bestResolution < r && lastResolution <= bestResolution)
                    {
                        if (r - bestResolution > bestResolution - lastResolution)
                        {
                            level = l;
                            tilesize = s;
                            // When s is 512, the previous candidate was the last size of the next
                            // finer level, so the result is level+1 with 256 pixels; otherwise it
                            // is the same level with s+1. On the very first candidate this can
                            // produce level 21.
                            if (s == maxTileSize)
                            {
                                level += 1;
                                tilesize = minTileSize;
                            }
                            else
                            {
                                tilesize += 1;
                            }
                        }
                        else
                        {
                            level = l;
                            tilesize = s;
                        }
                        // The finest input pixel size is returned whatever is chosen. Level and
                        // tilesize stay 0 when no candidate brackets it.
                        return bestResolution;
                    }
                    lastResolution = r;
                }
            }
            return bestResolution;
        }

        /// <summary>
        /// 创建遮挡覆盖
        /// </summary>
        private void CreateLayer()
        {
            // Rasterizes TopLayer into a one-band byte image covering the union of Rasters.
            // ALL_TOUCHED burns 255 into every cell the geometry touches, not only cells whose
            // centres lie inside it.
            Ogr.RegisterAll();
            Gdal.AllRegister();
            Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
            Gdal.SetConfigOption("SHAPE_ENCODING", "UTF-8");
            Envelope rasterExtent;
            rasterExtent = GetExtent(Rasters);
            // The grid has about 10 map units per cell; a 12345-unit-wide extent gives 1234
            // columns of about 10.004 units each.
            int[] size = GetRasterSize(rasterExtent);
            double[] geoTrans = GetGeoTransform(rasterExtent, size[0], size[1]);
            Layer layer = TopLayer;
            topRasterDs = null;
            // The mask is written to a fixed temp.img in the startup folder, replacing any earlier
            // one, so runs that share that folder use the same file.
            string LayerPath = Application.StartupPath + "\\temp.img";
            if (File.Exists(LayerPath)) File.Delete(LayerPath);
            // HFA is GDAL's Erdas Imagine driver. The created file stays open as topRasterDs until
            // Done, stop or Dispose.
            Driver driver = Gdal.GetDriverByName("HFA");
            topRasterDs = driver.Create(LayerPath, size[0], size[1], 1, DataType.GDT_Byte, null);
            topRasterDs.SetProjection(Rasters[0].Projection);
            topRasterDs.SetGeoTransform(geoTrans);

            Gdal.GDALProgressFuncDelegate progress = new Gdal.GDALProgressFuncDelegate(RasterizeProgress);
            try
            {
                int err = Gdal.RasterizeLayer(topRasterDs, 1, new int[1] { 1 }, layer, IntPtr.Zero, IntPtr.Zero, 1, new double[1] { 255 }, new string[] { "ALL_TOUCHED=TRUE" }, progress, "callback");
                // An empty or partial mask would hide tiles, so the run stops with the error.
                if (err != 0) throw new Exception("遮挡图层栅格化失败");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a north-up GDAL geotransform: origin at the top-left corner, pixel width Width/x,
        /// no rotation terms, and a negative pixel height so rows run down from YMax.
        /// </summary>
        private double[] GetGeoTransform(Envelope envelope, int x, int y)
        {
            double[] geoTrans = new double[6];
            geoTrans[0] = envelope.XMin;
            geoTrans[1] = envelope.Width / x;
            geoTrans[2] = 0;
            geoTrans[3] = envelope.YMax;
            geoTrans[4] = 0;
            geoTrans[5] = -envelope.Height / y;
            return geoTrans;
        }

        private int[] GetRasterSize(Envelope envelope)
        {
            int[] size = new int[2];
            //图层大小
            size[0] = (int)(envelope.Width / 10);
            size[1] = (int)(envelope.Height / 10);
            return size;
        }

        private int RasterizeProgress(double Complete, IntPtr Message, IntPtr Data)
        {
            // GDAL calls this with the completed fraction; returning 1 lets the rasterization
            // continue.
            if (Complete >= 1.0)
            {
                isComplete = true;
            }
            return 1;
        }

        #region 平铺瓦片

        /// <summary>
        /// 创建可变瓦片
        /// </summary>
        public void CreateTilesBestResolution(List<string> files, int threadnumber)
        {
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) Rasters.Add(raster);
                }
                catch
                {
                }
            }
            //平铺区域裁剪
            List<TileInfo> tiles = GetBestResTiles() ?? new List<TileInfo>();
            //计算需要读取的瓦片信息
            int start = 0;
            int nums = tiles.Count / threadnumber;
            // Always uses the database without metadata, whatever SaveType is set to.
            SQLiteConnection insertConnection = CreateBestDataBase();
            pWriteDatabase = new WriteDatabase
            {
                Conn = insertConnection,
                TileCount = tiles.Count
            };
            for (int i = 0; i < threadnumber; i++)
            {
                if (i == threadnumber - 1) nums = nums + tiles.Count % threadnumber;
                var threadTiles = tiles.GetRange(start, nums);
                start = start + nums;
                // Workers receive BestResolution instead of CompressRate. topRaster is whatever an
                // earlier run left, because no mask is built here.
                ReadRaster readRaster = new ReadRaster(files)
                {
                    ImgFormat = this.ImgFormat,
                    TiledSize = this.TiledSize,
                    TileInfos = threadTiles,
                    TopRasterInfo = topRaster,
                    BestResolution = BestResolution
                };
                readRaster.TilesRead += (d, e) => pWriteDatabase?.InsertDataRange(d as TileInfo[]);
                readRaster.DoworkBestResolution();
                readRasterList.Add(readRaster);
            }
            pWriteDatabase.Done += (s, e) =>
            {
                // Here CreatDown is raised before the mask objects are released, the reverse of
                // the order in the quadtree runs.
                CreatDown?.Invoke(s, e);
                if (topRaster != null) topRaster.Dispose();
                if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
                if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
            };
            pWriteDatabase.Report += (s, e) =>
            {
                if (Report != null)
                {
                    Report(s, e);
                }
            };
            pWriteDatabase.BestDoWork();
        }

        /// <summary>
        /// Runs the same steps as CreateTilesBestResolution, with the same worker settings and
        /// writer calls.
        /// </summary>
        public void CreateTilesBestResolutionEncrypt(List<string> files, int threadnumber)
        {
            foreach (String file in files)
            {
                try
                {
                    RasterInfo raster = RasterInfo.Create(file);
                    if (raster != null) Rasters.Add(raster);
                }
                catch
                {
                }
            }
            //平铺区域裁剪
            List<TileInfo> tiles = GetBestResTiles() ?? new List<TileInfo>();
            //计算需要读取的瓦片信息
            int start = 0;
            int nums = tiles.Count / threadnumber;
            SQLiteConnection insertConnection = CreateBestDataBase();
            pWriteDatabase = new WriteDatabase
            {
                Conn = insertConnection,
                TileCount = tiles.Count
            };
            for (int i = 0; i < threadnumber; i++)
            {
                if (i == threadnumber - 1) nums = nums + tiles.Count % threadnumber;
                var threadTiles = tiles.GetRange(start, nums);
                start = start + nums;
                ReadRaster readRaster = new ReadRaster(files)
                {
                    ImgFormat = this.ImgFormat,
                    TiledSize = this.TiledSize,
                    TileInfos = threadTiles,
                    TopRasterInfo = topRaster,
                    BestResolution = BestResolution
                };
                readRaster.TilesRead += (d, e) => pWriteDatabase?.InsertDataRange(d as TileInfo[]);
                readRaster.DoworkBestResolution();
                readRasterList.Add(readRaster);
            }
            pWriteDatabase.Done += (s, e) =>
            {
                CreatDown?.Invoke(s, e);
                if (topRaster != null) topRaster.Dispose();
                if (topRasterDs != null) { topRasterDs.Dispose(); topRasterDs = null; }
                if (TopLayer != null) { TopLayer.Dispose(); TopLayer = null; }
            };
            pWriteDatabase.Report += (s, e) =>
            {
                if (Report != null)
                {
                    Report(s, e);
                }
            };
            pWriteDatabase.BestDoWork();
        }

        /// <summary>
        /// 图层集合
        /// </summary>
        public List<LayerInfo> VectorPaths { get; set; }
        /// <summary>
        /// Returns null when no vector layers are set, which the runs take as no tiles. Otherwise
        /// it returns the tiles from every layer concatenated, with 100 passed to each query.
        /// </summary>
        private List<TileInfo> GetBestResTiles()
        {
            try
            {
                if (VectorPaths == null || VectorPaths.Count <= 0) return null;
                UnionVector.RegisterAllGdal();

                List<TileInfo> tileInfos = new List<TileInfo>();
                foreach (var item in VectorPaths)
                {
                    var layerTiles = UnionVector.GetTileInfosByLayer(item, 100);
                    if (layerTiles != null && layerTiles.Count > 0)
                    {
                        tileInfos.AddRange(layerTiles);
                    }
                }

                // The combined list goes through the same CompareIntersect filter as the quadtree
                // runs.
                return CompareIntersect != null ? CompareIntersect(tileInfos) : tileInfos;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        private SQLiteConnection CreateBestDataBase()
        {
            // Prepares the file as CreateDataBase does, but from the other embedded database and
            // without metadata, and returns the connection unopened.
            string conn = "Data Source=" + MBTilesPath;

            // 删除已存在的输出文件
            if (File.Exists(MBTilesPath))
            {
                GC.Collect();
                Application.DoEvents();
                try
                {
                    File.Delete(MBTilesPath);
                }
                catch (Exception)
                {
                    throw new Exception("输出文件监测到被占用,请重试！");
                }
            }
            string outputDir = Path.GetDirectoryName(MBTilesPath);
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            File.WriteAllBytes(MBTilesPath, Elrozo.Mobile.Raster2KOTiles.Properties.Resources.model);
            var connection = new SQLiteConnection(conn);

            return connection;
        }

        #endregion
    }
}
