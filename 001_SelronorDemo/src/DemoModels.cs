/*
 * Plain serializable data holders with only public fields and no logic: a coast built from paths
 * of latitude/longitude points, and a record of an origin, X/Z bounds, spacings and counts.
 */
using System;

namespace Selronor.Demo
{
    [Serializable]
    public sealed class AisCoastPoint
    {
        public double lat;
        public double lon;
    }

    [Serializable]
    public sealed class AisCoastPath
    {
        /// <summary>
        /// Nothing here checks that the array is non-null or non-empty.
        /// </summary>
        public AisCoastPoint[] points;
    }

    [Serializable]
    public sealed class AisCoast
    {
        public AisCoastPath[] paths;
    }

    [Serializable]
    public sealed class KotkaInfo
    {
        public string cell;
        public string title;
        public double originLat;
        public double originLon;
        public float minX;
        public float maxX;
        public float minZ;
        public float maxZ;
        public int sourceSpacing;
        public int displaySpacing;
        public int farDisplaySpacing;
        public int demTileCount;
        public int roadCount;
        public int bridgeCount;
        public int undergroundCount;
    }
}
