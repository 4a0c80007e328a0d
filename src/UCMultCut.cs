/*
 * Collects raster files, optional vector boundary layers and tiling settings, and runs
 * MultRaster2MBTiles to write them into a .kotiles file. When started from the panel,
 * btnCutOk_Click turns the vector list into LayerInfo entries. With no entries it calls
 * UnionCallBack at once; otherwise a worker thread merges and buffers the layers into toplayer
 * through UnionVector, then calls UnionCallBack, which reads the controls on the UI thread, hands
 * toplayer to a new tiler and starts it. CutRasterToKotiles and CutRasterMul do the same from a
 * TaskDescribeEntity and report only through the ReportMess and DownTime events. The fields
 * pMergeRaster, toplayer, distance, saveType and taskParamsEntity carry state from the starting
 * call to the build, so each must be set before the build step reads it.
 */
using OSGeo.OGR;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Raster2KOTiles
{
    /// <summary>
    /// 多文件生成瓦片
    /// </summary>
    public partial class UCMultCut : UserControl
    {
        // 栅格切片类
        private MultRaster2MBTiles pMergeRaster = null;

        // 缓冲距离，即矢量数据合并后内缩的距离
        private double distance = 100;

        /// <summary>
        /// Every start path sets this to Level before the build runs; UnionCallBack and
        /// UnionCallBackMul copy it into the tiler, while CreateKotiles sets Level directly.
        /// </summary>
        private EnumSaveType saveType = EnumSaveType.Level;

        // 进度回调
        public event CutReport ReportMess = null;

        // 耗时统计回调
        public event CutDown DownTime = null;

        /// <summary>
        /// Raised by btnAdd_Click with the first six characters of the first chosen file's name,
        /// and only when that name is longer than six characters.
        /// </summary>
        public event SetCutFileName SetFileName = null;

        // 矢量数据列表
        private List<LayerInfo> selectMdbLayer = null;
        /// <summary>
        /// The merged and buffered boundary layer. It is written by the worker thread and handed to
        /// the next tiler made, which owns and disposes it from then on.
        /// </summary>
        private Layer toplayer = null;

        /// <summary>
        /// Stored by CutRasterToKotiles so that CreateLayer, running on a worker thread that
        /// receives only the geometry list, can still reach the task's parameters.
        /// </summary>
        private TaskDescribeEntity taskParamsEntity = null;
        public UCMultCut()
        {
            InitializeComponent();

            // 默认设置
            compressListBox.SelectedIndex = 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// The whole body runs through Invoke because it reads controls and may be called from the
        /// UnionLayers worker thread; when btnCutOk_Click calls it, it is already on the UI thread
        /// and Invoke runs the delegate directly.
        /// </summary>
        private void UnionCallBack()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                pMergeRaster = new MultRaster2MBTiles();
                pMergeRaster.TopLayer = toplayer;
                // Clearing the field leaves the new tiler as the only holder of the merged layer,
                // so this control's Dispose no longer releases it.
                toplayer = null;
                List<string> sourcefileList = new List<string>();

                // 设置线程数
                int threadNum = 1;

                try
                {
                    //设置源文件
                    foreach (var item in listBoxFileList.Items)
                    {
                        sourcefileList.Add(item.ToString());
                    }
                    // An empty file list stops the run before any tiling; the catch below unlocks
                    // the panel that btnCutOk_Click locked and shows the message.
                    if (sourcefileList.Count == 0)
                        throw new Exception("请选择文件");

                    //设置瓦片类型
                    ImageFormat tiletype = ImageFormat.Jpeg;
                    // Only the text "png", in any letter case, selects PNG; every other value,
                    // including an empty selection, keeps JPEG.
                    if (cboxTileFormat.Text.ToLower() == "png")
                    {
                        tiletype = ImageFormat.Png;
                    }
                    pMergeRaster.ImgFormat = tiletype;

                    //设置其他参数
                    pMergeRaster.Level = Convert.ToInt32(txtLevel.Text);
                    // Convert.ToInt32 throws on text that is not a whole number, for example "7.5"
                    // or "". That lands in the catch and is shown under the 参数设置异常 title.
                    pMergeRaster.TiledSize = Convert.ToInt32(txtPicSize.Text);
                    pMergeRaster.MBTilesPath = txtSaveFilePath.Text;
                    pMergeRaster.SaveType = saveType;

                    // The combo text maps to a number: 高 gives 25, 中 gives 40 and 低 gives 60. Any
                    // other text, such as an empty selection, falls to the default of 25.
                    switch (compressListBox.Text)
                    {
                        case "高":
                            pMergeRaster.CompressRate = 25;
                            break;

                        case "中":
                            pMergeRaster.CompressRate = 40;
                            break;

                        case "低":
                            pMergeRaster.CompressRate = 60;
                            break;

                        default:
                            pMergeRaster.CompressRate = 25;
                            break;
                    }

                    // 设置保存路径
                    if (string.IsNullOrEmpty(txtSaveFilePath.Text))
                        throw new Exception("请设置保存位置");

                    threadNum = Convert.ToInt32(txtThreadNo.Text);
                    // Zero or negative thread counts are raised to 1. For example, "0" or "-2"
                    // both give 1, and "4" stays 4.
                    threadNum = threadNum <= 0 ? 1 : threadNum;
                }
                catch (Exception ex)
                {
                    // Returning here leaves both handlers unregistered and the tiler not started.
                    // The tiler created above still holds the merged layer.
                    SetState(false);
                    MessageBox.Show(ex.Message, "参数设置异常");
                    return;
                }

                // Both handlers capture dt1, so the elapsed seconds they report are measured from
                // this point, after the parameters have been read.
                DateTime dt1 = DateTime.Now;

                // 注册瓦片生成完毕回调函数
                pMergeRaster.CreatDown += new EventHandler((s, e1) =>
                {
                    DateTime dt3 = DateTime.Now;

                    // CreatDown can fire after the host has disposed this control. Invoke cannot
                    // run on a disposed control, so the notice is dropped in that case.
                    if (!IsDisposed && !Disposing)
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            if (DownTime != null) DownTime(dt3, dt3.Subtract(dt1).TotalSeconds);

                            // Elapsed seconds are formatted with one decimal. For example, 12.34 s
                            // becomes "12.3", and lbTips shows 耗时12.3秒.
                            SetState(false, dt3.Subtract(dt1).TotalSeconds.ToString("0.0"));

                            GC.Collect();
                        }));
                    }
                });

                // 注册瓦片生成进度回调函数
                pMergeRaster.Report += new ProgressReport((s, c) =>
                {
                    if (!IsDisposed && !Disposing)
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            // The label shows the second argument, then the first, in the form
                            // "c/s". For example, s=200 and c=50 shows "50/200". ReportMess
                            // receives the two values in the same swapped order (c, s).
                            lbTips.Text = string.Format("{0}/{1}", c, s);

                            if (ReportMess != null)
                            {
                                ReportMess(c, s);
                            }
                        }));
                    }
                });

                try
                {
                    // No envelope is passed here; CreateKotiles is the path that passes a clipping
                    // extent taken from geometries.
                    pMergeRaster.CreateMulFilesKOTiles(sourcefileList, threadNum, null);
                    // Marks the panel as running after the call returns. The CreatDown handler
                    // sets it back to idle and shows the elapsed time; a failed start does so below.
                    SetState(true);
                }
                catch (Exception ex)
                {
                    // DownTime with 0 seconds marks a failed start. The worker-thread paths use
                    // the same signal when they fail.
                    if (DownTime != null) DownTime(DateTime.Now, 0);

                    SetState(false);
                    MessageBox.Show(ex.Message, "提示");
                }
            }));
        }

        /// <summary>
        /// 设置状态
        /// </summary>
        /// <param name="isRunning"></param>
        private void SetState(bool isRunning, string msg = null)
        {
            // Locks every input group and the start button while running. progressBar1.Visible
            // doubles as the running flag that IsProcessing and OnFormClosing read.
            groupBox1.Enabled = !isRunning;
            groupBox2.Enabled = !isRunning;
            btnOk.Enabled = !isRunning;
            progressBar1.Visible = isRunning;
            groupBox3.Enabled = !isRunning;
            if (isRunning)
            {
                lbTips.Text = "处理中……";
            }
            else
            {
                // A null msg clears the tips label. A duration shows 耗时{msg}秒 instead.
                if (msg == null)
                {
                    lbTips.Text = "";
                }
                else
                {
                    lbTips.Text = "耗时" + msg + "秒";
                }
            }
        }

        private void txtSaveFilePath_Click(object sender, EventArgs e)
        {
        }

        // add
        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Chosen files are appended without a duplicate check. A file added twice is
                // listed twice and sent twice in sourcefileList.
                listBoxFileList.Items.AddRange(openFileDialog1.FileNames);


                if (SetFileName != null)
                {
                    // FileNames[0] exists because an OK result always carries at least one file.
                    // For example, "ABCDEFG123.tif" sends "ABCDEF", and "ABC.tif" sends nothing.
                    var fileName = Path.GetFileNameWithoutExtension(openFileDialog1.FileNames[0]);
	                if (fileName.Length>6)SetFileName( fileName.Substring(0,6));
                }

                // 获取最佳级别和大小
                GetBestLevelSize();
            }
        }

        // delete
        private void btnDelete_Click(object sender, EventArgs e)
        {
            // After removal, the item at the same index is selected, or the previous one if the
            // last item was removed. For example, deleting index 2 of three items leaves two
            // items, so index 1 is selected. Deleting the only item selects nothing.
            if (listBoxFileList.SelectedItem != null)
            {
                int selectIndex = listBoxFileList.SelectedIndex;

                listBoxFileList.Items.Remove(listBoxFileList.SelectedItem);

                if (listBoxFileList.Items.Count > selectIndex)
                {
                    listBoxFileList.SelectedIndex = selectIndex;
                }
                else
                {
                    if (selectIndex != 0)
                        listBoxFileList.SelectedIndex = selectIndex - 1;
                }

                // 获取最佳级别和大小
                GetBestLevelSize();
            }
        }

        // 设置默认参数
        public void SetParams(int level, int threadNum, int tileSize, string tileType)
        {
            this.txtLevel.Text = level.ToString();
            this.txtPicSize.Text = tileSize.ToString();
            this.txtThreadNo.Text = threadNum.ToString();
            // Only the exact string "png" selects index 0 (PNG); "PNG" or any other text selects
            // JPEG. TaskParams and UnionCallBackMul instead use "0" for PNG.
            this.cboxTileFormat.SelectedIndex = tileType == "png" ? 0 : 1;
        }

        // 获取最佳级别和大小
        private void GetBestLevelSize()
        {
            List<string> fileList = new List<string>();
            foreach (var item in listBoxFileList.Items)
            {
	            // .kotiles entries are left out of the estimate. The comparison is case-sensitive,
	            // so a ".KOTILES" entry is still passed in.
	            if (Path.GetExtension(item.ToString()) != ".kotiles")
	            {
		            fileList.Add(item.ToString());
	            }
            }

		    // With no usable rasters, the level, size and resolution fields keep their current
		    // values.
		    if (fileList.Count == 0) return;

            int level, size;
            var resolution = MultRaster2MBTiles.GetBestLevelAndSize(fileList, out level, out size);

            // A level or size of 0 from GetBestLevelAndSize is treated as no result, so the text
            // boxes and resolution label stay unchanged.
            if (level != 0 && size != 0)
            {
                txtLevel.Text = level.ToString();
                txtPicSize.Text = size.ToString();
                txtResolution.Text = resolution.ToString("0.00");
            }
        }

        /// <summary>
        /// 初始化后
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UCMultCut_Load(object sender, EventArgs e)
        {
            // Load selects PNG. A format set through SetParams before the control first loads is
            // therefore replaced by PNG.
            cboxTileFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// 保存路径选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnBrowser_Click(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(txtSaveFilePath.Text))
            {
                // Only the file name of the current path is reused as the dialog's default; the
                // folder is not passed on.
                string name = Path.GetFileName(txtSaveFilePath.Text);
                if (!String.IsNullOrEmpty(name)) saveFileDialog1.FileName = name;
            }

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                txtSaveFilePath.Text = saveFileDialog1.FileName;
            }
        }

        /// <summary>
        /// 上移
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUp_Click(object sender, EventArgs e)
        {
            if (listBoxFileList.SelectedItem != null)
            {
                // The first item cannot move up. Otherwise the item is removed and reinserted one
                // slot earlier, then reselected. For example, index 2 moves to index 1.
                if (listBoxFileList.SelectedIndex != 0)
                {
                    var item = listBoxFileList.SelectedItem;
                    var index = listBoxFileList.SelectedIndex;
                    listBoxFileList.Items.Remove(item);
                    listBoxFileList.Items.Insert(index - 1, item);
                    listBoxFileList.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// 下移
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDown_Click(object sender, EventArgs e)
        {
            if (listBoxFileList.SelectedItem != null)
            {
                // The last item cannot move down. For A,B,C with B selected, removing gives A,C,
                // and inserting at 2 gives A,C,B.
                if (listBoxFileList.SelectedIndex != listBoxFileList.Items.Count - 1)
                {
                    var item = listBoxFileList.SelectedItem;
                    var index = listBoxFileList.SelectedIndex;
                    listBoxFileList.Items.Remove(item);
                    listBoxFileList.Items.Insert(index + 1, item);
                    listBoxFileList.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// 计算分辨率
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnGetResolution_Click(object sender, EventArgs e)
        {
            List<string> fileList = new List<string>();
            foreach (var item in listBoxFileList.Items)
            {
                // Unlike GetBestLevelSize, this includes .kotiles entries. An empty list returns
                // without touching the label.
                fileList.Add(item.ToString());
            }
            if (fileList.Count == 0) return;

            try
            {
                // Non-numeric level or size text throws out of this click handler, because the
                // catch below rethrows.
                double resolution = MultRaster2MBTiles.GetResolution(fileList, Convert.ToInt32(txtLevel.Text), Convert.ToInt32(txtPicSize.Text));
                txtResolution.Text = resolution.ToString("0.00");
            }
            catch (Exception ex) { throw ex; }
        }

        /// <summary>
        /// 设置源文件栅格列表
        /// </summary>
        /// <param name="files"></param>
        public void SetRasterFiles(List<string> files)
        {
            // The new list replaces the old one, and level and size are estimated again from the
            // new files.
            listBoxFileList.Items.Clear();
            listBoxFileList.Items.AddRange(files.ToArray());

            GetBestLevelSize();
        }

        /// <summary>
        /// 设置保存文件路径
        /// </summary>
        /// <param name="filepath"></param>
        public void SetSaveFilePath(string filepath)
        {
            // Only paths ending in ".kotiles", checked case-sensitively, are accepted. Any other
            // value is ignored and the previous path stays.
            if (!String.IsNullOrEmpty(filepath) && filepath.EndsWith(".kotiles"))
            {
                txtSaveFilePath.Text = filepath;
            }
        }

        /// <summary>
        /// 设置矢量图层
        /// </summary>
        /// <param name="layerInfos"></param>
        public void SetLayerInfos(List<LayerInfo> layerInfos)
        {
            listBoxVector.Items.Clear();
            // An empty LayerName shows the path alone; otherwise the entry shows "path/name". For
            // an empty name, "path/" does not equal "path", so btnCutOk_Click and GetVector later
            // treat that entry as a whole file with LayerName null.
            listBoxVector.Items.AddRange(layerInfos.ConvertAll(p => string.IsNullOrEmpty(p.LayerName) ? p.LayerSourcePath : p.LayerSourcePath + "/" + p.LayerName).ToArray());

            // The stored layers are replaced rather than added to, so only this call's layers can
            // be matched later.
            if (selectMdbLayer == null) selectMdbLayer = new List<LayerInfo>();
            selectMdbLayer.Clear();
            selectMdbLayer.AddRange(layerInfos);
        }

        public void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // The prompt appears only while a run is shown. Yes stops the tiler and drops the
            // reference; No cancels the close.
            if (progressBar1.Visible)
            {
                if (MessageBox.Show("正在切片中,确定退出？", "提示", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    if (pMergeRaster != null)
                    {
                        pMergeRaster.StopCreateMulFilesKOTiles();
                        pMergeRaster = null;
                    }
                }
            }
        }

        /// <summary>
        /// True from SetState(true) until SetState(false). CutRasterToKotiles and CutRasterMul
        /// never call SetState, so runs started through them are not reported here.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return progressBar1.Visible;
            }
        }

        private void btnAddVector_Click(object sender, EventArgs e)
        {
            if (openFileDialog2.ShowDialog() == DialogResult.OK)
            {
                string[] files = openFileDialog2.FileNames;
                List<string> mdbFiles = new List<string>();
                for (int i = 0; i < files.Length; i++)
                {
                    // .mdb files, matched in any letter case, go through the layer dialog. Every
                    // other chosen file, such as .shp, is listed directly by its path.
                    if (Path.GetExtension(files[i]).ToLower() == ".mdb")
                    {
                        mdbFiles.Add(files[i]);
                    }
                    else
                    {
                        listBoxVector.Items.Add(files[i]);
                    }
                }

                if (mdbFiles.Count > 0)
                {
                    FrmSelectLayer f = new FrmSelectLayer();
                    f.VectorPaths = mdbFiles;
                    // If the control's direct parent is not a Form, the cast gives null and the
                    // dialog opens without an owner.
                    f.Owner = Parent as Form;
                    // Each add's choice joins those of earlier adds, so the lookups on the "/"
                    // entries still find the layers chosen before.
                    if (selectMdbLayer == null) selectMdbLayer = new List<LayerInfo>();
                    if (f.ShowDialog() == DialogResult.OK)
                    {
                        selectMdbLayer.AddRange(f.SelectVectorNames);
                        foreach (var item in f.SelectVectorNames)
                        {
                            // This "path/layerName" text is also the key that btnCutOk_Click and
                            // GetVector use to find the LayerInfo again. Only an entry equal to the
                            // "path/layerName" of a chosen layer counts as a layer of an mdb file.
                            listBoxVector.Items.Add(item.LayerSourcePath + "/" + item.LayerName);
                        }
                    }
                }
            }
        }

        private void btnDelVector_Click(object sender, EventArgs e)
        {
            if (listBoxVector.SelectedItem != null)
            {
                // Uses the same reselection rule as btnDelete_Click. The removed entry's LayerInfo
                // stays in selectMdbLayer, but lookups start from the list entries, so it is no
                // longer used.
                int selectIndex = listBoxVector.SelectedIndex;

                listBoxVector.Items.Remove(listBoxVector.SelectedItem);

                if (listBoxVector.Items.Count > selectIndex)
                {
                    listBoxVector.SelectedIndex = selectIndex;
                }
                else
                {
                    if (selectIndex != 0)
                        listBoxVector.SelectedIndex = selectIndex - 1;
                }
            }
        }

        /// <summary>
        /// Worker-thread body started by btnCutOk_Click. It reads the distance that was set before
        /// the thread started, stores the merged layer in toplayer, and then calls UnionCallBack,
        /// which moves to the UI thread.
        /// </summary>
        private void UnionLayers(object obj)
        {
            try
            {
                toplayer = UnionVector.UnionVectorLayers(obj as List<LayerInfo>, distance);
            }
            catch (Exception ex)
            {
                // A failed merge ends the run as a failed start does: DownTime gets 0, the panel
                // is unlocked and the error is shown, all on the UI thread.
                this.Invoke(new MethodInvoker(() =>
                {
                    if (DownTime != null) DownTime(DateTime.Now, 0);
                    SetState(false);
                    MessageBox.Show(ex.Message, "提示");
                }));
                return;
            }

            UnionCallBack();
        }

        /// <summary>
        /// Worker-thread body for CutRasterToKotiles. It builds the boundary layer from the
        /// geometries, folds them into one union starting from null, and uses the union's bounding
        /// box as the clipping extent.
        /// </summary>
        private void CreateLayer(object obj)
        {
            List<Geometry> list = obj as List<Geometry>;
            try
            {
                toplayer = UnionVector.CreateLayer(list, distance);

                Geometry geo = null;
                foreach (var item in list)
                {
                    geo = UnionVector.UnionGeometry(geo, item);
                }

                Envelope envelope1 = new Envelope();
                geo.GetEnvelope(envelope1);

                // Copies the OGR envelope's min and max values into an MBTiles.Envelope. This
                // clipping extent applies only to this path.
                CreateKotiles(taskParamsEntity, new MBTiles.Envelope() { XMax = envelope1.MaxX, XMin = envelope1.MinX, YMax = envelope1.MaxY, YMin = envelope1.MinY });
            }
            catch (Exception)
            {
                // No caller can catch on this worker thread, so DownTime with 0 tells the failure.
                if (DownTime != null) DownTime(DateTime.Now, 0);
            }
        }

        /// <summary>
        /// Builds from paramsEntity instead of the controls, on whichever thread calls it. Its
        /// handlers only raise events and never touch controls.
        /// </summary>
        private void CreateKotiles(TaskDescribeEntity paramsEntity, MBTiles.Envelope envelopeCut=null)
        {
            pMergeRaster = new MultRaster2MBTiles();
            pMergeRaster.TopLayer = toplayer;
            toplayer = null;
            List<string> sourcefileList = new List<string>();

            // 设置线程数
            int threadNum = 1;

            try
            {
                //设置源文件
                foreach (var item in paramsEntity.RasterPaths)
                {
                    sourcefileList.Add(item);
                }
                if (sourcefileList.Count == 0)
                    throw new Exception("请选择文件");

                // The requested level is capped at the estimated best level. For example, a
                // request of 18 with a best of 15 gives 15, and a request of 12 gives 12. If the
                // estimate is 0, any positive request becomes 0.
                int bestlevel=0, bestsize=0;
                MultRaster2MBTiles.GetBestLevelAndSize(sourcefileList, out bestlevel, out bestsize);

                ImageFormat tiletype = ImageFormat.Jpeg;
                // Only the exact string "png" gives PNG here, whereas TaskParams stores the combo
                // index ("0" or "1").
                if (paramsEntity.TileType == "png")
                {
                    tiletype = ImageFormat.Png;
                }
                pMergeRaster.ImgFormat = tiletype;

                //设置其他参数
                pMergeRaster.Level = paramsEntity.Level >bestlevel? bestlevel: paramsEntity.Level;
                pMergeRaster.TiledSize = paramsEntity.TileSize;
                pMergeRaster.MBTilesPath = paramsEntity.TaskPath;
                // SaveType is set to Level here directly, rather than read from the saveType
                // field.
                pMergeRaster.SaveType = EnumSaveType.Level;

                // 设置保存路径
                if (string.IsNullOrEmpty(paramsEntity.TaskPath))
                    throw new Exception("请设置保存位置");

                threadNum = paramsEntity.ThreadNum;
                threadNum = threadNum <= 0 ? 1 : threadNum;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            DateTime dt1 = DateTime.Now;

            // 注册瓦片生成完毕回调函数
            pMergeRaster.CreatDown += new EventHandler((s, e1) =>
            {
                DateTime dt3 = DateTime.Now;
                if (DownTime != null) DownTime(dt3, dt3.Subtract(dt1).TotalSeconds);

                GC.Collect();
            });

            // 注册瓦片生成进度回调函数
            pMergeRaster.Report += new ProgressReport((s, c) =>
            {
                if (ReportMess != null)
                {
                    ReportMess(c, s);
                }
            });

            try
            {
                pMergeRaster.CreateMulFilesKOTiles(sourcefileList, threadNum, envelopeCut);
            }
            catch (Exception ex)
            {
                if (DownTime != null) DownTime(DateTime.Now, 0);
                throw ex;
            }
        }

        /// <summary>
        /// The designer attaches this handler to btnOk. Only the output path is checked before the
        /// panel is locked; every other error is reported later, which unlocks the panel again.
        /// </summary>
        public void btnCutOk_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSaveFilePath.Text))
            {
                MessageBox.Show("请选择输出路径！");
            }
            else
            {
                saveType = EnumSaveType.Level;
                SetState(true);
                List<LayerInfo> list = new List<LayerInfo>();
                foreach (var item in listBoxVector.Items)
                {
                    if (selectMdbLayer != null && selectMdbLayer.Exists(p => p.LayerSourcePath + "/" + p.LayerName == item.ToString()))
                    {
                        // Finds the mdb layer whose display text matches this entry. Entries that
                        // match no chosen layer are taken below as whole files.
                        var find = selectMdbLayer.Find(p=>p.LayerSourcePath+"/"+p.LayerName== item.ToString());
                        if (find!=null) list.Add(new LayerInfo() { LayerSourcePath = find.LayerSourcePath,LayerIndex=0, LayerName=find.LayerName});
                    }
                    else
                    {
                        // An entry that matches no chosen mdb layer is passed as a whole file,
                        // with LayerName null.
                        list.Add(new LayerInfo() { LayerSourcePath = item.ToString(), LayerIndex = 0 ,LayerName=null});
                    }
                }
                // The list is never null here. An empty vector list builds at once on the UI
                // thread, with no merge.
                if (list == null || list.Count <= 0)
                {
                    UnionCallBack();
                }
                else
                {
                    // A failed parse leaves distance at 0, which then becomes 100. For example,
                    // "abc" or "0" gives 100, "50" gives 50, and "-20" is kept as -20.
                    double.TryParse(txtBuffer.Text, out distance);
                    distance = distance == 0 ? 100 : distance;
                    // A new Thread is a foreground thread by default, so an unfinished merge keeps
                    // the process running.
                    Thread thread = new Thread(UnionLayers);
                    thread.Start(list);
                }
            }
        }

        /// <summary>
        /// 基于图层裁切
        /// </summary>
        /// <param name="geometrys"></param>
        /// <param name="paramsEntity"></param>
        public void CutRasterToKotiles(List<Geometry> geometrys,TaskDescribeEntity paramsEntity)
        {
            try
            {
                this.taskParamsEntity = paramsEntity;
                saveType = EnumSaveType.Level;
                // With no geometries the tiles are built on the caller's thread. Otherwise the
                // work moves to a worker thread, whose errors reach DownTime as 0 instead.
                if (geometrys == null || geometrys.Count <= 0)
                {
                    CreateKotiles(taskParamsEntity);
                }
                else
                {
                    // A Distance of 0 becomes 100, the same fallback btnCutOk_Click uses.
                    distance = paramsEntity.Distance == 0 ? 100 : paramsEntity.Distance;
                    Thread thread = new Thread(CreateLayer);
                    thread.Start(geometrys);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Worker-thread body for CutRasterMul. The build also runs on this thread, so its
        /// exceptions, including 参数设置异常 from UnionCallBackMul, end in the catch as DownTime with 0.
        /// </summary>
        private void UnionLayersMul(object obj)
        {
            TaskDescribeEntity taskEntity = obj as TaskDescribeEntity;
            try
            {
                toplayer = UnionVector.UnionVectorLayers(taskEntity.LayerInfos, distance);

                UnionCallBackMul(taskEntity);
            }
            catch (Exception)
            {
                // No caller can catch on this worker thread, so DownTime with 0 tells the failure.
                if (DownTime != null) DownTime(DateTime.Now, 0);
            }
        }
        /// <summary>
        /// With no layers, the build runs on the caller's thread and its exceptions reach the
        /// caller. Unlike the other entry points, Distance is used as given, with no substitution
        /// of 100 for 0.
        /// </summary>
        public void CutRasterMul(TaskDescribeEntity taskEntity)
        {
            saveType = EnumSaveType.Level;
            if (taskEntity.LayerInfos ==null || taskEntity.LayerInfos.Count <= 0)
            {
                UnionCallBackMul(taskEntity);
            }
            else
            {
                distance = taskEntity.Distance;
                Thread thread = new Thread(UnionLayersMul);
                thread.Start(taskEntity);
            }
        }

        /// <summary>
        /// Reads the task entity instead of the controls. TileType "0" means PNG, matching the
        /// combo index that TaskParams stores. The level is used as given, without the cap
        /// CreateKotiles applies.
        /// </summary>
        private void UnionCallBackMul(TaskDescribeEntity taskEntity)
        {
            pMergeRaster = new MultRaster2MBTiles();
            pMergeRaster.TopLayer = toplayer;
            toplayer = null;

            // 设置线程数
            int threadNum = 1;

            try
            {
                //设置源文件
                if (taskEntity.RasterPaths.Count == 0)
                    throw new Exception("请选择文件");
                //设置瓦片类型
                ImageFormat tiletype = ImageFormat.Jpeg;
                if (taskEntity.TileType == "0")
                {
                    tiletype = ImageFormat.Png;
                }
                pMergeRaster.ImgFormat = tiletype;

                //设置其他参数
                pMergeRaster.Level = taskEntity.Level;
                pMergeRaster.TiledSize = taskEntity.TileSize;
                pMergeRaster.MBTilesPath = taskEntity.TaskPath;
                pMergeRaster.SaveType = saveType;
                // 设置保存路径
                if (string.IsNullOrEmpty(taskEntity.TaskPath))
                    throw new Exception("请设置保存位置");

                threadNum = taskEntity.ThreadNum;
                threadNum = threadNum <= 0 ? 1 : threadNum;
            }
            catch (Exception )
            {
                // Every parameter error, including a null RasterPaths, is replaced by one generic
                // message, so the original text is lost.
                throw new Exception("参数设置异常");
            }
            DateTime dt1 = DateTime.Now;
            // 注册瓦片生成完毕回调函数
            pMergeRaster.CreatDown += new EventHandler((s, e1) =>
            {
                DateTime dt3 = DateTime.Now;
                if (DownTime != null) DownTime(dt3, dt3.Subtract(dt1).TotalSeconds);
                GC.Collect();
            });

            // 注册瓦片生成进度回调函数
            pMergeRaster.Report += new ProgressReport((s, c) =>
            {
                if (ReportMess != null)
                {
                    ReportMess(c, s);
                }
            });
            try
            {
                pMergeRaster.CreateMulFilesKOTiles(taskEntity.RasterPaths, threadNum, null);
            }
            catch (Exception ex)
            {
                if (DownTime != null) DownTime(DateTime.Now, 0);
                // Only the message of the tiler's exception is passed on to the caller.
                throw new Exception( ex.Message);
            }
        }

        /// <summary>
        /// UC复用，隐藏部分控件
        /// </summary>
        public void VisbleControls()
        {
            // Hides the save path and the start panel. A child's Visible reads false while its
            // parent is hidden, so once panel2 is hidden, IsProcessing and OnFormClosing see no
            // run.
            label4.Visible = false;
            txtSaveFilePath.Visible = false;
            btnBrowser.Visible = false;
            panel2.Visible = false;
        }

        /// <summary>
        /// 获取栅格图层
        /// </summary>
        private List<string> GetRasters
        {
            get
            {
                // Returns null for an empty list, so TaskParams then carries RasterPaths null, and
                // UnionCallBackMul reports that as 参数设置异常.
                if (listBoxFileList.Items == null || listBoxFileList.Items.Count <= 0) return null;
                List<string> rasters = new List<string>();
                for (int i = 0; i < listBoxFileList.Items.Count; i++)
                {
                    rasters.Add(listBoxFileList.Items[i].ToString());
                }
                return rasters;
            }
        }

        /// <summary>
        /// Uses the same "path/layerName" matching as btnCutOk_Click. It returns an empty list
        /// rather than null when there are no vector entries.
        /// </summary>
        private List<LayerInfo> GetVector
        {
            get
            {
                List<LayerInfo> list = new List<LayerInfo>();
                foreach (var item in listBoxVector.Items)
                {
                    if (selectMdbLayer != null && selectMdbLayer.Exists(p => p.LayerSourcePath + "/" + p.LayerName == item.ToString()))
                    {
                        var find = selectMdbLayer.Find(p => p.LayerSourcePath + "/" + p.LayerName == item.ToString());
                        if (find != null) list.Add(new LayerInfo() { LayerSourcePath = find.LayerSourcePath, LayerIndex = 0, LayerName = find.LayerName });
                    }
                    else
                    {
                        list.Add(new LayerInfo() { LayerSourcePath = item.ToString(), LayerIndex = 0, LayerName = null });
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// 参数获取
        /// </summary>
        public TaskDescribeEntity TaskParams
        {
            get
            {
                try
                {
                    TaskDescribeEntity entity = new TaskDescribeEntity();
                    double buffer = 0;
                    // An empty or invalid buffer text is stored as 0. CutRasterToKotiles later
                    // replaces 0 with 100, while CutRasterMul uses 0 as given.
                    double.TryParse(txtBuffer.Text, out buffer);
                    entity.Distance =buffer;

                    entity.LayerInfos = GetVector;

                    // Any non-integer level, thread count or size text makes the getter return
                    // null instead of throwing.
                    entity.Level = Convert.ToInt32(txtLevel.Text);
                    entity.RasterPaths = GetRasters;
                    entity.ThreadNum =Convert.ToInt32(txtThreadNo.Text);
                    entity.TileSize =Convert.ToInt32(txtPicSize.Text);
                    // Stores the combo index as text: "0" is PNG, "1" is JPEG, and "-1" if nothing
                    // is selected, which later counts as JPEG.
                    entity.TileType = cboxTileFormat.SelectedIndex.ToString();
                    
                    return entity;
                }
                catch
                {
                    return null;
                }
            }
            
        }

        /// <summary>
        /// Only the two lists are cleared. selectMdbLayer keeps its layers, which matter only if a
        /// later entry has the same "path/layerName" text.
        /// </summary>
        public void ClearTaskParams()
        {
            listBoxFileList.Items.Clear();
            listBoxVector.Items.Clear();
        }

        /// <summary>
        /// 设置任务
        /// </summary>
        /// <param name="taskEntity"></param>
        public void SetParams(TaskDescribeEntity taskEntity)
        {
            listBoxFileList.Items.Clear();
            listBoxVector.Items.Clear();
            // Stored layers from earlier adds are dropped, so only this task's layers can match
            // the new entries.
            if (selectMdbLayer != null) selectMdbLayer.Clear(); else
             selectMdbLayer = new List<LayerInfo>();
            if (taskEntity.LayerInfos != null && taskEntity.LayerInfos.Count > 0)
            {
                listBoxVector.Items.AddRange(taskEntity.LayerInfos.ConvertAll(p => string.IsNullOrEmpty(p.LayerName) ? p.LayerSourcePath : p.LayerSourcePath + "/" + p.LayerName).ToArray());
                selectMdbLayer.AddRange( taskEntity.LayerInfos);
            }
            if (taskEntity.RasterPaths!=null && taskEntity.RasterPaths.Count>0)
            {
                listBoxFileList.Items.AddRange(taskEntity.RasterPaths.ToArray());
                // The estimate may overwrite level and size, but the lines below then set them
                // from the entity, so the entity's values win. The resolution label keeps the
                // estimate.
                GetBestLevelSize();
            }
            // Only a path ending in ".kotiles" is shown. Otherwise the previous path stays in the
            // text box.
            if (!string.IsNullOrEmpty(taskEntity.TaskPath) && taskEntity.TaskPath.EndsWith(".kotiles"))
            {
                txtSaveFilePath.Text = taskEntity.TaskPath;
            }
            txtLevel.Text = taskEntity.Level.ToString();
            txtPicSize.Text = taskEntity.TileSize.ToString();

            txtThreadNo.Text = taskEntity.ThreadNum.ToString();

            // "0" selects PNG; every other value, including null, selects JPEG.
            cboxTileFormat.SelectedIndex = taskEntity.TileType == "0" ? 0 : 1;
        }

        /// <summary>
        /// Releases the tiler and the boundary layer. The designer's Dispose(bool) calls it when
        /// the control is disposed, then releases the components.
        /// </summary>
        public void Dispose()
        {
            if (pMergeRaster != null)
            {
                // The tiler is released but the field keeps its reference. Only toplayer is set
                // back to null below.
                pMergeRaster.Dispose();
            }
            if (toplayer != null)
            {
                toplayer.Dispose();
                toplayer =null;
            }
        }
    }
}
