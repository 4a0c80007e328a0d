/*
 * Builds merged vector areas and tile extents from OGR layers. Geometries from several layers, or
 * from a list, are unioned pairwise through UnionVectorLayer and UnionGeometry. The result is
 * buffered outward by a distance and stored as a single polygon feature in an in-memory layer.
 * Other helpers open layers named by LayerInfo, collect their features with two attribute fields
 * into FeatureInfo objects, wrap one FeatureInfo in a memory layer, or turn each feature's
 * buffered envelope into a TileInfo. Most entry points register the drivers and set UTF-8 options
 * themselves before opening sources.
 */
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Linq;
using Envelope = MBTiles.Envelope;

namespace Raster2KOTiles
{
    public  class UnionVector
    {
        /// <summary>
        /// 合并矢量图层
        /// </summary>
        /// <param name="layers"></param>
        /// <returns></returns>
        public static Layer UnionVectorLayers(List<Layer> layers,double distance=100)
        {
            Layer resultLayer = null;
            Geometry unionGeometry = null;
            foreach (Layer layer in layers)
            {
                unionGeometry=UnionGeometry(unionGeometry, UnionVectorLayer(layer));
            }
            if (unionGeometry == null) return null;
            unionGeometry = unionGeometry.Buffer(distance,30);
            Driver v_driver = Ogr.GetDriverByName("Memory");
            // The memory driver keeps the data source in RAM under an empty name, and nothing is
            // written to disk.
            DataSource v_ds = v_driver.CreateDataSource("", null);
            // The layer has no spatial reference and no attribute fields, so only the geometry is
            // stored.
            resultLayer = v_ds.CreateLayer("", null, wkbGeometryType.wkbPolygon, null);
            Feature feature = new Feature(resultLayer.GetLayerDefn());
            feature.SetGeometry(unionGeometry);
            resultLayer.CreateFeature(feature);
            return resultLayer;
        }

        public static Geometry UnionVectorLayer(Layer layer)
        {
            // Reads from the layer's current reading position without resetting it, so features
            // already read earlier are not included. Returns null for a layer with no features
            // left.
            Feature feature = layer.GetNextFeature();
            if (feature == null) return null;
            // The first feature's geometry may be null, in which case the loop takes the next
            // non-null geometry as its start.
            Geometry resGeom = feature.GetGeometryRef();
            while ((feature = layer.GetNextFeature()) != null)
            {
                Geometry geom = feature.GetGeometryRef();
                // A feature without geometry adds nothing. A union that throws is passed on, so
                // the merged area is never silently short of a feature.
                if (geom == null) continue;
                resGeom = resGeom == null ? geom : resGeom.Union(geom);
            }
            return resGeom;
        }

        public static Geometry UnionGeometry(Geometry geometry1,Geometry geometry2)
        {
            // Either argument may be null; a null argument hands back the other unchanged.
            if (geometry1 == null) return geometry2;
            if (geometry2 == null) return geometry1;

            return geometry1.Union(geometry2);
        }

        public static Layer UnionVectorLayers(List<LayerInfo> layerPaths,double distance=100)
        {            
            // Registers all drivers, and tells GDAL to treat file names and shapefile attributes
            // as UTF-8, before any source is opened.
            Ogr.RegisterAll();
            Gdal.AllRegister();           
            Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
            Gdal.SetConfigOption("SHAPE_ENCODING", "UTF-8");
            List<Layer> layers = new List<Layer>();
            List<DataSource> datasources = new List<DataSource>();
            try
            {
                foreach (var item in layerPaths)
                {
                    // Sources are opened read-only and stay open while their layers are merged;
                    // the merged layer lives in memory, so they are closed after it. A name that
                    // the source lacks stops the merge with an error naming it.
                    var datasource=Ogr.Open(item.LayerSourcePath, 0);
                    datasources.Add(datasource);
                    Layer layer;
                    // An empty or null LayerName selects the first layer of the source.
                    if (string.IsNullOrEmpty(item.LayerName))
                        layer = datasource.GetLayerByIndex(0);
                    else
                        layer = datasource.GetLayerByName(item.LayerName);
                    if (layer == null) throw new Exception(item.LayerSourcePath + "中没有图层" + item.LayerName);
                    layers.Add(layer);
                }
                return UnionVectorLayers(layers, distance);
            }
            finally
            {
                foreach (var datasource in datasources) datasource.Dispose();
            }
        }

        /// <summary>
        /// 返回一个五级图层
        /// </summary>
        /// <param name="geometrys">图层集合</param>
        /// <param name="distance">外包距离（米）</param>
        /// <returns></returns>
        public static Layer CreateLayer(List<Geometry> geometrys,double distance=100)
        {
            // Unions the given geometries, skipping null entries through UnionGeometry, then
            // buffers and stores them as UnionVectorLayers does. An empty list, or one holding
            // only nulls, returns null. The distance is in the geometries' coordinate units.
            Ogr.RegisterAll();
            Gdal.AllRegister();
            Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
            Gdal.SetConfigOption("SHAPE_ENCODING", "UTF-8");

            Geometry unionGeometry=null;
            foreach (var item in geometrys)
            {
                unionGeometry=UnionGeometry(unionGeometry, item);
            }
            if (unionGeometry == null) return null;
            Layer resultLayer = null;
            unionGeometry = unionGeometry.Buffer(distance,30);
            Driver v_driver = Ogr.GetDriverByName("Memory");
            DataSource v_ds = v_driver.CreateDataSource("", null);
            resultLayer = v_ds.CreateLayer("", null, wkbGeometryType.wkbPolygon, null);
            Feature feature = new Feature(resultLayer.GetLayerDefn());
            feature.SetGeometry(unionGeometry);
            resultLayer.CreateFeature(feature);
            return resultLayer;
        }

        /// <summary>
        /// 获取矢量图层的所有要素 
        /// </summary>
        /// <param name="layerPaths"></param>
        /// <returns></returns>
        public static List<FeatureInfo> GetVectorLayerFeatures(List<LayerInfo> layerPaths)
        {
            // Unlike UnionVectorLayers, a layer name the source lacks is skipped without an error.
            // Features of all sources go into one list in input order.
            Ogr.RegisterAll();
            Gdal.AllRegister();
            Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
            Gdal.SetConfigOption("SHAPE_ENCODING", "UTF-8");      
            List<FeatureInfo> fs = new List<FeatureInfo>();
            foreach (var item in layerPaths)
            {
                var datasource = Ogr.Open(item.LayerSourcePath, 0);
                Layer layer=null;
                if (string.IsNullOrEmpty(item.LayerName))
                {
                    layer=datasource.GetLayerByIndex(0);
                }
                else
                {
                    layer=datasource.GetLayerByName(item.LayerName);
                }
                if (layer != null)
                    fs.AddRange(GetLayerFeatures(layer));


            }

            return fs;
        }

        static List<FeatureInfo> GetLayerFeatures(  Layer layer)
        {
            List<FeatureInfo> features = new List<FeatureInfo>();

            // This first read only tests whether the layer is empty. ResetReading then rewinds it,
            // so the loop below starts again at the first feature.
            Feature feature = layer.GetNextFeature();
            if (feature == null) return features;
            layer.ResetReading();
            // A negative index means the field is missing, and Code or Name is then left unset.
            int nameIndex = layer.FindFieldIndex("XIJXZQMC", 0);//面的名称对应列
            int codeIndex=layer.FindFieldIndex("XIJXZQDM", 0);//面的编码对应列
            while ((feature = layer.GetNextFeature()) != null)
            {
                FeatureInfo featureInfo = new FeatureInfo();
                if (codeIndex >= 0)
                {
                    featureInfo.Code = feature.GetFieldAsString("XIJXZQDM");
                }
                if (nameIndex >= 0)
                {
                    featureInfo.Name = feature.GetFieldAsString("XIJXZQMC");
                }
                // Shape holds the OGR feature object itself.
                featureInfo.Shape = feature;
                features.Add(featureInfo);
            }

            return features;
        }
        /// <summary>
        /// 矢量要素生成图层
        /// </summary>
        /// <param name="featureInfo"></param>
        /// <returns></returns>
        public static Layer CreateVectorLayer(FeatureInfo featureInfo)
        {
            // Builds a memory polygon layer holding the single feature featureInfo.Shape. The
            // layer has no attribute fields of its own.
            Layer resultLayer = null;
            Driver v_driver = Ogr.GetDriverByName("Memory");
            DataSource v_ds = v_driver.CreateDataSource("", null);
            resultLayer = v_ds.CreateLayer("", null, wkbGeometryType.wkbPolygon, null);
            resultLayer.CreateFeature(featureInfo.Shape);
            return resultLayer;
        }


        /// <summary>
        /// The same driver registration and UTF-8 options the other entry points run.
        /// GetTileInfosByLayer does not register drivers itself.
        /// </summary>
        public static void RegisterAllGdal()
        {
            Ogr.RegisterAll();
            Gdal.AllRegister();
            Gdal.SetConfigOption("GDAL_FILENAME_IS_UTF8", "YES");
            Gdal.SetConfigOption("SHAPE_ENCODING", "UTF-8");
        }

        /// <summary>
        /// Returns one TileInfo per feature that has a geometry, with level, row and column all 0.
        /// Its Bound is the envelope of that geometry buffered by distance. Example: a point at
        /// (500, 500) with distance 100 gives a bound from (400, 400) to (600, 600).
        /// </summary>
        public static List< TileInfo> GetTileInfosByLayer(LayerInfo layerInfo,double distance=100)
        {
            DataSource datasource= null;
            Layer layer = null;
            try
            {
            List<TileInfo> tiles = new List<TileInfo>();

             datasource = Ogr.Open(layerInfo.LayerSourcePath, 0);             
                if (string.IsNullOrEmpty(layerInfo.LayerName))
                    layer = datasource.GetLayerByIndex(0);
                else
                    layer = datasource.GetLayerByName(layerInfo.LayerName);
                Feature feature = null;
                // A fresh Envelope is used for each feature, and the used one is disposed.
                OSGeo.OGR.Envelope ogrEnvelope =new OSGeo.OGR.Envelope();
                while ((feature = layer.GetNextFeature()) != null)
                {
                    Geometry geometry = feature.GetGeometryRef();
                    // A feature without geometry has no extent and gives no tile.
                    if (geometry == null) continue;
                    geometry = geometry.Buffer(distance, 30);
                    geometry.GetEnvelope(ogrEnvelope);
                    if (ogrEnvelope == null) continue;
                    Envelope envelope = new Envelope() { XMin = ogrEnvelope.MinX, YMin = ogrEnvelope.MinY, XMax = ogrEnvelope.MaxX, YMax = ogrEnvelope.MaxY };
                    tiles.Add(new TileInfo(envelope, 0, 0, 0));
                    ogrEnvelope.Dispose();
                    ogrEnvelope = new OSGeo.OGR.Envelope();
                }
                return tiles;
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (datasource != null) 
                {
                    datasource.Dispose();
                }
                if (layer != null) 
                { 
                layer.Dispose();
                }
            }
        }
    }


}
