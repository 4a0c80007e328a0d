/*
 * Tests UnionVector with the two squares of boundary.shp and the layers of layers.mdb. It covers
 * merging and buffering layers into one boundary, unioning geometries, features with their name
 * and code, and one buffered tile for each feature. Extent asserts that a layer holds exactly one
 * feature and returns that feature's envelope, so each check on it also checks that the result was
 * merged into one feature.
 */
using System.Collections.Generic;
using System.Linq;
using OSGeo.OGR;
using Xunit;

namespace Raster2KOTiles.Tests
{
    public class UnionVectorTests
    {
        static readonly LayerInfo Boundary = new LayerInfo { LayerSourcePath = TestData.File("boundary.shp") };

        static OSGeo.OGR.Envelope Extent(Layer layer)
        {
            // ResetReading starts from the first feature, even if the layer was read before; the
            // second read must be null.
            layer.ResetReading();
            var feature = layer.GetNextFeature();
            Assert.Null(layer.GetNextFeature());
            var envelope = new OSGeo.OGR.Envelope();
            feature.GetGeometryRef().GetEnvelope(envelope);
            return envelope;
        }

        static List<Geometry> Geometries(LayerInfo layerInfo)
        {
            return UnionVector.GetVectorLayerFeatures(new List<LayerInfo> { layerInfo }).Select(f => f.Shape.GetGeometryRef()).ToList();
        }

        [Fact]
        public void LayersAreMergedAndBufferedIntoOneBoundary()
        {
            // The two squares of boundary.shp span 500200..501900 x 3998200..3999800.
            var merged = Extent(UnionVector.UnionVectorLayers(new List<LayerInfo> { Boundary }, 50));
            // A buffer of 50 widens each side: 500200 - 50 = 500150 and 3999800 + 50 = 3999850.
            Assert.Equal(new[] { 500150.0, 501950, 3998150, 3999850 }, new[] { merged.MinX, merged.MaxX, merged.MinY, merged.MaxY });

            // An mdb layer by its name; a source with no layer name gives its first layer.
            var roads = new LayerInfo { LayerSourcePath = TestData.File("layers.mdb"), LayerName = "roads" };
            var fromMdb = Extent(UnionVector.UnionVectorLayers(new List<LayerInfo> { roads }, 0.5));
            // Buffered coordinates are compared to six decimal places, since a buffer of 0.5 gives
            // floating-point results.
            Assert.Equal(501499.5, fromMdb.MinX, 6);
            var first = Extent(UnionVector.UnionVectorLayers(new List<LayerInfo> { new LayerInfo { LayerSourcePath = roads.LayerSourcePath } }, 0.5));
            Assert.Equal(500199.5, first.MinX, 6);
        }

        [Fact]
        public void GeometriesAreUnionedAndBufferedIntoALayer()
        {
            var geometries = Geometries(Boundary);
            // A null on either side returns the other geometry itself, not a copy.
            Assert.Same(geometries[0], UnionVector.UnionGeometry(null, geometries[0]));
            Assert.Same(geometries[0], UnionVector.UnionGeometry(geometries[0], null));
            var envelope = new OSGeo.OGR.Envelope();
            UnionVector.UnionGeometry(geometries[0], geometries[1]).GetEnvelope(envelope);
            Assert.Equal(501900, envelope.MaxX);

            // The layer's feature reaches X 500100, 100 below the squares' 500200.
            Assert.Equal(500100, Extent(UnionVector.CreateLayer(geometries)).MinX);
            // An empty geometry list gives no layer.
            Assert.Null(UnionVector.CreateLayer(new List<Geometry>()));
        }

        [Fact]
        public void FeaturesCarryTheirNameAndCode()
        {
            var features = UnionVector.GetVectorLayerFeatures(new List<LayerInfo> { Boundary });
            // Features come back in the order East, West, each with its name and code.
            Assert.Equal(new[] { "East/110105", "West/110106" }, features.Select(f => f.Name + "/" + f.Code));

            var layer = UnionVector.CreateVectorLayer(features[1]);
            Assert.Equal(501500, Extent(layer).MinX);
        }

        [Fact]
        public void EachFeatureGivesOneBufferedTile()
        {
            // GDAL and OGR drivers are registered before the tile infos are read.
            UnionVector.RegisterAllGdal();
            var tiles = UnionVector.GetTileInfosByLayer(Boundary, 10);
            // Each bound is a square's extent grown by 10, for example 500200..500600 x
            // 3999400..3999800 becomes 500190..500610 x 3999390..3999810.
            Assert.Equal(new[] { "500190,3999390,500610,3999810", "501490,3998190,501910,3998610" },
                tiles.Select(t => string.Join(",", t.Bound.XMin, t.Bound.YMin, t.Bound.XMax, t.Bound.YMax)));
            Assert.All(tiles, t => Assert.Equal(0, t.Level + t.Row + t.Column));
        }
    }
}
