/*
 * Turns a list of tile extents into encoded tile images read from one or more GDAL rasters. The
 * constructors open each file that loads into Rasters, optionally reprojected to Web Mercator
 * through GdalWarp. The caller then sets TileInfos, TiledSize, ImgFormat and the other properties.
 * It starts read through Dowork or DoworkNoThread, or starts ReadBestResolution through
 * DoworkBestResolution. Each tile is drawn by stacking the rasters into a BGRA buffer, masked by
 * the optional TopRasterInfo, and saved as JPEG or PNG into TileInfo.Data. Finished tiles collect
 * in doneList and go out through TilesRead, and Dispose ends the worker and disposes the rasters.
 */
using OSGeo.GDAL;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles
{
    /// <summary>
    /// Renders a list of tiles from a set of rasters on one worker thread and reports finished
    /// tiles in batches through TilesRead.
    /// </summary>
    class ReadRaster : IDisposable
    {
        /// <summary>
        /// Source rasters in the order of the input files. Tiles are drawn by looping over this
        /// list, so where two rasters overlap, the later one overwrites the pixels the earlier one
        /// drew.
        /// </summary>
        List<RasterInfo> Rasters = new List<RasterInfo>();
        /// <summary>
        /// Worker started by Dowork or DoworkBestResolution. It stays null when DoworkNoThread runs
        /// read on the caller's thread.
        /// </summary>
        private Thread doThread;//线程

        /// <summary>
        /// Only ImageFormat.Jpeg changes the encoding. With any other value a tile is saved as PNG
        /// unless it is nearly opaque.
        /// </summary>
        public ImageFormat ImgFormat { get; set; }

        /// <summary>
        /// Edge length in pixels of a tile drawn by CreateKOTiles. The tile buffer holds TiledSize
        /// × TiledSize pixels of four bytes each.
        /// </summary>
        public int TiledSize { get; set; }

        /// <summary>
        /// Tiles to draw, read in list order by read and ReadBestResolution, and it must be set
        /// before either runs. Each TileInfo gets its Data and Resolution filled in place.
        /// </summary>
        public List<TileInfo> TileInfos { get; set; }

        /// <summary>
        /// JPEG quality handed to the encoder by CreateKOTiles. The best-resolution path does not
        /// use it.
        /// </summary>
        public int CompressRate { get; set; } = 25;

        /// <summary>
        /// 允许创建的瓦片最低分辨率
        /// </summary>
        public double BestResolution { get; set; }

        /// <summary>
        /// Optional mask raster, read from band 1 only. Where it covers a tile, pixels with values
        /// of 250 or less are cleared to transparent, and pixels above 250 keep the image.
        /// </summary>
        public RasterInfo TopRasterInfo { get; set; }

        /// <summary>
        /// Tiles finished since the last TilesRead call, shared by read and ReadBestResolution.
        /// Each batch is sent as an array and the list is then cleared.
        /// </summary>
        private List<TileInfo> doneList = new List<TileInfo>();

        /// <summary>
        /// Opens each file as a RasterInfo without reprojection. A file that throws while opening,
        /// or yields null, is left out, so Rasters may be shorter than files or even empty.
        /// </summary>
        public ReadRaster(List<string> files)
        {
            foreach (var file in files)
            {
                try
                {
                    RasterInfo rasterInfo = RasterInfo.Create(file);
                    if (rasterInfo != null) Rasters.Add(rasterInfo);
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Works like the other constructor, but when converWebMercator is true each raster is
        /// first reprojected to EPSG:3857. A file with no coordinate system makes GdalWarp throw,
        /// and that file is left out.
        /// </summary>
        public ReadRaster(List<string> files,bool converWebMercator)
        {
            foreach (var file in files)
            {
                try
                {
                    RasterInfo rasterInfo = RasterInfo.Create(file);
                    // The raster opened first is closed and replaced by the warped one whenever
                    // the warp returns a dataset.
                    if (converWebMercator)
                    {
                        SpatialReference tileSpatialReference = new SpatialReference("");
                        tileSpatialReference.ImportFromEPSG(3857);
                      var dataset= GdalWarp(file, tileSpatialReference);
                        if (dataset != null)
                        {
                            rasterInfo.Dispose();
                            rasterInfo = RasterInfo.Create(dataset);
                        }
                    }

                    if (rasterInfo != null) Rasters.Add(rasterInfo);
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns a dataset of inputFile in tileSpatialReference. When the source already uses
        /// that system, the opened dataset itself is returned and stays open for the caller.
        /// Otherwise the warped dataset is returned and the source is disposed in the finally
        /// block.
        /// </summary>
        private static Dataset GdalWarp(string inputFile, SpatialReference tileSpatialReference)
        {
            //打开数据集            
            Dataset ds = Gdal.OpenShared(inputFile, Access.GA_ReadOnly);
            //获取坐标系统
            SpatialReference sr = ds.GetSpatialRef();
            // A raster without a coordinate system cannot be warped; its dataset is closed first.
            if (sr == null) { ds.Dispose(); throw new Exception(inputFile + "没有坐标系统"); }

            Dataset tds;
            // IsSame returns a positive value when both systems describe the same reference.
            if (sr.IsSame(tileSpatialReference, null) > 0)
            {
                tds = ds;
            }
            else
            {
                try
                {
                    // Temp folder under the application directory, created on first use.
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // Each warp writes its own uniquely named VRT into Temp. The warped dataset
                    // lives in memory, so the file is deleted once the warp returns.
                    string vrtPath = Path.Combine(path, Guid.NewGuid().ToString().Replace("-", "") + ".VRT");
                    tileSpatialReference.ExportToWkt(out string tilewkt, null);
                    // gdalwarp arguments: the target system as WKT, resampling method rms, and
                    // output format VRT.
                    string[] options = new string[] { "-t_srs", tilewkt, "-r", "rms", "-of", "VRT" };
                    // Progress callback that returns 1 on every call, which tells GDAL to go on,
                    // so the warp is never cancelled from here.
                    Gdal.GDALProgressFuncDelegate callback = delegate (double complete, IntPtr msg, IntPtr data)
                    {
                        return 1;
                    };
                    tds = Gdal.Warp(vrtPath, new Dataset[] { ds }, new GDALWarpAppOptions(options), callback, null);
                    File.Delete(vrtPath);
                }
                finally { ds.Dispose(); }
            }

            return tds;
        }

        /// <summary>
        /// 创建瓦片
        /// </summary>
        /// <param name="tile"></param>
        private void CreateKOTiles(TileInfo tile)
        {
            // BGRA pixels, four bytes each, all zero at the start, that is black and fully
            // transparent. Example: TiledSize 256 gives 256 × 256 × 4 = 262144 bytes.
            byte[] tileBuffer = new byte[TiledSize * TiledSize * 4];
            // Ground units per pixel: a tile 1000 units wide at TiledSize 256 gives 3.90625. The
            // same value serves for rows, since the buffer is TiledSize pixels in both directions.
            double resolution = tile.Bound.Width / TiledSize;
            // Becomes true once the mask holds at least one value above 250 over this tile.
            bool noblack = false;
            /*底图 */
            byte[] buffer = null;
            // Tile-pixel rectangle covered by the mask. The masking pass after the rasters are
            // drawn uses it again.
            Rectangle tileR = new Rectangle();
            if (TopRasterInfo != null)
            {
                Envelope envelopeTop = tile.Bound.Intersection(TopRasterInfo.Extent);
                if (envelopeTop != null)
                {
                    Rectangle rectTop = MultRaster2MBTiles.Envelope2Rect(TopRasterInfo, envelopeTop);
                    tileR = MultRaster2MBTiles.Envelope2Rect(tile.Bound, envelopeTop, resolution);
                    // Mask values resampled by GDAL to the tile-pixel size of the covered area,
                    // one byte per pixel, row by row.
                    buffer = new byte[tileR.Width * tileR.Height];

                    // A read error ends this tile with an exception, which read catches and logs.
                    CPLErr eErr = TopRasterInfo.Dataset.GetRasterBand(1).ReadRaster(rectTop.X, rectTop.Y, rectTop.Width, rectTop.Height, buffer, tileR.Width, tileR.Height, 0, 0);
                    if (eErr != CPLErr.CE_None)
                    {
                        throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                    }
                    // Looks for any mask value above 250. The break leaves only the inner loop, so
                    // scanning goes on over the other columns, which does not change the result.
                    for (int i = 0; i < tileR.Width; i++)
                    {

                        for (int j = 0; j < tileR.Height; j++)
                        {
                            try
                            {
                                int index = i + j * tileR.Width;
                                byte value = buffer[index];
                                if (value > 250)
                                {
                                    noblack = true;
                                    break;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }

                // With a mask present, a tile the mask does not reach, or reaches only with values
                // of 250 or less, is skipped before any raster is read, and its Data stays null.
                if (!noblack) return;

            }

            /*切片范围*/
            foreach (var raster in Rasters)
            {
                // A raster whose extent misses the tile is skipped.
                Envelope envelope = tile.Bound.Intersection(raster.Extent);

                if ((envelope == null))
                {

                }
                else
                {

                    // rasterR is the source pixel window of the overlap, and rasterTileR is where
                    // that overlap lands in the tile, so GDAL resamples the window to the tile's
                    // resolution.
                    Rectangle rasterR = MultRaster2MBTiles.Envelope2Rect(raster, envelope);

                    Rectangle rasterTileR = MultRaster2MBTiles.Envelope2Rect(tile.Bound, envelope, resolution);

                    // Three or more bands are read as RGB from bands 1 to 3. One or two bands are
                    // drawn as grey from band 1 alone.
                    if (raster.Bands > 2)
                    {
                        byte[] rasterBuffer = new byte[rasterTileR.Width * rasterTileR.Height * 3];
                        // With zero pixel, line and band spacing, GDAL packs the buffer band after
                        // band: all red values, then all green, then all blue, each width × height
                        // bytes.
                        CPLErr eErr = raster.Dataset.ReadRaster(rasterR.X, rasterR.Y, rasterR.Width, rasterR.Height, rasterBuffer, rasterTileR.Width, rasterTileR.Height, 3, new int[] { 1, 2, 3 }, 0, 0, 0);
                        if (eErr != CPLErr.CE_None)
                        {
                            throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                        }
                        for (int i = 0; i < rasterTileR.Width; i++)
                        {

                            for (int j = 0; j < rasterTileR.Height; j++)
                            {
                                try
                                {
                                    // For a 100 × 50 window, the pixel at i = 3, j = 2 has red at
                                    // 203, green at 5203 and blue at 10203.
                                    int index = i + j * rasterTileR.Width;
                                    byte r = rasterBuffer[index];
                                    byte g = rasterBuffer[index + rasterTileR.Width * rasterTileR.Height];
                                    byte b = rasterBuffer[index + rasterTileR.Width * rasterTileR.Height * 2];

                                    // Pure black and pure white pixels count as empty and are not
                                    // written, so the pixel keeps what an earlier raster drew or
                                    // stays transparent.
                                    if ((r == 0 && g == 0 && b == 0) || (r == 255 && g == 255 && b == 255)) continue;
                                    // Offsets the overlap by its position in the tile. The row
                                    // stride is TiledSize because the buffer spans the whole tile.
                                    int tileIndex = rasterTileR.X + i + (rasterTileR.Y + j) * TiledSize;
                                    // Format32bppArgb stores each pixel in memory as blue, green,
                                    // red, alpha, hence the reversed order.
                                    tileBuffer[tileIndex * 4] = b;
                                    tileBuffer[tileIndex * 4 + 1] = g;
                                    tileBuffer[tileIndex * 4 + 2] = r;
                                    tileBuffer[tileIndex * 4 + 3] = 255;
                                }
                                catch (Exception ex)
                                {

                                    throw ex;
                                }

                            }
                        }
                    }
                    else
                    {

                       
                        byte[] rasterBuffer = new byte[rasterTileR.Width * rasterTileR.Height];
                        CPLErr eErr = raster.Dataset.GetRasterBand(1).ReadRaster(rasterR.X, rasterR.Y, rasterR.Width, rasterR.Height, rasterBuffer, rasterTileR.Width, rasterTileR.Height, 0, 0);
                        if (eErr != CPLErr.CE_None)
                        {
                            throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                        }
                        for (int i = 0; i < rasterTileR.Width; i++)
                        {

                            for (int j = 0; j < rasterTileR.Height; j++)
                            {
                                try
                                {
                                    int index = i + j * rasterTileR.Width;
                                    byte b = rasterBuffer[index];
                                    // Grey values under 5 count as empty and are not written.
                                    if (b < 5) continue;
                                    int tileIndex = rasterTileR.X + i + (rasterTileR.Y + j) * TiledSize;
                                    tileBuffer[tileIndex * 4] = b;
                                    tileBuffer[tileIndex * 4 + 1] = b;
                                    tileBuffer[tileIndex * 4 + 2] = b;
                                    tileBuffer[tileIndex * 4 + 3] = 255;
                                }
                                catch (Exception ex)
                                {

                                    throw ex;
                                }

                            }
                        }
                    }

                }

            }


            // Masking pass: where the mask covers the tile with a value of 250 or less, the pixel
            // becomes white with alpha 0, clearing whatever the rasters drew there. Parts of the
            // tile outside the mask's extent are not touched.
            if (buffer != null)
            {

                for (int i = 0; i < tileR.Width; i++)
                {

                    for (int j = 0; j < tileR.Height; j++)
                    {
                        try
                        {
                            int index = i + j * tileR.Width;
                            byte value = buffer[index];
                            if (value <= 250)
                            {
                                int tileIndex = tileR.X + i + (tileR.Y + j) * TiledSize;
                                tileBuffer[tileIndex * 4] = 255;
                                tileBuffer[tileIndex * 4 + 1] = 255;
                                tileBuffer[tileIndex * 4 + 2] = 255;
                                tileBuffer[tileIndex * 4 + 3] = 0;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }

            //统计非空瓦片数量
            int count = 0;
            // Counts pixels with non-zero alpha. A tile with none is not encoded and keeps Data
            // null.
            for (int i = 0; i < TiledSize * TiledSize; i++)
            {
                if (tileBuffer[i * 4 + 3] != 0)
                {
                    count++;
                }
            }
            if (count < 1) return;
            using (MemoryStream ms = new MemoryStream())
            {
                var image = new Bitmap(TiledSize, TiledSize, PixelFormat.Format32bppArgb);
                try
                {
                    // At 32 bits per pixel the stride is width × 4 with no padding, so tileBuffer
                    // matches the locked bits byte for byte and one copy fills the whole bitmap.
                    BitmapData bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        Marshal.Copy(tileBuffer, 0, bitmapData.Scan0, tileBuffer.Length);
                    }
                    finally
                    {
                        image.UnlockBits(bitmapData);
                    }
                    // JPEG is used when asked for, or when fewer than TiledSize pixels are
                    // transparent: at 256 that means more than 65280 of 65536 pixels are opaque.
                    // JPEG keeps no alpha, so such a tile loses its few transparent pixels.
                    if (ImageFormat.Jpeg.Equals(ImgFormat) || count > TiledSize * (TiledSize - 1))
                    {
                        EncoderParameter encoderParameter;
                        EncoderParameters encoderParameters;
                        encoderParameters = new EncoderParameters(1);
                        encoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, CompressRate);
                        encoderParameters.Param[0] = encoderParameter;
                        // Quality travels as an encoder parameter, so the JPEG codec object is
                        // looked up through GetEncoder.
                        ImageCodecInfo imageCodecInfo = GetEncoder(ImageFormat.Jpeg);
                        image.Save(ms, imageCodecInfo, encoderParameters);
                    }
                    else
                    {

                        // If a pngquant executable sits in the pngquant folder under the
                        // application directory, the image, the stream and that path go to
                        // PngQuant.Run. Otherwise GDI+ saves a plain PNG.
                        string quantPath = AppDomain.CurrentDomain.BaseDirectory + @"pngquant\pngquant.exe";
                        if (File.Exists(quantPath))
                        {
                            Elrozo.Mobile.Raster2KOTiles.PngQuant.Run(image, ms, quantPath);
                        }
                        else
                        {
                            image.Save(ms, ImageFormat.Png);
                        }

                    }
                }
                finally
                {
                    image.Dispose();
                }
                // Data and Resolution are set only after encoding succeeds. Any earlier return or
                // exception leaves them as they were.
                tile.Data = ms.ToArray();
                tile.Resolution = resolution;
            }













        }

        /// <summary>
        /// Returns the first codec in GDI+'s decoder list whose FormatID matches the format's Guid,
        /// or null when none does.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {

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
        /// 创建最小分辨率瓦片
        /// </summary>
        /// <param name="tile"></param>
        private void CreateKOTilesBestResolution(TileInfo tile)
        {

            // Tile pixel size comes from the fixed BestResolution instead of TiledSize: a
            // 1000-unit-wide tile at 0.5 gives 2000 pixels. The tile is as tall as its extent.
            int tileW = (int)( tile.Bound.Width / BestResolution);
            int tileH = (int)(tile.Bound.Height / BestResolution);
            // Unlike in CreateKOTiles, the buffer starts as white with alpha 0, so pixels that no
            // raster fills end up transparent white.
            byte[] tileBuffer = new byte[tileW * tileH * 4];
            //先初始化为白色，透明度为0（全透明）
            for (int i = 0; i < tileW * tileH; i++)
            {
                tileBuffer[i * 4] = 255;
                tileBuffer[i * 4 + 1] = 255;
                tileBuffer[i * 4 + 2] = 255;

            }
            double resolution = BestResolution;
            /*切片范围*/
            foreach (var raster in Rasters)
            {

                Envelope envelope = tile.Bound.Intersection(raster.Extent);
                if ((envelope == null))
                {

                }
                else
                {

                    Rectangle rasterR = MultRaster2MBTiles.Envelope2Rect(raster, envelope);
                    // tileR is measured in pixels of this tile, whose row stride is tileW rather
                    // than TiledSize.
                    Rectangle tileR = MultRaster2MBTiles.Envelope2Rect(tile.Bound, envelope, resolution);
                    if (raster.Bands > 2)
                    {
                        byte[] buffer = new byte[tileR.Width * tileR.Height * 3];
                        CPLErr eErr = raster.Dataset.ReadRaster(rasterR.X, rasterR.Y, rasterR.Width, rasterR.Height, buffer, tileR.Width, tileR.Height, 3, new int[] { 1, 2, 3 }, 0, 0, 0);
                        if (eErr != CPLErr.CE_None)
                        {
                            throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                        }
                        for (int i = 0; i < tileR.Width; i++)
                        {

                            for (int j = 0; j < tileR.Height; j++)
                            {
                                try
                                {
                                    int index = i + j * tileR.Width;
                                    byte r = buffer[index];
                                    byte g = buffer[index + tileR.Width * tileR.Height];
                                    byte b = buffer[index + tileR.Width * tileR.Height * 2];
                                    // Here only near-black pixels, with all three channels under
                                    // 5, count as empty. White pixels are drawn, unlike in
                                    // CreateKOTiles.
                                    if ((r < 5 && g < 5 && b < 5)) continue;
                                    int tileIndex = tileR.X + i + (tileR.Y + j) * tileW;
                                    tileBuffer[tileIndex * 4] = b;
                                    tileBuffer[tileIndex * 4 + 1] = g;
                                    tileBuffer[tileIndex * 4 + 2] = r;
                                    tileBuffer[tileIndex * 4 + 3] = 255;
                                }
                                catch (Exception ex)
                                {

                                    throw ex;
                                }

                            }
                        }
                    }
                    else
                    {
                        byte[] buffer = new byte[tileR.Width * tileR.Height];
                        CPLErr eErr = raster.Dataset.GetRasterBand(1).ReadRaster(rasterR.X, rasterR.Y, rasterR.Width, rasterR.Height, buffer, tileR.Width, tileR.Height, 0, 0);
                        if (eErr != CPLErr.CE_None)
                        {
                            throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                        }
                        for (int i = 0; i < tileR.Width; i++)
                        {

                            for (int j = 0; j < tileR.Height; j++)
                            {
                                try
                                {
                                    int index = i + j * tileR.Width;
                                    byte b = buffer[index];
                                    if (b < 5) continue;

                                    int tileIndex = tileR.X + i + (tileR.Y + j) * tileW;
                                    tileBuffer[tileIndex * 4] = b;
                                    tileBuffer[tileIndex * 4 + 1] = b;
                                    tileBuffer[tileIndex * 4 + 2] = b;
                                    tileBuffer[tileIndex * 4 + 3] = 255;
                                }
                                catch (Exception ex)
                                {

                                    throw ex;
                                }

                            }
                        }
                    }

                }

            }
            int count = 0;
            // Counts opaque pixels, as CreateKOTiles does; the JPEG test below compares this
            // count, so only a nearly opaque tile loses its alpha to JPEG.
            for (int i = 0; i < tileW * tileH; i++)
            {
                if (tileBuffer[i * 4 + 3] != 0)
                {
                    count++;
                }
            }
            // The mask is applied after drawing and counting. A tile with no bright mask pixels is
            // still encoded, unlike in CreateKOTiles.
            if (TopRasterInfo != null)
            {
                Envelope envelopeTop = tile.Bound.Intersection(TopRasterInfo.Extent);
                if (envelopeTop != null)
                {
                    Rectangle rectTop = MultRaster2MBTiles.Envelope2Rect(TopRasterInfo, envelopeTop);
                    Rectangle tileRtop = MultRaster2MBTiles.Envelope2Rect(tile.Bound, envelopeTop, resolution);
                    byte[] buffer = new byte[tileRtop.Width * tileRtop.Height];

                    CPLErr eErr = TopRasterInfo.Dataset.GetRasterBand(1).ReadRaster(rectTop.X, rectTop.Y, rectTop.Width, rectTop.Height, buffer, tileRtop.Width, tileRtop.Height, 0, 0);
                    if (eErr != CPLErr.CE_None)
                    {
                        throw new Exception(String.Format("读取Level:{0},Column:{1},Row:{2}的瓦片出错！", tile.Level, tile.Column, tile.Row));
                    }
                    for (int i = 0; i < tileRtop.Width; i++)
                    {

                        for (int j = 0; j < tileRtop.Height; j++)
                        {
                            try
                            {
                                int index = i + j * tileRtop.Width;
                                byte value = buffer[index];
                                if (value <= 250)//运行边界区域为架空层事物
                                {
                                    int tileIndex = tileRtop.X + i + (tileRtop.Y + j) * tileW;
                                    tileBuffer[tileIndex * 4] = 255;
                                    tileBuffer[tileIndex * 4 + 1] = 255;
                                    tileBuffer[tileIndex * 4 + 2] = 255;
                                    tileBuffer[tileIndex * 4 + 3] = 0;
                                    // Each cleared pixel lowers count by one, so the JPEG test
                                    // below sees fewer opaque pixels.
                                    count--;
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }

            }

            using (MemoryStream ms = new MemoryStream())
            {
                var image = new Bitmap(tileW, tileH, PixelFormat.Format32bppArgb);
                try
                {
                    BitmapData bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        Marshal.Copy(tileBuffer, 0, bitmapData.Scan0, tileBuffer.Length);
                    }
                    finally
                    {
                        image.UnlockBits(bitmapData);
                    }
                    // Nearly opaque tiles, or JPEG chosen, are saved as JPEG at default quality;
                    // CompressRate and pngquant are not used in this path.
                    if (ImageFormat.Jpeg.Equals(ImgFormat) || count > tileW * (tileH - 1))

                    {
                        image.Save(ms, ImageFormat.Jpeg);
                    }
                    else
                    {
                        image.Save(ms, ImageFormat.Png);

                    }
                }
                finally
                {
                    image.Dispose();
                }
                tile.Data = ms.ToArray();
                tile.Resolution = resolution;
            }
        }







        /// <summary>
        /// Starts read on a new background thread, which does not keep the process alive, and
        /// returns at once. TilesRead is then raised on that thread.
        /// </summary>
        public void Dowork()
        {
            doThread = new Thread(read);
            doThread.IsBackground = true;
            doThread.Name = "读取图片线程" + Guid.NewGuid().ToString();
            doThread.Priority = ThreadPriority.Highest;
            doThread.Start();
        }

        /// <summary>
        /// Runs read on the caller's thread and returns once every tile has been handled.
        /// </summary>
        public void DoworkNoThread()
        {
            read();
        }

        /// <summary>
        /// Raised with a TileInfo[] as the sender and null event arguments. Handlers run on
        /// whichever thread is reading.
        /// </summary>
        public event EventHandler TilesRead;

        /// <summary>
        /// Tiles that fail are still reported through TilesRead, with Data left null.
        /// </summary>
        public void read()
        {
            foreach (var tile in TileInfos)
            {
                try
                {
                    // An error in one tile is written to the console, and the loop goes on to the
                    // next tile.
                    CreateKOTiles(tile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("异常" + ex.Message);
                }
                finally
                {
                    doneList.Add(tile);
                    // A batch goes out once doneList holds more than 20 tiles, that is every 21
                    // tiles. For example, 50 tiles give batches of 21, 21 and 8.
                    if (doneList.Count > 20)
                    {
                        // ToArray gives the handler its own array, so clearing doneList afterwards
                        // does not empty it.
                        TilesRead?.Invoke(doneList.ToArray(), null);
                        doneList.Clear();
                    }
                }

            }
            // Sends the remaining tiles as a final, smaller batch.
            if (doneList.Count > 0)
            {
                TilesRead?.Invoke(doneList.ToArray(), null);
                doneList.Clear();
            }
            // doThread is null when read runs through DoworkNoThread, so the message then carries
            // no thread name.
            Console.WriteLine(doThread?.Name + "结束");
        }

        /// <summary>
        /// Stopping also disposes, so the rasters are closed and this object cannot draw again.
        /// </summary>
        public void Stop()
        {
            this.Dispose();
        }

        /// <summary>
        /// Ends any worker first, so that no tile is still reading a raster when the rasters are
        /// disposed. Exceptions from aborting or joining are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (doThread != null)
            {
                try
                {
                    // Thread.Abort ends the worker at any point, so a batch collected but not yet
                    // sent is lost. The join waits until it no longer reads the rasters.
                    doThread.Abort();
                    doThread.Join();
                }
                catch
                {
                }
                finally
                {
                    doThread = null;
                }
            }
            foreach (var raster in Rasters) raster.Dispose();
        }

        /// <summary>
        /// Same thread setup as Dowork, but each tile is drawn at BestResolution by
        /// ReadBestResolution.
        /// </summary>
        public void DoworkBestResolution()
        {
            doThread = new Thread(ReadBestResolution);
            doThread.IsBackground = true;
            doThread.Name = "读取图片线程" + Guid.NewGuid().ToString();
            doThread.Priority = ThreadPriority.Highest;
            doThread.Start();
        }

        /// <summary>
        /// Finished tiles are handed on through TilesRead in batches, as read() does.
        /// </summary>
        private void ReadBestResolution()
        {
            foreach (var tile in TileInfos)
            {
                try
                {
                    CreateKOTilesBestResolution(tile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("异常" + ex.Message);
                }
                finally
                {
                    doneList.Add(tile);
                    if (doneList.Count > 20)
                    {
                        TilesRead?.Invoke(doneList.ToArray(), null);
                        doneList.Clear();
                    }
                }

            }
            if (doneList.Count > 0)
            {
                TilesRead?.Invoke(doneList.ToArray(), null);
                doneList.Clear();
            }
            // Only DoworkBestResolution starts this method, and it sets doThread before the thread
            // starts.
            Console.WriteLine(doThread.Name + "结束");
        }



    }



}
