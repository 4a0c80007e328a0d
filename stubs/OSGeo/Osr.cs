// A stand-in of GDAL's C# bindings over Debian's libgdal, written for this project:
// spatial references (namespace OSGeo.OSR), passing each call to GDAL's C API.
using System;

namespace OSGeo.OSR
{
    public class SpatialReference : IDisposable
    {
        private IntPtr handle;

        /// <summary>An SRS from WKT; an empty or null string gives an empty SRS.</summary>
        public SpatialReference(string wkt)
        {
            Native.CPLErrorReset();
            handle = Native.OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : Native.Utf8(wkt));
            if (handle == IntPtr.Zero) throw Native.LastError("Invalid spatial reference");
        }

        internal SpatialReference(IntPtr ownedHandle)
        {
            handle = ownedHandle;
        }

        internal IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("SpatialReference");
                return handle;
            }
        }

        /// <summary>Returns the OGRErr (0 on success).</summary>
        public int ImportFromEPSG(int arg)
        {
            return Native.OSRImportFromEPSG(Handle, arg);
        }

        /// <summary>1 when both describe the same SRS, else 0 (OSRIsSameEx).</summary>
        public int IsSame(SpatialReference rhs, string[] options)
        {
            if (rhs == null) throw new ArgumentNullException("rhs");
            using (Utf8List opts = new Utf8List(options))
            {
                int same = Native.OSRIsSameEx(Handle, rhs.Handle, opts.Ptr);
                GC.KeepAlive(rhs);
                return same;
            }
        }

        /// <summary>WKT of the SRS (OSRExportToWktEx); returns the OGRErr.</summary>
        public int ExportToWkt(out string argout, string[] options)
        {
            IntPtr h = Handle;
            using (Utf8List opts = new Utf8List(options))
            {
                IntPtr wkt;
                int err = Native.OSRExportToWktEx(h, out wkt, opts.Ptr);
                argout = Native.FromUtf8(wkt);
                if (wkt != IntPtr.Zero) Native.VSIFree(wkt);
                return err;
            }
        }

        /// <summary>Releases the SRS (OSRRelease) the first time; later calls do nothing.</summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Native.OSRRelease(handle);
            handle = IntPtr.Zero;
        }
    }
}
