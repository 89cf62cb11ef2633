/*
 * Reads a mesh bathymetry file, rejects it unless its item is bathymetry, and keeps each node as a
 * point mapped to its Z. GetZValue returns the Z of the nearest node for points inside the nodes'
 * bounding box and the delete value outside it, caching each answer by its exact x and y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS.mesh;
using ThinkGeo.MapSuite.Core;
using LANNOLOR.Generic.MikeZero.DFS;

namespace LANNOLOR.FloodMapping.Engine
{
    public class MeshBathymetry : IBathymetryHandler
    {
        public MeshBathymetry(string fileName)
        {
            MeshBathyFile = new LANNOLOR.Generic.MikeZero.DFS.mesh.MeshFile();
            MeshBathyFile.Read(fileName); //reads the properties of the meshfile
            if ((int)MeshBathyFile.EumQuantity.Item != (int)DfsBathyItems.ItemInfo)
                throw new Exception("Wrong bathymetry file: the mesh file should contain Bathymetry item");
            BathyValues = new Dictionary<KeyValuePair<double, double>, float>();
            MeshPoints = new MultipointShape();
            DictPointZValue = new Dictionary<PointShape, double>();
            for (int i = 0; i < MeshBathyFile.X.Count(); i++)
            {
                PointShape pt = new PointShape(MeshBathyFile.X[i], MeshBathyFile.Y[i]);
                MeshPoints.Points.Add(pt);
                DictPointZValue.Add(pt, MeshBathyFile.Z[i]);
            }
            // The box is the only inside test, so a point inside the box but outside the mesh
            // still takes its nearest node's Z.
            MeshBoundary = MeshPoints.GetBoundingBox();
        }

        #region Property
        /// <summary>
        /// Returned by GetBathyDeleteValue and used as the Z for points outside the box.
        /// </summary>
        protected const float DeleteValueFloat = 1E-35f;
        public MeshFile MeshBathyFile { get; set; }
        public MultipointShape MeshPoints { get; set; }
        public Dictionary<PointShape, double> DictPointZValue { get; set; }
        public RectangleShape MeshBoundary { get; set; }
        public Dictionary<KeyValuePair<double, double>, float> BathyValues { get; set; }
        #endregion
        public float GetZValue(double x, double y)
        {
            KeyValuePair<double, double> pair = new KeyValuePair<double, double>(x, y);
            if (BathyValues.ContainsKey(pair))
                return BathyValues[pair];
            PointShape pt = new PointShape(x, y);
            float fValue = DeleteValueFloat; //default to be the invalid value
            if (pt.IsWithin(MeshBoundary))
            {
                PointShape pointToCompare = null;
                double minDist = double.MaxValue;
                foreach (PointShape point in MeshPoints.Points)
                {
                    // Squared distance keeps the same order as true distance without a square
                    // root; a node at (3,4) from the point gives 25. Strict "<" keeps the first
                    // node on ties.
                    double dist = (point.X - pt.X) * (point.X - pt.X)
                                + (point.Y - pt.Y) * (point.Y - pt.Y);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        pointToCompare = point;
                    }
                }
                if(pointToCompare != null)
                    fValue = (float)DictPointZValue[pointToCompare];
            }
            // Delete values are cached too, so outside points skip the box test on later calls.
            BathyValues.Add(pair, fValue);
            return fValue;
        }

        public float GetBathyDeleteValue()
        {
            return DeleteValueFloat;
        }
    }
}
