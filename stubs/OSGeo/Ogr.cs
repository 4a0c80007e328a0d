// A stand-in of GDAL's C# bindings over Debian's libgdal, written for this project:
// the vector side (namespace OSGeo.OGR), passing each call to GDAL's C API.
// Drivers are the one OSGeo.GDAL.Driver class; there are no finalizers, so what is not
// disposed stays open (layers of a data source nobody references keep working).
using System;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace OSGeo.OGR
{
    public enum wkbGeometryType
    {
        wkbUnknown = 0, wkbPoint = 1, wkbLineString = 2, wkbPolygon = 3, wkbMultiPoint = 4,
        wkbMultiLineString = 5, wkbMultiPolygon = 6, wkbGeometryCollection = 7, wkbNone = 100
    }

    public static class Ogr
    {
        private const uint GDAL_OF_UPDATE = 0x01, GDAL_OF_VECTOR = 0x04, GDAL_OF_VERBOSE_ERROR = 0x40;

        public static void RegisterAll()
        {
            Native.OGRRegisterAll();
        }

        /// <summary>Opens a vector data source; update != 0 opens it for writing.</summary>
        public static DataSource Open(string utf8_path, int update)
        {
            uint flags = GDAL_OF_VECTOR | GDAL_OF_VERBOSE_ERROR | (update != 0 ? GDAL_OF_UPDATE : 0);
            Native.CPLErrorReset();
            IntPtr h = Native.GDALOpenEx(Native.Utf8(utf8_path), flags, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (h == IntPtr.Zero) throw Native.LastError("Cannot open '" + utf8_path + "'");
            return new DataSource(h);
        }

        /// <summary>The driver of that name (e.g. "Memory", "ESRI Shapefile"), or null if none.</summary>
        public static Driver GetDriverByName(string name)
        {
            return Gdal.GetDriverByName(name);
        }
    }

    public class DataSource : IDisposable
    {
        private IntPtr handle;

        internal DataSource(IntPtr h)
        {
            handle = h;
        }

        private IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("DataSource");
                return handle;
            }
        }

        public int GetLayerCount()
        {
            return Native.GDALDatasetGetLayerCount(Handle);
        }

        /// <summary>Layer index (0-based), or null if there is none.</summary>
        public Layer GetLayerByIndex(int index)
        {
            IntPtr h = Native.GDALDatasetGetLayer(Handle, index);
            return h == IntPtr.Zero ? null : new Layer(h);
        }

        /// <summary>The layer of that name, or null if there is none.</summary>
        public Layer GetLayerByName(string layer_name)
        {
            IntPtr h = Native.GDALDatasetGetLayerByName(Handle, Native.Utf8(layer_name));
            return h == IntPtr.Zero ? null : new Layer(h);
        }

        public Layer CreateLayer(string name, SpatialReference srs, wkbGeometryType geom_type, string[] options)
        {
            IntPtr ds = Handle;
            IntPtr hSrs = srs == null ? IntPtr.Zero : srs.Handle;
            using (Utf8List opts = new Utf8List(options))
            {
                Native.CPLErrorReset();
                IntPtr h = Native.GDALDatasetCreateLayer(ds, Native.Utf8(name), hSrs, (int)geom_type, opts.Ptr);
                GC.KeepAlive(srs);
                if (h == IntPtr.Zero) throw Native.LastError("Cannot create layer '" + name + "'");
                return new Layer(h);
            }
        }

        /// <summary>Closes the data source (GDALClose) the first time; later calls do nothing.</summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Native.GDALClose(handle);
            handle = IntPtr.Zero;
        }
    }

    /// <summary>A layer; it belongs to its data source and is valid while that is open.</summary>
    public class Layer : IDisposable
    {
        internal readonly IntPtr Handle;

        internal Layer(IntPtr h)
        {
            Handle = h;
        }

        /// <summary>The next feature (the caller owns it), or null at the end.</summary>
        public Feature GetNextFeature()
        {
            IntPtr h = Native.OGR_L_GetNextFeature(Handle);
            return h == IntPtr.Zero ? null : new Feature(h);
        }

        public void ResetReading()
        {
            Native.OGR_L_ResetReading(Handle);
        }

        public int FindFieldIndex(string field_name, int bExactMatch)
        {
            return Native.OGR_L_FindFieldIndex(Handle, Native.Utf8(field_name), bExactMatch);
        }

        public FeatureDefn GetLayerDefn()
        {
            IntPtr h = Native.OGR_L_GetLayerDefn(Handle);
            return h == IntPtr.Zero ? null : new FeatureDefn(h);
        }

        /// <summary>Writes a copy of the feature into the layer; returns the OGRErr.</summary>
        public int CreateFeature(Feature feature)
        {
            if (feature == null) throw new ArgumentNullException("feature");
            int err = Native.OGR_L_CreateFeature(Handle, feature.Handle);
            GC.KeepAlive(feature);
            return err;
        }

        public string GetName()
        {
            return Native.FromUtf8(Native.OGR_L_GetName(Handle));
        }

        /// <summary>Layers belong to their data source; nothing to do.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The schema of a layer's features (owned by the layer).</summary>
    public class FeatureDefn
    {
        internal readonly IntPtr Handle;

        internal FeatureDefn(IntPtr h)
        {
            Handle = h;
        }
    }

    public class Feature : IDisposable
    {
        private IntPtr handle;

        public Feature(FeatureDefn feature_defn)
        {
            if (feature_defn == null) throw new ArgumentNullException("feature_defn");
            handle = Native.OGR_F_Create(feature_defn.Handle);
            if (handle == IntPtr.Zero) throw Native.LastError("Cannot create feature");
        }

        internal Feature(IntPtr h)
        {
            handle = h;
        }

        internal IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("Feature");
                return handle;
            }
        }

        /// <summary>Stores a copy of geom (null clears it); returns the OGRErr.</summary>
        public int SetGeometry(Geometry geom)
        {
            int err = Native.OGR_F_SetGeometry(Handle, geom == null ? IntPtr.Zero : geom.Handle);
            GC.KeepAlive(geom);
            return err;
        }

        /// <summary>The feature's own geometry (valid while the feature is), or null if none.</summary>
        public Geometry GetGeometryRef()
        {
            IntPtr h = Native.OGR_F_GetGeometryRef(Handle);
            return h == IntPtr.Zero ? null : new Geometry(h, false);
        }

        public string GetFieldAsString(string field_name)
        {
            IntPtr h = Handle;
            int index = Native.OGR_F_GetFieldIndex(h, Native.Utf8(field_name));
            if (index < 0) throw new ArgumentException("Invalid field name: '" + field_name + "'", "field_name");
            return Native.FromUtf8(Native.OGR_F_GetFieldAsString(h, index));
        }

        /// <summary>Destroys the feature the first time; later calls do nothing.</summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Native.OGR_F_Destroy(handle);
            handle = IntPtr.Zero;
        }
    }

    public class Geometry : IDisposable
    {
        private IntPtr handle;
        private readonly bool owned;

        internal Geometry(IntPtr h, bool ownsHandle)
        {
            handle = h;
            owned = ownsHandle;
        }

        internal IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero) throw new ObjectDisposedException("Geometry");
                return handle;
            }
        }

        /// <summary>A new geometry, the union of this and other; throws with GDAL's message on failure.</summary>
        public Geometry Union(Geometry other)
        {
            if (other == null) throw new ArgumentNullException("other");
            Native.CPLErrorReset();
            IntPtr h = Native.OGR_G_Union(Handle, other.Handle);
            GC.KeepAlive(other);
            if (h == IntPtr.Zero) throw Native.LastError("Union failed");
            return new Geometry(h, true);
        }

        /// <summary>A new geometry, this buffered by distance; throws with GDAL's message on failure.</summary>
        public Geometry Buffer(double distance, int quadsecs)
        {
            Native.CPLErrorReset();
            IntPtr h = Native.OGR_G_Buffer(Handle, distance, quadsecs);
            if (h == IntPtr.Zero) throw Native.LastError("Buffer failed");
            return new Geometry(h, true);
        }

        public void GetEnvelope(Envelope env)
        {
            if (env == null) throw new ArgumentNullException("env");
            NativeEnvelope e;
            Native.OGR_G_GetEnvelope(Handle, out e);
            env.MinX = e.MinX;
            env.MaxX = e.MaxX;
            env.MinY = e.MinY;
            env.MaxY = e.MaxY;
        }

        /// <summary>Destroys a geometry this wrapper owns, once; a feature's geometry is left alone.</summary>
        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            if (owned) Native.OGR_G_DestroyGeometry(handle);
            handle = IntPtr.Zero;
        }
    }

    public class Envelope : IDisposable
    {
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;

        public Envelope()
        {
        }

        public void Dispose()
        {
        }
    }
}
