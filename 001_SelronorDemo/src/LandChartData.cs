/*
 * Plain serializable classes with public fields make up one land chart record: a terrain mesh of
 * vertices and triangle indices, and beside it objects that carry their own vertex and triangle
 * arrays, paths as point lists, vegetation points, counted land cover classes and water surfaces.
 * The classes hold data only and have no behaviour. Public fields on Serializable classes are what
 * field-based serializers such as Unity's JsonUtility read and fill.
 */
using System;

namespace Selronor.Demo
{
    [Serializable] public sealed class LandVertex { public float x; public float z; public float elevation; public int landCover; }
    [Serializable] public sealed class LandObject
    { public string kind; public string id; public string name; public string source;
        public string attributes; public float height; public float baseElevation;
        public bool heightEstimated; public bool hasBaseElevation;
        public LandVertex[] vertices; public int[] triangles; }
    [Serializable] public sealed class LandPath
    { public string kind; public string name; public string id; public string source;
        public string attributes; public float width; public bool widthEstimated;
        public bool elevated; public bool tunnel;
        public LandVertex[] points; }
    [Serializable] public sealed class LandVegetation { public float x; public float z; public float elevation; public float height; public int landCover; }
    [Serializable] public sealed class LandCoverClass { public int code; public int samples; public string label; }
    [Serializable] public sealed class WaterSurface { public string kind; public string id; public string heightPolicy; public int firstIndex; public int indexCount; public float minHeight; public float maxHeight; public float x; public float z; }
    [Serializable]
    public sealed class LandChartData
    { public string cell; public string elevationSource; public string landCoverSource;
        /// <summary>
        /// buildingCount is a stored value of its own and is not computed from the objects array.
        /// </summary>
        public string attribution; public int buildingCount; public LandVertex[] vertices; public int[] triangles;
        public LandObject[] objects; public LandPath[] paths;
        public LandVegetation[] vegetation;
        public LandCoverClass[] landCoverClasses;
        public WaterSurface[] waterSurfaces; }
}
