/*
 * Serializable data classes that nest a bundle of layers, each layer holding features, and each
 * feature holding points, paths, lights, leading lines and optional fairway mesh data. They hold
 * public fields only and have no methods, so any parsing, checking or defaulting happens in
 * whatever code fills or reads them.
 */
using UnityEngine;

namespace Selronor.Demo
{
    [System.Serializable]
    public sealed class WaterwayBundle
    {
        public string source;
        public string licence;
        /// <summary>
        /// Both timestamps are kept as raw strings; nothing here parses or compares them.
        /// </summary>
        public string preparedUtc;
        public string sourceUtc;
        public WaterwayDataset[] layers;
    }

    [System.Serializable]
    public sealed class WaterwayDataset
    {
        public string key;
        public string label;
        public WaterwayFeature[] features;
    }

    [System.Serializable]
    public sealed class WaterwayFeature
    {
        public string id;
        public string name;
        public string type;
        public string attributes;
        public string summary;
        public string daymark;
        public string geometryType;
        public string aidNumber;
        public string aisKind;
        /// <summary>
        /// The light flag and the lights array are separate fields, and nothing in these classes
        /// keeps them consistent.
        /// </summary>
        public bool light;
        public bool topmark;
        public int navigationKind;
        public int buoyShape;
        public MarineLight[] lights;
        public LeadingLine[] leadingLines;
        public WaterwayPoint[] points;
        public WaterwayPath[] paths;
        public FairwayChartData fairway;
        public WaterwayPoint boundaryAnchor;
    }

    [System.Serializable]
    public sealed class LeadingLine
    {
        public string id;
        public string front;
        public string middle;
        public string back;
        public float bearing;
    }

    [System.Serializable]
    public sealed class WaterwayPath
    {
        public WaterwayPoint[] points;
        public float boundarySide;
    }

    [System.Serializable]
    public sealed class WaterwayPoint
    {
        /// <summary>
        /// Coordinates use double, unlike the float fields elsewhere in these classes.
        /// </summary>
        public double lat;
        public double lon;
    }

    [System.Serializable]
    public sealed class FairwayChartData
    {
        public int classification;
        public float designDraft;
        public bool hasDepth;
        public bool approved;
        public bool estimated;
        public bool verifiedArea;
        public string routeId;
        public string reference;
        public string classificationSource;
        /// <summary>
        /// The vertices and triangles arrays are stored independently, and nothing here checks that
        /// their lengths or entries match.
        /// </summary>
        public WaterwayPoint[] vertices;
        public int[] triangles;
    }
}
