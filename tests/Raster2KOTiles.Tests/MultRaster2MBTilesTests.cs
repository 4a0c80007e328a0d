/*
 * Runs MultRaster2MBTiles end to end on two UTM zone 50N test rasters and checks the tile database
 * it leaves: tile keys, metadata rows and per-tile extents, all read back through TestData
 * queries. Tiler builds a tiler that makes three levels of 256-pixel tiles into a new output file.
 * Run subscribes to Report and CreatDown, starts a threaded run and waits for it to finish. Tests
 * that call the blocking one-argument overload, the Stop path or the static helpers do without
 * Run. The last tests cover reprojection, extent-to-pixel mapping and the optional pngquant step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using OSGeo.OSR;
using Xunit;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles.Tests
{
    public class MultRaster2MBTilesTests
    {
        // Level 3 of the two rasters: 1 + 4 + 16 tiles, of which 19 touch a raster.
        const int AllTiles = 21, FilledTiles = 19;

        /// <summary>
        /// Level 3 means levels 0 to 2 here (1 + 4 + 16 tiles), and each call asks TestData for a
        /// new output path.
        /// </summary>
        static MultRaster2MBTiles Tiler(EnumSaveType saveType = EnumSaveType.Level)
        {
            return new MultRaster2MBTiles { Level = 3, TiledSize = 256, MBTilesPath = TestData.NewOutput(), SaveType = saveType };
        }

        /// <summary>Starts a threaded run and waits for CreatDown; hands back the Report calls.</summary>
        static List<int[]> Run(MultRaster2MBTiles tiler, Action start, int expectedDone = 1)
        {
            var reports = new List<int[]>();
            int done = 0;
            // Report arrives as (sum, current); the lock keeps the list consistent if Report fires
            // from several worker threads at once.
            tiler.Report += (sum, current) => { lock (reports) reports.Add(new[] { sum, current }); };
            tiler.CreatDown += (s, e) => Interlocked.Increment(ref done);
            start();
            Assert.True(TestData.Until(() => done == expectedDone));
            // Sleeping 200 ms and then checking the count again fails the test if CreatDown is
            // raised more often than expected.
            Thread.Sleep(200);
            Assert.Equal(expectedDone, done);
            return reports;
        }

        [Fact]
        public void OneThreadRunWritesTilesAndMetadata()
        {
            var tiler = Tiler();
            tiler.CreateMulFilesKOTiles(TestData.Rasters());

            Assert.Equal(FilledTiles, TestData.TileKeys(tiler.MBTilesPath).Count);
            var metadata = TestData.Metadata(tiler.MBTilesPath);
            Assert.Equal("256", metadata["Size"]);
            Assert.Equal("Jpeg", metadata["Format"]);
            Assert.Contains("UTM zone 50N", metadata["Projection"]);
            Assert.Equal("500000,3998000,503105,4000000", metadata["Bounds"]);
            // Bounds are the union of the two rasters, 3105 m wide and 2000 m tall. The level-0
            // tile is a 3105 m square centred on the bounds in y, so its top is 3999000 + 3105 / 2
            // = 4000552.5.
            Assert.Equal("500000,4000552.5", metadata["Origin"]);
            // One 256-pixel tile spans 3105 m at level 0, which gives about 12.13 m per pixel.
            Assert.Equal((3105.0 / 256).ToString(), metadata["Resolution"]);
            Assert.True(metadata.ContainsKey("Scale"));
            Assert.Equal("3", metadata["Level"]);
            Assert.Equal("true", metadata["Elrozo"]);
            Assert.Single(TestData.Query(tiler.MBTilesPath, "select name from sqlite_master where name = 'tiles_index'"));
        }

        [Fact]
        public void ThreadedLevelRunWritesEveryFilledTileAndReportsToTheEnd()
        {
            var tiler = Tiler();
            // With two worker threads the final Report must be (21, 21), so the count covers every
            // candidate tile, the empty ones included.
            var reports = Run(tiler, () => tiler.CreateMulFilesKOTiles(TestData.Rasters(), 2, null));

            Assert.Equal(FilledTiles, TestData.TileKeys(tiler.MBTilesPath).Count);
            Assert.Equal(new[] { AllTiles, AllTiles }, reports.Last());
            Assert.Equal("false", TestData.Metadata(tiler.MBTilesPath)["Elrozo"]);
            Assert.Single(TestData.Query(tiler.MBTilesPath, "select name from sqlite_master where name = 'tiles_index'"));

            // A host that listens to Report alone: the end of the run raises CreatDown to nobody.
            var quiet = Tiler();
            int last = 0;
            quiet.Report += (sum, current) => last = current;
            quiet.CreateMulFilesKOTiles(TestData.Rasters(), 2, null);
            // Without a CreatDown handler the last Report is the only sign that the run has ended,
            // and the run must still write all 19 tiles.
            Assert.True(TestData.Until(() => last == AllTiles));
            Thread.Sleep(200);
            Assert.Equal(FilledTiles, TestData.TileKeys(quiet.MBTilesPath).Count);
        }

        [Fact]
        public void ResolutionRunWritesResolutionAndExtentOfEachTile()
        {
            var tiler = Tiler(EnumSaveType.Resolution);
            Run(tiler, () => tiler.CreateMulFilesKOTiles(TestData.Rasters(), 3, null));

            var rows = TestData.Query(tiler.MBTilesPath, "select zoom_level, resolution, xmin, ymin, xmax, ymax from tiles");
            Assert.Equal(FilledTiles, rows.Count);
            var top = rows.Single(r => Convert.ToInt32(r[0]) == 0);
            Assert.Equal(3105.0 / 256, Convert.ToDouble(top[1]), 6);
            // The level-0 row stores the 3105 / 256 resolution and the square extent worked out
            // above: y runs from 3999000 − 1552.5 to 3999000 + 1552.5.
            Assert.Equal(new[] { 500000, 3997447.5, 503105, 4000552.5 }, top.Skip(2).Select(Convert.ToDouble).ToArray());
        }

        [Fact]
        public void CutEnvelopeLeavesOnlyTheTilesItTouches()
        {
            var tiler = Tiler();
            // A level-2 tile is 3105 / 4 = 776.25 m wide. The cut lies within 200 m of x 500000
            // and at most 752.5 m below the top 4000552.5, so it touches one tile per level.
            var cut = new Envelope { XMin = 500100, YMin = 3999800, XMax = 500200, YMax = 3999900 };
            Run(tiler, () => tiler.CreateMulFilesKOTiles(TestData.Rasters(), 2, cut));

            Assert.Equal(new List<string> { "0/0/0", "1/0/0", "2/0/0" }, TestData.TileKeys(tiler.MBTilesPath));
        }

        [Fact]
        public void WebMercatorRunWarpsTheRastersFirst()
        {
            var tiler = Tiler();
            // The true argument is the Web Mercator case. After warping, these rasters' x
            // coordinates land above 1e7 m.
            Run(tiler, () => tiler.CreateMulFilesKOTiles(TestData.Rasters(), 2, true, null));

            Assert.NotEmpty(TestData.TileKeys(tiler.MBTilesPath));
            var metadata = TestData.Metadata(tiler.MBTilesPath);
            Assert.Contains("Pseudo-Mercator", metadata["Projection"]);
            Assert.True(double.Parse(metadata["Bounds"].Split(',')[0]) > 1e7);
        }

        [Fact]
        public void NoThreadRunWritesTheSameTilesAsTheThreadedRun()
        {
            var threaded = Tiler();
            Run(threaded, () => threaded.CreateMulFilesKOTiles(TestData.Rasters(), 2, null));
            var single = Tiler();
            // The no-thread variant still raises CreatDown once, which Run waits for, and it must
            // give the same keys as the two-thread run.
            Run(single, () => single.CreateMulFilesKotilesNoThread(TestData.Rasters(), 4));

            Assert.Equal(TestData.TileKeys(threaded.MBTilesPath), TestData.TileKeys(single.MBTilesPath));
        }

        [Fact]
        public void BestResolutionRunsWriteOneTilePerFeature()
        {
            foreach (bool encrypt in new[] { false, true })
            {
                var tiler = Tiler();
                tiler.BestResolution = 2;
                tiler.ImgFormat = ImageFormat.Png;
                // A square feature and one taller than wide.
                tiler.VectorPaths = new List<LayerInfo> { new LayerInfo { LayerSourcePath = TestData.File("layers.mdb"), LayerName = "roads" } };
                // The encrypt and plain best-resolution runs are checked against the same extents,
                // resolution and image sizes.
                if (encrypt) Run(tiler, () => tiler.CreateTilesBestResolutionEncrypt(TestData.Rasters(), 2));
                else Run(tiler, () => tiler.CreateTilesBestResolution(TestData.Rasters(), 3));

                var rows = TestData.Query(tiler.MBTilesPath, "select xmin, ymin, xmax, ymax, resolution, tile_data from tiles order by xmin");
                var extents = rows.Select(r => r.Take(4).Select(Convert.ToDouble).ToArray()).ToList();
                // Sorted by xmin, row 0 is the 600 m square extent and row 1 is the 400 × 1600 m
                // tall one.
                Assert.Equal(new List<string> { "501400,3998100,502000,3998700", "502200,3998100,502600,3999700" }, extents.Select(e => string.Join(",", e)));
                for (int i = 0; i < rows.Count; i++)
                {
                    Assert.Equal(2.0, Convert.ToDouble(rows[i][4]));
                    using (var image = Image.FromStream(new MemoryStream((byte[])rows[i][5])))
                    {
                        // At 2 m per pixel the square becomes 300 × 300 pixels and the tall extent
                        // becomes 200 × 800.
                        Assert.Equal(new Size((int)(extents[i][2] - extents[i][0]) / 2, (int)(extents[i][3] - extents[i][1]) / 2), image.Size);
                        // PNG is chosen: the square tile, all on the rasters, is opaque and goes to
                        // JPEG; the tall one, transparent above the rasters, stays PNG.
                        Assert.Equal(i == 0 ? ImageFormat.Jpeg : ImageFormat.Png, image.RawFormat);
                    }
                }
            }
        }

        [Fact]
        public void CompareIntersectChoosesTheTilesOfARun()
        {
            var tiler = Tiler();
            List<TileInfo> handed = null;
            // The handler is handed all 21 candidate tiles and returns only the level-0 one, so a
            // single tile is written and Report ends at (1, 1).
            tiler.CompareIntersect += tiles => (handed = tiles).Where(t => t.Level == 0).ToList();
            var reports = Run(tiler, () => tiler.CreateMulFilesKOTiles(TestData.Rasters(), 2, null));

            Assert.Equal(AllTiles, handed.Count);
            Assert.Equal(new List<string> { "0/0/0" }, TestData.TileKeys(tiler.MBTilesPath));
            Assert.Equal(new[] { 1, 1 }, reports.Last());
        }

        [Fact]
        public void StopEndsARunWithoutDoneAndNothingWritesAfterIt()
        {
            var tiler = Tiler();
            // Level 8 gives 1 + 4 + … + 4^7 = 21845 candidate tiles, which this test relies on to
            // keep the run going when Stop comes 300 ms in.
            tiler.Level = 8;
            int done = 0;
            tiler.CreatDown += (s, e) => done++;
            tiler.CreateMulFilesKOTiles(TestData.Rasters(), 2, null);
            Thread.Sleep(300);
            tiler.StopCreateMulFilesKOTiles();
            // The size taken right after Stop must hold for the next second, and the tiles table
            // must be empty.
            long size = new FileInfo(tiler.MBTilesPath).Length;
            Thread.Sleep(1000);

            Assert.Equal(0, done);
            Assert.Equal(size, new FileInfo(tiler.MBTilesPath).Length);
            Assert.Empty(TestData.TileKeys(tiler.MBTilesPath));
            tiler.Dispose();
        }

        [Fact]
        public void ConvertProjectWritesAWarpedTiffWithOverviews()
        {
            string dir = Path.GetDirectoryName(TestData.NewOutput());
            // ConvertProject writes into dir under the source's name with a .tiff extension and
            // leaves a .aux file beside it.
            string output = new MultRaster2MBTiles().ConvertProject(TestData.File("rgbimage.tif"), dir, 3857);

            Assert.Equal(Path.Combine(dir, "rgbimage.tiff"), output);
            var info = RasterInfo.Create(output);
            Assert.Contains("Pseudo-Mercator", info.Projection);
            info.Dispose();
            Assert.True(File.Exists(Path.ChangeExtension(output, ".aux")));
        }

        [Fact]
        public void ResolutionAndBestLevelFollowTheRasters()
        {
            // This is 3105 / 256 at level 0, halved three times for level 3.
            Assert.Equal(3105.0 / 256 / 8, MultRaster2MBTiles.GetResolution(TestData.Rasters(), 3, 256), 9);
            double best = MultRaster2MBTiles.GetBestLevelAndSize(TestData.Rasters(), out int level, out int size);
            Assert.Equal(5, best);
            Assert.Equal(1, level);
            // At level 1, two tiles of size pixels cover 3105 m, so a best resolution of 5 m puts
            // size near 3105 / 10 ≈ 310.
            Assert.InRange(3105.0 / size / 2, 4.9, 5.1);

            // 1024 pixels at 1 m: a level and size that give exactly 1 m.
            best = MultRaster2MBTiles.GetBestLevelAndSize(new List<string> { TestData.File("exactfit.tif") }, out level, out size);
            Assert.Equal(1, best);
            // Only size × 2^level is fixed: 1024 pixels over the 1024 m extent gives exactly 1 m
            // per pixel.
            Assert.Equal(1024, size << level);

            // A .prj file is not a raster, so GetResolution throws a plain Exception whose message
            // ends with that fixed suffix.
            var error = Assert.Throws<Exception>(() => MultRaster2MBTiles.GetResolution(new List<string> { TestData.File("boundary.prj") }, 3, 256));
            Assert.EndsWith("读取异常", error.Message);
        }

        [Fact]
        public void GdalWarpReprojectsOrHandsBackTheSameRaster()
        {
            var mercator = new SpatialReference("");
            mercator.ImportFromEPSG(3857);
            var utm = new SpatialReference("");
            utm.ImportFromEPSG(32650);

            // Warping to EPSG 3857 moves x above 1e7 and keeps the three bands. EPSG 32650 is the
            // raster's own UTM zone 50N, so the 500000 origin and 400-pixel width stay as in the
            // source.
            var warped = RasterInfo.Create(MultRaster2MBTiles.GdalWarp(TestData.File("rgbimage.tif"), mercator));
            Assert.True(warped.Extent.XMin > 1e7);
            Assert.Equal(3, warped.Bands);
            var same = RasterInfo.Create(MultRaster2MBTiles.GdalWarp(TestData.File("rgbimage.tif"), utm));
            Assert.Equal(500000, same.Extent.XMin);
            Assert.Equal(400, same.XSize);
        }

        [Fact]
        public void Envelope2RectPlacesAnExtentOnTheRasterAndClipsIt()
        {
            var raster = RasterInfo.Create(TestData.File("rgbimage.tif"));
            var inside = new Envelope { XMin = 500100, YMin = 3999000, XMax = 500600, YMax = 3999900 };
            // rgbimage.tif covers 500000–502000 in x and 3998000–4000000 in y at 5 m per pixel. So
            // x 500100 gives column 20, top 3999900 gives row 20, and 500 × 900 m gives 100 × 180
            // pixels.
            Assert.Equal(new Rectangle(20, 20, 100, 180), MultRaster2MBTiles.Envelope2Rect(raster, inside));
            var over = new Envelope { XMin = 501900, YMin = 3997000, XMax = 502500, YMax = 3998100 };
            // This extent starts at column and row 380 and runs past the right and bottom edges,
            // so it is clipped to the last 20 × 20 pixels.
            Assert.Equal(new Rectangle(380, 380, 20, 20), MultRaster2MBTiles.Envelope2Rect(raster, over));
            raster.Dispose();
        }

        [Fact]
        public void PngTilesGoThroughPngquantWhenItSitsBesideTheProgram()
        {
            // On Linux the backslash is an ordinary character, so this path names a single file in
            // the base directory, and the symlink below creates it.
            string quant = AppDomain.CurrentDomain.BaseDirectory + @"pngquant\pngquant.exe";
            var plain = Tiler();
            plain.ImgFormat = ImageFormat.Png;
            Run(plain, () => plain.CreateMulFilesKOTiles(TestData.Rasters(), 1, null));
            // Deleting first clears any leftover entry, since ln -s fails when the target name
            // already exists.
            File.Delete(quant);
            System.Diagnostics.Process.Start("ln", "-s /usr/bin/pngquant \"" + quant + "\"").WaitForExit();
            try
            {
                var quantised = Tiler();
                quantised.ImgFormat = ImageFormat.Png;
                Run(quantised, () => quantised.CreateMulFilesKOTiles(TestData.Rasters(), 1, null));

                foreach (var file in new[] { plain.MBTilesPath, quantised.MBTilesPath })
                {
                    // Both databases supply the same tile: a plain PNG tile is 32-bit ARGB and a
                    // quantised one is 8-bit indexed.
                    var tile = TestData.Query(file, "select tile_data from tiles where zoom_level = 2 and tile_column = 3 and tile_row = 3").Single();
                    using (var image = Image.FromStream(new MemoryStream((byte[])tile[0])))
                        Assert.Equal(file == plain.MBTilesPath ? PixelFormat.Format32bppArgb : PixelFormat.Format8bppIndexed, image.PixelFormat);
                }
            }
            finally
            {
                // The link is removed even when an assertion fails, so the run is not left with
                // pngquant beside the program.
                File.Delete(quant);
            }
        }
    }
}
