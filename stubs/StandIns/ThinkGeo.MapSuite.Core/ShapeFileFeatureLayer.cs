// Stand-in for the absent ThinkGeo Map Suite library, handing its geometry to NetTopologySuite:
// reads Esri shapefiles with NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>A shape read from a shapefile record.</summary>
    public class Feature
    {
        private readonly BaseShape shape;
        private readonly WellKnownType wellKnownType;

        internal Feature(BaseShape shape, WellKnownType wellKnownType)
        {
            this.shape = shape;
            this.wellKnownType = wellKnownType;
        }

        public WellKnownType GetWellKnownType()
        {
            return wellKnownType;
        }

        public BaseShape GetShape()
        {
            return shape;
        }
    }

    /// <summary>The features of an open layer.</summary>
    public class FeatureSource
    {
        internal List<Feature> Features { get; set; }

        internal FeatureSource()
        {
        }

        /// <summary>Every feature of the layer (no attribute columns are read).</summary>
        public Collection<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            if (Features == null)
            {
                throw new InvalidOperationException("The layer is not open.");
            }

            return new Collection<Feature>(new List<Feature>(Features));
        }
    }

    /// <summary>
    /// A layer over an Esri shapefile. Open reads the .shp file: each polygon record becomes a
    /// Multipolygon feature, each polyline record a Multiline feature; records of other types and
    /// null records give no feature. A record's Id (on the shape and each of its polygons) is its
    /// 1-based record number, as the .shp file counts records, written as a string.
    /// </summary>
    public class ShapeFileFeatureLayer
    {
        private readonly string shapePathFilename;

        public ShapeFileFeatureLayer(string shapePathFilename)
        {
            this.shapePathFilename = shapePathFilename;
            FeatureSource = new FeatureSource();
        }

        /// <summary>Kept for the callers; the stand-in reads every record in one pass and uses no index.</summary>
        public bool RequireIndex { get; set; }

        public FeatureSource FeatureSource { get; }

        public void Open()
        {
            var features = new List<Feature>();
            int recordNumber = 0;
            foreach (Geometry geometry in Shapefile.ReadAllGeometries(shapePathFilename))
            {
                // Null records come as empty geometries; they still count in the numbering.
                recordNumber++;
                string id = recordNumber.ToString();
                if (geometry.IsEmpty)
                {
                    continue;
                }

                if (geometry is Polygon || geometry is MultiPolygon)
                {
                    MultipolygonShape shape = Nts.ToMultipolygon(geometry, id);
                    shape.Id = id;
                    features.Add(new Feature(shape, WellKnownType.Multipolygon));
                }
                else if (geometry is LineString || geometry is MultiLineString)
                {
                    MultilineShape shape = Nts.ToMultiline(geometry);
                    shape.Id = id;
                    features.Add(new Feature(shape, WellKnownType.Multiline));
                }
            }

            FeatureSource.Features = features;
        }

        public void Close()
        {
            FeatureSource.Features = null;
        }

        /// <summary>The shape type in the file's header (Z and M variants fold into the plain type; MultiPatch gives Null).</summary>
        public ShapeFileType GetShapeFileType()
        {
            ShapeType type = Shapefile.GetShapeType(shapePathFilename);
            if (type.IsPoint())
            {
                return ShapeFileType.Point;
            }

            if (type.IsMultiPoint())
            {
                return ShapeFileType.Multipoint;
            }

            if (type.IsPolyLine())
            {
                return ShapeFileType.Polyline;
            }

            return type.IsPolygon() ? ShapeFileType.Polygon : ShapeFileType.Null;
        }
    }
}
