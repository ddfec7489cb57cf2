/*
 * Plain serializable containers: a layer record with its source details and an array of feature
 * records, each holding its own LandVertex points.
 */
using System;

namespace Selronor.Demo
{
    [Serializable]
    public sealed class TopographicFeature
    {
        public string kind;
        public string id;
        public string name;
        public string attributes;
        public float level;
        /// <summary>
        /// A float field cannot be null, so this flag separately marks whether level holds a value.
        /// </summary>
        public bool hasLevel;
        public LandVertex[] points;
    }

    /// <summary>
    /// Serializable topographic layer: its source description and features.
    /// </summary>
    [Serializable]
    public sealed class TopographicData
    {
        public string source;
        public string sourceHeightUnit;
        public TopographicFeature[] features;
    }
}
