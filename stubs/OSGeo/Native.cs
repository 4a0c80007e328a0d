// A stand-in of GDAL's C# bindings over Debian's libgdal, written for this project:
// the P/Invoke declarations of GDAL's C API and the helpers that move strings across.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OSGeo
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeEnvelope
    {
        public double MinX, MaxX, MinY, MaxY;
    }

    /// <summary>
    /// Entry points of libgdal. Strings go in as NUL-terminated UTF-8 byte arrays (see Utf8),
    /// string lists as char** built by Utf8List, and strings come back as IntPtr read by FromUtf8.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// GDAL's own C# bindings call through their SWIG wrapper libraries. This stub binds the
        /// Debian soname of libgdal directly, so it loads only where that file is present.
        /// </summary>
        private const string Lib = "libgdal.so.32";

        // ---- CPL ----
        [DllImport(Lib)] internal static extern void CPLErrorReset();
        [DllImport(Lib)] internal static extern IntPtr CPLGetLastErrorMsg();
        [DllImport(Lib)] internal static extern void CPLSetConfigOption(byte[] key, byte[] value);
        [DllImport(Lib)] internal static extern void VSIFree(IntPtr p);
        [DllImport(Lib)] internal static extern IntPtr CSLParseCommandLine(byte[] commandLine);
        [DllImport(Lib)] internal static extern void CSLDestroy(IntPtr list);

        // ---- GDAL ----
        [DllImport(Lib)] internal static extern void GDALAllRegister();
        [DllImport(Lib)] internal static extern IntPtr GDALGetDriverByName(byte[] name);
        [DllImport(Lib)] internal static extern IntPtr GDALOpen(byte[] path, int access);
        [DllImport(Lib)] internal static extern IntPtr GDALOpenShared(byte[] path, int access);
        [DllImport(Lib)] internal static extern IntPtr GDALOpenEx(byte[] path, uint flags, IntPtr allowedDrivers, IntPtr openOptions, IntPtr siblingFiles);
        [DllImport(Lib)] internal static extern void GDALClose(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALCreate(IntPtr driver, byte[] path, int xsize, int ysize, int bands, int type, IntPtr options);
        [DllImport(Lib)] internal static extern int GDALGetRasterXSize(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetRasterYSize(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetRasterCount(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALGetRasterBand(IntPtr ds, int band);
        [DllImport(Lib)] internal static extern IntPtr GDALGetDatasetDriver(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALGetProjectionRef(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALSetProjection(IntPtr ds, byte[] wkt);
        [DllImport(Lib)] internal static extern IntPtr GDALGetSpatialRef(IntPtr ds);
        [DllImport(Lib)] internal static extern int GDALGetGeoTransform(IntPtr ds, [Out] double[] gt);
        [DllImport(Lib)] internal static extern int GDALSetGeoTransform(IntPtr ds, [In] double[] gt);
        [DllImport(Lib)] internal static extern void GDALFlushCache(IntPtr ds);
        [DllImport(Lib)]
        internal static extern int GDALBuildOverviews(IntPtr ds, byte[] resampling, int nOverviews, [In] int[] overviews,
            int nBands, [In] int[] bands, IntPtr progress, IntPtr progressData);
        [DllImport(Lib)]
        internal static extern int GDALDatasetRasterIO(IntPtr ds, int rwFlag, int xOff, int yOff, int xSize, int ySize,
            IntPtr buffer, int bufXSize, int bufYSize, int bufType, int bandCount, [In] int[] bandMap,
            int pixelSpace, int lineSpace, int bandSpace);
        [DllImport(Lib)]
        internal static extern int GDALRasterIO(IntPtr band, int rwFlag, int xOff, int yOff, int xSize, int ySize,
            IntPtr buffer, int bufXSize, int bufYSize, int bufType, int pixelSpace, int lineSpace);
        [DllImport(Lib)] internal static extern IntPtr GDALWarpAppOptionsNew(IntPtr argv, IntPtr optionsForBinary);
        [DllImport(Lib)] internal static extern void GDALWarpAppOptionsFree(IntPtr options);
        [DllImport(Lib)] internal static extern void GDALWarpAppOptionsSetProgress(IntPtr options, IntPtr progress, IntPtr progressData);
        [DllImport(Lib)]
        internal static extern IntPtr GDALWarp(byte[] dest, IntPtr dstDS, int srcCount, [In] IntPtr[] srcs,
            IntPtr options, out int usageError);
        [DllImport(Lib)]
        internal static extern int GDALRasterizeLayers(IntPtr ds, int bandCount, [In] int[] bandList, int layerCount,
            [In] IntPtr[] layers, IntPtr transformer, IntPtr transformArg, [In] double[] burnValues, IntPtr options,
            IntPtr progress, IntPtr progressData);

        // ---- GDAL vector (datasets as data sources) ----
        [DllImport(Lib)] internal static extern int GDALDatasetGetLayerCount(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr GDALDatasetGetLayer(IntPtr ds, int index);
        [DllImport(Lib)] internal static extern IntPtr GDALDatasetGetLayerByName(IntPtr ds, byte[] name);
        [DllImport(Lib)] internal static extern IntPtr GDALDatasetCreateLayer(IntPtr ds, byte[] name, IntPtr srs, int geomType, IntPtr options);

        // ---- OGR ----
        [DllImport(Lib)] internal static extern void OGRRegisterAll();
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetNextFeature(IntPtr layer);
        [DllImport(Lib)] internal static extern void OGR_L_ResetReading(IntPtr layer);
        [DllImport(Lib)] internal static extern int OGR_L_FindFieldIndex(IntPtr layer, byte[] name, int exactMatch);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);
        [DllImport(Lib)] internal static extern int OGR_L_CreateFeature(IntPtr layer, IntPtr feature);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetName(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_Create(IntPtr defn);
        [DllImport(Lib)] internal static extern void OGR_F_Destroy(IntPtr feature);
        [DllImport(Lib)] internal static extern int OGR_F_SetGeometry(IntPtr feature, IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_GetGeometryRef(IntPtr feature);
        [DllImport(Lib)] internal static extern int OGR_F_GetFieldIndex(IntPtr feature, byte[] name);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_GetFieldAsString(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_Union(IntPtr g1, IntPtr g2);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_Buffer(IntPtr g, double distance, int quadSegs);
        [DllImport(Lib)] internal static extern void OGR_G_GetEnvelope(IntPtr g, out NativeEnvelope env);
        [DllImport(Lib)] internal static extern void OGR_G_DestroyGeometry(IntPtr g);

        // ---- OSR ----
        [DllImport(Lib)] internal static extern IntPtr OSRNewSpatialReference(byte[] wkt);
        [DllImport(Lib)] internal static extern IntPtr OSRClone(IntPtr srs);
        [DllImport(Lib)] internal static extern void OSRRelease(IntPtr srs);
        [DllImport(Lib)] internal static extern int OSRImportFromEPSG(IntPtr srs, int code);
        [DllImport(Lib)] internal static extern int OSRIsSameEx(IntPtr srs1, IntPtr srs2, IntPtr options);
        [DllImport(Lib)] internal static extern int OSRExportToWktEx(IntPtr srs, out IntPtr wkt, IntPtr options);

        /// <summary>NUL-terminated UTF-8 bytes of s, or null for a null string (passed as NULL).</summary>
        internal static byte[] Utf8(string s)
        {
            if (s == null) return null;
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        /// <summary>Reads a const char* that GDAL owns; does not free it.</summary>
        internal static string FromUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>GDAL's last error message, or a fallback when GDAL gave none.</summary>
        internal static ApplicationException LastError(string fallback)
        {
            string msg = FromUtf8(CPLGetLastErrorMsg());
            return new ApplicationException(string.IsNullOrEmpty(msg) ? fallback : msg);
        }
    }

    /// <summary>
    /// A NULL-terminated char** of UTF-8 strings in unmanaged memory, freed on Dispose.
    /// A null list gives a NULL pointer.
    /// </summary>
    internal sealed class Utf8List : IDisposable
    {
        private IntPtr[] items;
        internal IntPtr Ptr { get; private set; }

        internal Utf8List(string[] list)
        {
            if (list == null) return;
            items = new IntPtr[list.Length];
            try
            {
                for (int i = 0; i < list.Length; i++)
                {
                    byte[] b = Native.Utf8(list[i] ?? string.Empty);
                    items[i] = Marshal.AllocHGlobal(b.Length);
                    Marshal.Copy(b, 0, items[i], b.Length);
                }
                Ptr = Marshal.AllocHGlobal(IntPtr.Size * (list.Length + 1));
                for (int i = 0; i < list.Length; i++) Marshal.WriteIntPtr(Ptr, i * IntPtr.Size, items[i]);
                Marshal.WriteIntPtr(Ptr, list.Length * IntPtr.Size, IntPtr.Zero);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (items != null)
            {
                foreach (IntPtr p in items) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                items = null;
            }
            if (Ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Ptr);
                Ptr = IntPtr.Zero;
            }
        }
    }
}
