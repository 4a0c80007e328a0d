/*
 * Dialog that opens each file in VectorPaths with OGR, lists every layer as "path/layer name" and,
 * on OK, hands back the checked ones as LayerInfo records. The private layers list is filled in
 * the same order as the checked list box, so a list box index picks its LayerInfo directly.
 * VectorPaths must be set before the form loads, or the foreach throws.
 */
using OSGeo.OGR;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Raster2KOTiles
{
    /// <summary>
    /// 选择mdb文件中的图层
    /// </summary>
    public partial class FrmSelectLayer : Form
    {
        // 列表中每一项对应的图层
        private List<LayerInfo> layers = new List<LayerInfo>();

        public FrmSelectLayer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 要列出图层的文件
        /// </summary>
        public List<string> VectorPaths { get; set; }

        /// <summary>
        /// 勾选的图层
        /// </summary>
        public List<LayerInfo> SelectVectorNames { get; private set; } = new List<LayerInfo>();

        private void FrmSelectLayer_Load(object sender, EventArgs e)
        {
            UnionVector.RegisterAllGdal();
            foreach (string path in VectorPaths)
            {
                // Opened with update flag 0 (read-only). The data source is disposed once its
                // layer names are read, so each LayerInfo keeps only the path, name and index, not
                // an open layer.
                DataSource dataSource = Ogr.Open(path, 0);
                try
                {
                    for (int i = 0; i < dataSource.GetLayerCount(); i++)
                    {
                        LayerInfo layer = new LayerInfo() { LayerSourcePath = path, LayerName = dataSource.GetLayerByIndex(i).GetName(), LayerIndex = i };
                        layers.Add(layer);
                        checkedListBoxLayer.Items.Add(layer.LayerSourcePath + "/" + layer.LayerName);
                    }
                }
                finally
                {
                    dataSource.Dispose();
                }
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            foreach (int index in checkedListBoxLayer.CheckedIndices)
            {
                SelectVectorNames.Add(layers[index]);
            }
            // On a modal dialog this closes it, and the caller then reads SelectVectorNames.
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
