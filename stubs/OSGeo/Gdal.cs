// A stand-in of GDAL's C# bindings over Debian's libgdal, written for this project:
// the raster side (namespace OSGeo.GDAL), passing each call to GDAL's C API.
using System;
using System.Runtime.InteropServices;
using OSGeo.OGR;
using OSGeo.OSR;

namespace OSGeo.GDAL
{
    public enum Access { GA_ReadOnly = 0, GA_Update = 1 }

    public enum DataType
    {
        GDT_Unknown = 0, GDT_Byte = 1, GDT_UInt16 = 2, GDT_Int16 = 3, GDT_UInt32 = 4, GDT_Int32 = 5,
        GDT_Float32 = 6, GDT_Float64 = 7, GDT_CInt16 = 8, GDT_CInt32 = 9, GDT_CFloat32 = 10, GDT_CFloat64 = 11,
        GDT_UInt64 = 12, GDT_Int64 = 13
    }

    public enum CPLErr { CE_None = 0, CE_Debug = 1, CE_Warning = 2, CE_Failure = 3, CE_Fatal = 4 }

    public static class Gdal
    {
        /// <summary>GDALProgressFunc: return 1 to go on, 0 to cancel.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GDALProgressFuncDelegate(double Complete, IntPtr Message, IntPtr Data);

        public static void AllRegister()
        {
            Native.GDALAllRegister();
        }

        public static void SetConfigOption(string key, string value)
        {
            Native.CPLSetConfigOption(Native.Utf8(key), Native.Utf8(value));
        }

        /// <summary>The driver of that name, or null if there is none.</summary>
        public static Driver GetDriverByName(string name)
        {
            IntPtr h = Native.GDALGetDriverByName(Native.Utf8(name));
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        public static Dataset Open(string utf8_path, Access eAccess)
        {
            Native.CPLErrorReset();
            IntPtr h = Native.GDALOpen(Native.Utf8(utf8_path), (int)eAccess);
            if (h == IntPtr.Zero) throw Native.LastError("Cannot open '" + utf8_path + "'");
            return new Dataset(h);
        }

        public static Dataset OpenShared(string utf8_path, Access eAccess)
        {
            Native.CPLErrorReset();
            IntPtr h = Native.GDALOpenShared(Native.Utf8(utf8_path), (int)eAccess);
            if (h == IntPtr.Zero) throw Native.LastError("Cannot open '" + utf8_path + "'");
            return new Dataset(h);
        }

        /// <summary>Splits a command line the way GDAL's utilities do (CSLParseCommandLine).</summary>
        public static string[] ParseCommandLine(string utf8_path)
        {
            IntPtr list = Native.CSLParseCommandLine(Native.Utf8(utf8_path));
            if (list == IntPtr.Zero) return new string[0];
            try
            {
                int n = 0;
                while (Marshal.ReadIntPtr(list, n * IntPtr.Size) != IntPtr.Zero) n++;
                string[] result = new string[n];
                for (int i = 0; i < n; i++) result[i] = Native.FromUtf8(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                return result;
            }
            finally
            {
                Native.CSLDestroy(list);
            }
        }

        /// <summary>GDALWarp of the sources into a new dataset at dest; callback_data is ignored.</summary>
        public static Dataset Warp(string dest, Dataset[] object_list, GDALWarpAppOptions warpAppOptions,
            GDALProgressFuncDelegate callback, string callback_data)
        {
            if (object_list == null) throw new ArgumentNullException("object_list");
            if (warpAppOptions == null) throw new ArgumentNullException("warpAppOptions");
            IntPtr[] srcs = new IntPtr[object_list.Length];
            for (int i = 0; i < srcs.Length; i++)
            {
                if (object_list[i] == null) throw new ArgumentNullException("object_list");
                srcs[i] = object_list[i].Handle;
            }
            IntPtr options = warpAppOptions.Handle;
            Native.CPLErrorReset();
            IntPtr h;
            if (callback != null)
            {
                Native.GDALWarpAppOptionsSetProgress(options, Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
                try
                {
                    h = Native.GDALWarp(Native.Utf8(dest), IntPtr.Zero, srcs.Length, srcs, options, out _);
                }
                finally
                {
                    // The options keep the pointer; drop it so it never outlives the delegate.
                    Native.GDALWarpAppOptionsSetProgress(options, IntPtr.Zero, IntPtr.Zero);
                    GC.KeepAlive(callback);
                }
            }
            else
            {
                h = Native.GDALWarp(Native.Utf8(dest), IntPtr.Zero, srcs.Length, srcs, options, out _);
            }
            GC.KeepAlive(object_list);
            if (h == IntPtr.Zero) throw Native.LastError("GDALWarp failed");
            return new Dataset(h);
        }

        /// <summary>GDALRasterizeLayers with one layer; returns the CPLErr as int.</summary>
        public static int RasterizeLayer(Dataset dataset, int bandNum, int[] bandList, Layer layer,
            IntPtr pfnTransformer, IntPtr pTransformArg, int burnValuesCount, double[] burnValues,
            string[] options, GDALProgressFuncDelegate callback, string callback_data)
        {
            if (dataset == null) throw new ArgumentNullException("dataset");
            if (layer == null) throw new ArgumentNullException("layer");
            if (bandList == null || bandList.Length < bandNum) throw new ArgumentException("bandList must hold bandNum bands", "bandList");
            // GDAL reads one burn value per band; missing ones are 0.
            double[] burn = new double[Math.Max(bandNum, 1)];
            if (burnValues != null)
                Array.Copy(burnValues, burn, Math.Min(Math.Min(burnValuesCount, burnValues.Length), burn.Length));
            IntPtr progress = callback == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(callback);
            using (Utf8List opts = new Utf8List(options))
            {
                Native.CPLErrorReset();
                int err = Native.GDALRasterizeLayers(dataset.Handle, bandNum, bandList, 1, new[] { layer.Handle },
                    pfnTransformer, pTransformArg, burn, opts.Ptr, progress, IntPtr.Zero);
                GC.KeepAlive(callback);
                return err;
            }
        }
    }

    /// <summary>
    /// This stub's Dataset has no finalizer, unlike the GDAL bindings' Dataset, whose finalizer
    /// calls Dispose. Here a dataset that is never disposed stays open.
    /// </summary>
    public class Dataset : IDisposable
    {
        private IntPtr handle;

        internal Dataset(IntPtr h)
        {
            handle = h;
        }

        internal IntPtr Handle
        {
            get
            {
                IntPtr h = handle;
                if (h == IntPtr.Zero) throw new ObjectDisposedException("Dataset");
                return h;
            }
        }

        public static HandleRef getCPtr(Dataset obj)
        {
            return new HandleRef(obj, obj == null ? IntPtr.Zero : obj.handle);
        }

        public int RasterXSize { get { return Native.GDALGetRasterXSize(Handle); } }
        public int RasterYSize { get { return Native.GDALGetRasterYSize(Handle); } }
        public int RasterCount { get { return Native.GDALGetRasterCount(Handle); } }

        /// <summary>Band nBand (1-based), or null if there is no such band.</summary>
        public Band GetRasterBand(int nBand)
        {
            IntPtr h = Native.GDALGetRasterBand(Handle, nBand);
            return h == IntPtr.Zero ? null : new Band(h, this);
        }

        /// <summary>
        /// Reads bytes (GDT_Byte) of bandCount bands. Calls on one Dataset are serialised, and
        /// so are Band.ReadRaster calls on its bands.
        /// </summary>
        public CPLErr ReadRaster(int xOff, int yOff, int xSize, int ySize, byte[] buffer, int buf_xSize, int buf_ySize,
            int bandCount, int[] bandMap, int pixelSpace, int lineSpace, int bandSpace)
        {
            if (bandMap != null && bandMap.Length < bandCount) throw new ArgumentException("bandMap holds fewer than bandCount bands", "bandMap");
            int pixel = pixelSpace != 0 ? pixelSpace : 1;
            int line = lineSpace != 0 ? lineSpace : pixel * buf_xSize;
            long bandStep = bandSpace != 0 ? bandSpace : (long)line * buf_ySize;
            Band.CheckBuffer(buffer, buf_xSize, buf_ySize, pixel, line, bandCount, bandStep);
            // The GDAL bindings take no lock around RasterIO. This stub locks on the Dataset,
            // which Band.ReadRaster also uses, so reads from several threads run one at a time.
            lock (this)
            {
                IntPtr h = Handle;
                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    return (CPLErr)Native.GDALDatasetRasterIO(h, 0, xOff, yOff, xSize, ySize, pin.AddrOfPinnedObject(),
                        buf_xSize, buf_ySize, (int)DataType.GDT_Byte, bandCount, bandMap, pixelSpace, lineSpace, bandSpace);
                }
                finally
                {
                    pin.Free();
                }
            }
        }

        public string GetProjection()
        {
            return Native.FromUtf8(Native.GDALGetProjectionRef(Handle));
        }

        public CPLErr SetProjection(string prj)
        {
            return (CPLErr)Native.GDALSetProjection(Handle, Native.Utf8(prj));
        }

        public CPLErr SetGeoTransform(double[] argin)
        {
            if (argin == null || argin.Length < 6) throw new ArgumentException("a geotransform has 6 values", "argin");
            return (CPLErr)Native.GDALSetGeoTransform(Handle, argin);
        }

        /// <summary>Fills argout[0..5]; GDAL gives (0,1,0,0,0,1) when the dataset has none.</summary>
        public void GetGeoTransform(double[] argout)
        {
            if (argout == null || argout.Length < 6) throw new ArgumentException("a geotransform has 6 values", "argout");
            double[] gt = new double[6];
            Native.GDALGetGeoTransform(Handle, gt);
            Array.Copy(gt, argout, 6);
        }

        public Driver GetDriver()
        {
            IntPtr h = Native.GDALGetDatasetDriver(Handle);
            return h == IntPtr.Zero ? null : new Driver(h);
        }

        /// <summary>A copy of the dataset's SRS, or null when it has none.</summary>
        public SpatialReference GetSpatialRef()
        {
            IntPtr h = Native.GDALGetSpatialRef(Handle);
            if (h == IntPtr.Zero) return null;
            IntPtr clone = Native.OSRClone(h);
            return clone == IntPtr.Zero ? null : new SpatialReference(clone);
        }

        /// <summary>Builds the overview levels over all bands, with no progress; returns the CPLErr as int.</summary>
        public int BuildOverviews(string resampling, int[] overviewlist)
        {
            IntPtr h = Handle;
            int n = overviewlist == null ? 0 : overviewlist.Length;
            int bands = Native.GDALGetRasterCount(h);
            int[] bandList = new int[bands];
            for (int i = 0; i < bands; i++) bandList[i] = i + 1;
            Native.CPLErrorReset();
            return Native.GDALBuildOverviews(h, Native.Utf8(resampling), n, overviewlist ?? new int[0], bands, bandList,
                IntPtr.Zero, IntPtr.Zero);
        }

        public void FlushCache()
        {
            Native.GDALFlushCache(Handle);
        }

        /// <summary>Closes the dataset (GDALClose) the first time; later calls do nothing.</summary>
        public void Dispose()
        {
            lock (this)
            {
                if (handle == IntPtr.Zero) return;
                Native.GDALClose(handle);
                handle = IntPtr.Zero;
            }
        }
    }

    public class Band
    {
        private readonly IntPtr handle;
        private readonly Dataset owner;

        internal Band(IntPtr h, Dataset ds)
        {
            handle = h;
            owner = ds;
        }

        /// <summary>Reads bytes (GDT_Byte), serialised with the other reads of the owning Dataset.</summary>
        public CPLErr ReadRaster(int xOff, int yOff, int xSize, int ySize, byte[] buffer, int buf_xSize, int buf_ySize,
            int pixelSpace, int lineSpace)
        {
            int pixel = pixelSpace != 0 ? pixelSpace : 1;
            int line = lineSpace != 0 ? lineSpace : pixel * buf_xSize;
            CheckBuffer(buffer, buf_xSize, buf_ySize, pixel, line, 1, 0);
            lock (owner)
            {
                if (Dataset.getCPtr(owner).Handle == IntPtr.Zero) throw new ObjectDisposedException("Dataset");
                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    return (CPLErr)Native.GDALRasterIO(handle, 0, xOff, yOff, xSize, ySize, pin.AddrOfPinnedObject(),
                        buf_xSize, buf_ySize, (int)DataType.GDT_Byte, pixelSpace, lineSpace);
                }
                finally
                {
                    pin.Free();
                }
            }
        }

        /// <summary>Refuses a buffer that GDAL would write past.</summary>
        internal static void CheckBuffer(byte[] buffer, int bufX, int bufY, long pixel, long line, int bands, long bandStep)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (bufX <= 0 || bufY <= 0 || bands <= 0) return; // GDAL reports these itself
            long last = (bufY - 1) * line + (bufX - 1) * pixel + (bands - 1) * bandStep;
            if (last < 0 || last >= buffer.Length) throw new ArgumentException("Buffer is too small", "buffer");
        }
    }

    /// <summary>A GDAL driver; serves raster (Create) and vector (CreateDataSource) drivers alike.</summary>
    public class Driver : IDisposable
    {
        private readonly IntPtr handle;

        internal Driver(IntPtr h)
        {
            handle = h;
        }

        public Dataset Create(string utf8_path, int xsize, int ysize, int bands, DataType eType, string[] options)
        {
            using (Utf8List opts = new Utf8List(options))
            {
                Native.CPLErrorReset();
                IntPtr h = Native.GDALCreate(handle, Native.Utf8(utf8_path), xsize, ysize, bands, (int)eType, opts.Ptr);
                if (h == IntPtr.Zero) throw Native.LastError("Cannot create '" + utf8_path + "'");
                return new Dataset(h);
            }
        }

        public DataSource CreateDataSource(string utf8_path, string[] options)
        {
            using (Utf8List opts = new Utf8List(options))
            {
                Native.CPLErrorReset();
                IntPtr h = Native.GDALCreate(handle, Native.Utf8(utf8_path), 0, 0, 0, (int)DataType.GDT_Unknown, opts.Ptr);
                if (h == IntPtr.Zero) throw Native.LastError("Cannot create data source '" + utf8_path + "'");
                return new DataSource(h);
            }
        }

        /// <summary>Drivers belong to GDAL; nothing to do.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Parsed gdalwarp arguments (GDALWarpAppOptionsNew), freed on Dispose.</summary>
    public class GDALWarpAppOptions : IDisposable
    {
        private IntPtr handle;

        public GDALWarpAppOptions(string[] options)
        {
            using (Utf8List argv = new Utf8List(options))
            {
                Native.CPLErrorReset();
                handle = Native.GDALWarpAppOptionsNew(argv.Ptr, IntPtr.Zero);
                if (handle == IntPtr.Zero) throw Native.LastError("Invalid gdalwarp options");
            }
        }

        internal IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("GDALWarpAppOptions");
                return handle;
            }
        }

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Native.GDALWarpAppOptionsFree(handle);
            handle = IntPtr.Zero;
        }
    }
}
