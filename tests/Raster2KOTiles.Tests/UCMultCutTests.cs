/*
 * Tests the UCMultCut control as a user and a host drive it, on the test thread through a Host
 * form: the raster and vector lists, the resolution, the task parameters passed in and read back,
 * and whole tiling runs. Dialogs are answered by timers queued before the click that opens them.
 * Runs go on in the background, so each test pumps messages with TestData.Until until the tips
 * label, IsProcessing or DownTime shows the end. The output files are then checked by tile keys,
 * metadata and pixel alpha. Private controls are reached by reflection under their field names, so
 * renaming those fields breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OSGeo.OGR;
using Xunit;

namespace Raster2KOTiles.Tests
{
    public class UCMultCutTests
    {
        /// <summary>
        /// The mdb offers its layers as parcels and then roads, as the vector-list test asserts.
        /// </summary>
        static readonly string Shapefile = TestData.File("boundary.shp"), Mdb = TestData.File("layers.mdb");

        // Level 3 tiles that touch the two squares of boundary.shp buffered by 20.
        static readonly List<string> MaskedTiles = new List<string> { "0/0/0", "1/0/0", "1/0/1", "1/1/1", "2/0/0", "2/0/1", "2/1/2", "2/1/3", "2/2/2", "2/2/3" };

        /// <summary>
        /// SetParams takes level, thread count, tile size and format in that order (see the
        /// host-calls test), so this is level 3, two threads, 256-pixel png tiles, over both
        /// rasters.
        /// </summary>
        static Host Prepared(string output)
        {
            var host = new Host();
            host.Control.SetRasterFiles(TestData.Rasters());
            host.Control.SetSaveFilePath(output);
            host.Control.SetParams(3, 2, 256, "png");
            return host;
        }

        /// <summary>
        /// The same settings as Prepared, with a buffer distance of 20; null layers make
        /// CutRasterMul tile the whole rasters, giving 19 tiles instead of MaskedTiles.
        /// </summary>
        static TaskDescribeEntity Task(string output, List<LayerInfo> layers = null)
        {
            return new TaskDescribeEntity { RasterPaths = TestData.Rasters(), LayerInfos = layers, TaskPath = output, Level = 3, TileSize = 256, ThreadNum = 2, TileType = "0", Distance = 20 };
        }

        /// <summary>Alpha of the tile's pixel at (x, y).</summary>
        static int Alpha(string output, string key, int x, int y)
        {
            // The key is split back into level, column and row for the query.
            var parts = key.Split('/');
            // Single throws unless exactly one tile row matches, so a missing tile fails the test
            // here.
            var data = (byte[])TestData.Query(output, string.Format("select tile_data from tiles where zoom_level = {0} and tile_column = {1} and tile_row = {2}", parts[0], parts[1], parts[2])).Single()[0];
            // 0 means the pixel was masked out and 255 means it is opaque.
            using (var bitmap = new Bitmap(new MemoryStream(data))) return bitmap.GetPixel(x, y).A;
        }

        [Fact]
        public void RasterListAddsRemovesAndMovesFiles()
        {
            using (var host = new Host())
            {
                string name = null;
                // The event hands back "rgbima" when rgbimage.tif is first in the list.
                host.Control.SetFileName += n => name = n;
                // The answer is queued before the click because the click shows the dialog modally
                // and only the timer inside its modal loop can close it.
                TestData.AnswerFileDialog(host.Get<OpenFileDialog>("openFileDialog1"), TestData.Rasters().ToArray());
                host.Click("btnAdd");

                Assert.Equal(TestData.Rasters(), host.Items("listBoxFileList"));
                Assert.Equal("rgbima", name);
                // Adding rasters fills in level 1, picture size 311 and resolution 5.00 from the
                // files.
                Assert.Equal(new[] { "1", "311", "5.00" }, new[] { host.Text("txtLevel"), host.Text("txtPicSize"), host.Text("txtResolution") });

                var list = host.Get<ListBox>("listBoxFileList");
                list.SelectedIndex = 0;
                // Moving the first item down swaps the two, and moving it up restores the order;
                // the selection follows the item.
                host.Click("btnDown");
                Assert.Equal(TestData.Rasters().AsEnumerable().Reverse(), host.Items("listBoxFileList"));
                host.Click("btnUp");
                Assert.Equal(TestData.Rasters(), host.Items("listBoxFileList"));
                host.Click("btnDelete");
                Assert.Equal(TestData.Rasters().Skip(1), host.Items("listBoxFileList"));
                // After the first item is deleted, the selection stays at index 0, now on the grey
                // raster.
                Assert.Equal(0, list.SelectedIndex);
            }
        }

        [Fact]
        public void ResolutionIsComputedForTheLevelAndSizeTyped()
        {
            using (var host = Prepared(TestData.NewOutput()))
            {
                host.Click("btnGetResolution");
                // 3105.0 / 256 / 8 is about 1.516, so the box must read 1.52.
                Assert.Equal((3105.0 / 256 / 8).ToString("0.00"), host.Text("txtResolution"));
            }
        }

        [Fact]
        public void SaveDialogSetsTheOutputFile()
        {
            using (var host = new Host())
            {
                string output = TestData.NewOutput();
                // The save dialog's answer lands in the output path box.
                TestData.AnswerFileDialog(host.Get<SaveFileDialog>("saveFileDialog1"), output);
                host.Click("btnBrowser");
                Assert.Equal(output, host.Text("txtSaveFilePath"));
            }
        }

        [Fact]
        public void VectorListTakesShapefilesAndLayersChosenFromMdbFiles()
        {
            using (var host = new Host())
            {
                // A shapefile goes straight into the list, with no layer chooser.
                TestData.AnswerFileDialog(host.Get<OpenFileDialog>("openFileDialog2"), Shapefile);
                host.Click("btnAddVector");
                List<string> offered = null;
                // Two adds of the mdb file, choosing roads and then parcels.
                foreach (int chosen in new[] { 1, 0 })
                {
                    TestData.AnswerFileDialog(host.Get<OpenFileDialog>("openFileDialog2"), Mdb);
                    // This answer is limited to FrmSelectLayer; the untyped file-dialog answer
                    // stops after its first modal form, so each timer answers its own window.
                    TestData.Answer(form =>
                    {
                        var layers = (CheckedListBox)typeof(FrmSelectLayer).GetField("checkedListBoxLayer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        offered = layers.Items.Cast<string>().ToList();
                        layers.SetItemChecked(chosen, true);
                        ((Button)typeof(FrmSelectLayer).GetField("btnOk", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick();
                    }, typeof(FrmSelectLayer));
                    host.Click("btnAddVector");
                }

                Assert.Equal(new[] { Mdb + "/parcels", Mdb + "/roads" }, offered);
                // Mdb layers are listed as path/name, and the shapefile as its bare path.
                Assert.Equal(new[] { Shapefile, Mdb + "/roads", Mdb + "/parcels" }, host.Items("listBoxVector"));
                var layerInfos = host.Control.TaskParams.LayerInfos;
                // The shapefile's LayerInfo has no layer name, so it ends in a bare slash.
                Assert.Equal(new[] { Shapefile + "/", Mdb + "/roads", Mdb + "/parcels" }, layerInfos.Select(l => l.LayerSourcePath + "/" + l.LayerName));

                host.Get<ListBox>("listBoxVector").SelectedIndex = 0;
                host.Click("btnDelVector");
                Assert.Equal(new[] { Mdb + "/roads", Mdb + "/parcels" }, host.Items("listBoxVector"));
            }
        }

        [Fact]
        public void StartRunsAllRastersIntoTheFileOrSaysWhatIsMissing()
        {
            using (var host = new Host())
            {
                // AnswerMessage returns at once; message() is read after the click returns, when
                // the modal box has been answered.
                var message = TestData.AnswerMessage();
                host.Click("btnOk");
                // With no output path set, the output-path message comes first.
                Assert.Equal("请选择输出路径！", message());

                host.Control.SetSaveFilePath(TestData.NewOutput());
                message = TestData.AnswerMessage();
                host.Click("btnOk");
                // Once the path is set, the missing-rasters message is shown instead, and no run
                // starts.
                Assert.Equal("请选择文件", message());
                Assert.False(host.Control.IsProcessing);
            }

            string output = TestData.NewOutput();
            using (var host = Prepared(output))
            {
                var reports = new List<string>();
                host.Control.ReportMess += (done, total) => reports.Add(done + "/" + total);
                // Compression index 1 gives CompressRate 40 below.
                host.Get<ComboBox>("compressListBox").SelectedIndex = 1;
                host.Click("btnOk");
                // The run continues after the click returns, so IsProcessing is already true here.
                Assert.True(host.Control.IsProcessing);
                // The tips label begins with the elapsed-time prefix only when the run has
                // finished.
                Assert.True(TestData.Until(() => host.Text("lbTips").StartsWith("耗时")));

                Assert.Matches("^耗时[0-9.]+秒$", host.Text("lbTips"));
                // The last progress report has done equal to total, 21.
                Assert.Equal("21/21", reports.Last());
                Assert.False(host.Control.IsProcessing);
                // Of those, 19 tiles hold data.
                Assert.Equal(19, TestData.TileKeys(output).Count);
                Assert.Equal("Png", TestData.Metadata(output)["Format"]);
                Assert.Equal(40, host.Get<MultRaster2MBTiles>("pMergeRaster").CompressRate);
            }
        }

        [Fact]
        public void StartWithAShapefileMasksTheTilesToItsBufferedBoundary()
        {
            string output = TestData.NewOutput(), unmasked = TestData.NewOutput();
            using (var host = Prepared(output))
            {
                // Items are added to the list box directly, without a dialog, and the run reads
                // them from there.
                host.Get<ListBox>("listBoxVector").Items.Add(Shapefile);
                // A buffer of 20 gives the tiles in MaskedTiles.
                host.Set("txtBuffer", "20");
                host.Click("btnOk");
                Assert.True(TestData.Until(() => host.Text("lbTips").StartsWith("耗时")));

                // A later run with the vector list emptied has no boundary.
                host.Get<ListBox>("listBoxVector").Items.Clear();
                host.Control.SetSaveFilePath(unmasked);
                host.Click("btnOk");
                // IsProcessing clears when this unmasked run ends; its tiles are counted at the
                // end of the test.
                Assert.True(TestData.Until(() => !host.Control.IsProcessing));

                // A boundary that is no vector data: the merge fails, is shown and unlocks.
                host.Get<ListBox>("listBoxVector").Items.Add(TestData.File("boundary.prj"));
                var message = TestData.AnswerMessage();
                host.Click("btnOk");
                // The failure is reported in a message box, which the queued answer closes.
                Assert.True(TestData.Until(() => message() != null));
                Assert.False(host.Control.IsProcessing);
            }
            // The tiler fails to start after it burned the mask (the output's folder is a file);
            // the mask is released when the host form is disposed.
            OSGeo.GDAL.Dataset mask;
            // The output's folder would be a file, so the tiler cannot create the output, and the
            // run fails after the mask has been made.
            using (var host = Prepared(TestData.File("rgbimage.tif") + "/x.kotiles"))
            {
                host.Get<ListBox>("listBoxVector").Items.Add(Shapefile);
                var message = TestData.AnswerMessage();
                host.Click("btnOk");
                Assert.True(TestData.Until(() => message() != null));
                Assert.False(host.Control.IsProcessing);
                // The mask dataset is read from the merger's private field so that it can be
                // checked after the host is gone.
                mask = (OSGeo.GDAL.Dataset)typeof(MultRaster2MBTiles).GetField("topRasterDs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Get<MultRaster2MBTiles>("pMergeRaster"));
                // The mask is 310 pixels wide.
                Assert.Equal(310, mask.RasterXSize);
            }
            // Reading the mask after the host's disposal throws, showing it was released with the
            // form.
            Assert.Throws<ObjectDisposedException>(() => mask.RasterXSize);
            Assert.Equal(19, TestData.TileKeys(unmasked).Count);
            Assert.Equal(MaskedTiles, TestData.TileKeys(output));
            // Tile 2/0/0 spans 500000..500776 x 3999776..4000552; the boundary only its bottom rows.
            Assert.Equal(0, Alpha(output, "2/0/0", 100, 100));
            Assert.Equal(255, Alpha(output, "2/0/0", 100, 250));
        }

        [Fact]
        public void ClosingTheHostDuringARunAsksAndStopsOnYes()
        {
            string output = TestData.NewOutput();
            using (var host = Prepared(output))
            {
                // Level 8 makes the run long enough to still be going when the form is closed.
                host.Set("txtLevel", "8");
                host.Click("btnOk");
                Assert.True(host.Control.IsProcessing);

                // Answering No cancels the close, and the form stays visible.
                var message = TestData.AnswerMessage(DialogResult.No);
                host.Form.Close();
                Assert.Equal("正在切片中,确定退出？", message());
                Assert.True(host.Form.Visible);

                // Answering Yes stops the run, drops the merger and lets the form close.
                message = TestData.AnswerMessage(DialogResult.Yes);
                host.Form.Close();
                Assert.Equal("正在切片中,确定退出？", message());
                Assert.Null(host.Get<MultRaster2MBTiles>("pMergeRaster"));
                Assert.False(host.Form.Visible);
            }
            // The stopped run leaves no tile with data in the output.
            Assert.Empty(TestData.TileKeys(output));
        }

        [Fact]
        public void HostCallsSetAndGiveBackTheTask()
        {
            using (var host = new Host())
            {
                host.Control.SetParams(5, 4, 512, "jpg");
                // A "jpg" format shows as JPEG in the format box.
                Assert.Equal(new[] { "5", "4", "512", "JPEG" }, new[] { host.Text("txtLevel"), host.Text("txtThreadNo"), host.Text("txtPicSize"), host.Text("cboxTileFormat") });

                host.Control.SetSaveFilePath("/tmp/a.tif");
                // A .tif path leaves the output box empty, while .kotiles paths are accepted.
                Assert.Equal("", host.Text("txtSaveFilePath"));

                var layers = new List<LayerInfo> { new LayerInfo { LayerSourcePath = Shapefile }, new LayerInfo { LayerSourcePath = Mdb, LayerName = "roads" } };
                // SetLayerInfos fills only the vector list; the raster list stays empty.
                host.Control.SetLayerInfos(layers);
                Assert.Equal(new[] { Shapefile, Mdb + "/roads" }, host.Items("listBoxVector"));
                Assert.Empty(host.Items("listBoxFileList"));

                var task = Task("/tmp/b.kotiles", layers);
                // SetParams with a task fills both lists and the output path from it.
                host.Control.SetParams(task);
                Assert.Equal(TestData.Rasters(), host.Items("listBoxFileList"));
                Assert.Equal(task.TaskPath, host.Text("txtSaveFilePath"));
                // TaskParams is rebuilt from the controls, so these checks test the round trip.
                var back = host.Control.TaskParams;
                Assert.Equal(task.RasterPaths, back.RasterPaths);
                Assert.Equal(layers.Select(l => l.LayerSourcePath + "/" + l.LayerName), back.LayerInfos.Select(l => l.LayerSourcePath + "/" + l.LayerName));
                Assert.Equal(new object[] { 3, 256, 2, "0" }, new object[] { back.Level, back.TileSize, back.ThreadNum, back.TileType });

                host.Control.ClearTaskParams();
                Assert.Empty(host.Items("listBoxFileList"));
                Assert.Empty(host.Items("listBoxVector"));
                // After ClearTaskParams, RasterPaths is null rather than an empty list.
                Assert.Null(host.Control.TaskParams.RasterPaths);

                // VisbleControls hides the panel, the output path box and the browse button.
                host.Control.VisbleControls();
                Assert.False(host.Get<Panel>("panel2").Visible || host.Get<TextBox>("txtSaveFilePath").Visible || host.Get<Button>("btnBrowser").Visible);
                // The control is disposed before its form, which disposes it again when the using
                // block ends; neither must throw.
                host.Control.Dispose();
            }
        }

        [Fact]
        public void CutRasterToKotilesMasksToTheGeometriesOrCutsTheWholeRasters()
        {
            // The two squares of boundary.shp, taken as geometries rather than layers.
            var geometries = UnionVector.GetVectorLayerFeatures(new List<LayerInfo> { new LayerInfo { LayerSourcePath = Shapefile } }).Select(f => f.Shape.GetGeometryRef()).ToList();
            // One control, as a host calls it: the run without geometries comes after a masked one.
            using (var host = new Host())
            {
                foreach (bool masked in new[] { true, false })
                {
                    string output = TestData.NewOutput();
                    double seconds = -1;
                    // cut stays -1 until DownTime reports the time of this run.
                    host.Control.DownTime += (time, cut) => seconds = cut;
                    var task = Task(output);
                    task.TileType = "png";
                    // An empty geometry list cuts the whole rasters with no mask.
                    host.Control.CutRasterToKotiles(masked ? geometries : new List<Geometry>(), task);
                    Assert.True(TestData.Until(() => seconds >= 0));
                    // The task's level 3 is capped at the rasters' best level 1: one tile, in which
                    // pixel (82, 86) lies on the RGB raster between the two squares.
                    Assert.Equal(new List<string> { "0/0/0" }, TestData.TileKeys(output));
                    // The pixel is transparent only when the geometries mask it.
                    Assert.Equal(masked ? 0 : 255, Alpha(output, "0/0/0", 82, 86));
                }
            }
        }

        [Fact]
        public void CutRasterMulRunsTheTaskWithAndWithoutLayers()
        {
            using (var host = new Host())
            {
                foreach (bool withLayers in new[] { true, false })
                {
                    string output = TestData.NewOutput();
                    double seconds = -1;
                    host.Control.DownTime += (time, cut) => seconds = cut;
                    // With the shapefile, the run gives the MaskedTiles count; with null layers it
                    // gives all 19 tiles.
                    host.Control.CutRasterMul(Task(output, withLayers ? new List<LayerInfo> { new LayerInfo { LayerSourcePath = Shapefile } } : null));
                    Assert.True(TestData.Until(() => seconds >= 0));
                    Assert.Equal(withLayers ? MaskedTiles.Count : 19, TestData.TileKeys(output).Count);
                }
                // A layer that is no vector data fails on the worker thread: DownTime gets 0.
                double failed = -1;
                host.Control.DownTime += (time, cut) => failed = cut;
                host.Control.CutRasterMul(Task(TestData.NewOutput(), new List<LayerInfo> { new LayerInfo { LayerSourcePath = TestData.File("boundary.prj") } }));
                // A failed run reports 0 through DownTime, not -1, so the wait ends on the
                // failure.
                Assert.True(TestData.Until(() => failed == 0));
            }
        }
    }
}
