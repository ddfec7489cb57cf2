/*
 * Plain serializable field holders with no behaviour of their own. EncData groups arrays of
 * EncCell and EncFeature records with chart paths, seabed depth vertices, an int triangle array
 * and routing data. The [Serializable] attribute and public fields let Unity's serializer read and
 * write these types.
 */
using System;
using UnityEngine;

namespace Selronor.Demo {

[Serializable]
public sealed class EncCell
{
    public string cell;
    public string edition;
    public string update;
    public string date;
    public int scale;
    public int datum;
    public int horizontalDatum;
    public int verticalDatum;
    public int depthUnit;
    public bool accepted;
    public string[] warnings;
}

[Serializable]
public sealed class EncFeature
{
    public string cell;
    public string kind;
    public string name;
    public string attributes;
    public float x, z, depth;
    public double latitude, longitude;
    public bool hasDepth;
    public bool displayed;
    public bool isPoint;
    public bool hasGeoPosition;
}

[Serializable]
public sealed class EncData
{
    public EncCell[] cells;
    public EncFeature[] features;
    public ChartPath[] paths;
    public ChartDepthVertex[] seabedVertices;
    public int[] seabedTriangles;
    public EncRoutingData routing;
}
}
