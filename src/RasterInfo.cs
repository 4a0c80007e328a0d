/*
 * Wraps a GDAL raster dataset together with its size, band count, projection, pixel size and map
 * extent, all read once at creation. The extent uses only the geotransform terms gt[0], gt[1],
 * gt[3] and gt[5]. Dispose closes the wrapped dataset, even one the caller opened and passed in.
 */
using OSGeo.GDAL;
using System;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles
{
    /// <summary>
    /// 栅格数据信息：数据集、范围、像素大小和波段数
    /// </summary>
    public class RasterInfo : IDisposable
    {
        /// <summary>
        /// 以只读方式打开栅格文件，打不开时抛出GDAL的异常
        /// </summary>
        public static RasterInfo Create(string file)
        {
            return Create(Gdal.Open(file, Access.GA_ReadOnly));
        }

        /// <summary>
        /// 包装已打开的数据集
        /// </summary>
        public static RasterInfo Create(Dataset dataset)
        {
            double[] gt = new double[6];
            dataset.GetGeoTransform(gt);
            RasterInfo raster = new RasterInfo
            {
                Dataset = dataset,
                XSize = dataset.RasterXSize,
                YSize = dataset.RasterYSize,
                Bands = dataset.RasterCount,
                TransScale = gt[1],
                Projection = dataset.GetProjection()
            };
            // Example: gt = (100, 2, 0, 500, 0, -2) on 50×30 pixels gives XMin 100, XMax 100+2·50
            // = 200, YMax 500 and YMin 500−2·30 = 440. A positive gt[5] would put YMin above YMax.
            raster.Extent = new Envelope
            {
                XMin = gt[0],
                YMax = gt[3],
                XMax = gt[0] + gt[1] * raster.XSize,
                YMin = gt[3] + gt[5] * raster.YSize
            };
            return raster;
        }

        public Dataset Dataset { get; private set; }

        public Envelope Extent { get; private set; }

        /// <summary>
        /// 一个像素的地面大小
        /// </summary>
        public double TransScale { get; private set; }

        public int XSize { get; private set; }

        public int YSize { get; private set; }

        public int Bands { get; private set; }

        public string Projection { get; private set; }

        public void Dispose()
        {
            Dataset.Dispose();
        }
    }
}
