using System;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Preprocessed source data for one chart.</summary>
    [Serializable]
    public sealed class ChartPackage
    {
        public int version = 1;
        public double originLat, originLon;
        public string title;
        public EncData data;
        public WorldMesh land;
        public LandChartData graphicalWater;
        public float minX, maxX, minZ, maxZ;
    }

    /// <summary>Display extent of a chart package, including vertical extent (m).</summary>
    [Serializable]
    public sealed class ChartCatalogue
    {
        /// <summary>
        /// Plan bounds share units with ChartPackage's minX..maxZ.
        /// </summary>
        public string id, title;
        public EncCell[] cells;
        /// <summary>Plan extent of the display data.</summary>
        public float minX, maxX, minZ, maxZ;
        public bool retail;
        /// <summary>Vertical extent of the display data.</summary>
        public float minY = -3000f, maxY = 1000f;
    }
}
