/*
 * Plain serializable data holders with public fields and no behaviour: a feature collection whose
 * features each pair a geometry with motion properties, a separate metadata record type with a
 * list wrapper, and a snapshot bundling one location collection with a metadata array.
 */
using System;

namespace Selronor.Demo
{
    [Serializable]
    public sealed class AisLocations
    {
        public string type;
        public AisFeature[] features;
    }

    [Serializable]
    public sealed class AisFeature
    {
        public AisGeometry geometry;
        public AisProperties properties;
    }

    [Serializable]
    public sealed class AisGeometry
    {
        public string type;
        /// <summary>
        /// The type does not fix the array length, so check it before indexing.
        /// </summary>
        public double[] coordinates;
    }

    [Serializable]
    public sealed class AisProperties
    {
        public int mmsi;
        public int navStat;
        public int heading;
        public double sog;
        public double cog;
        public long timestampExternal;
    }

    [Serializable]
    public sealed class AisMetadata
    {
        public int mmsi;
        public int shipType;
        public int referencePointA;
        public int referencePointB;
        public int referencePointC;
        public int referencePointD;
        public int draught;
        public string name;
        public string callSign;
        public string destination;
        public long timestamp;
    }

    [Serializable]
    public sealed class AisMetadataList
    {
        public AisMetadata[] vessels;
    }

    [Serializable]
    public sealed class AisSnapshot
    {
        public AisLocations locations;
        /// <summary>
        /// Kept apart from the locations; mmsi is the only field these entries share with feature
        /// properties.
        /// </summary>
        public AisMetadata[] vessels;
    }
}
