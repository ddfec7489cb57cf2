/*
 * Serializable data holders for a chart scene: points, typed paths, seabed depth vertices, named
 * features, and one container that gathers grid sizes, depth and visibility arrays, a seabed mesh,
 * start and goal points, paths and features. ChartPoint turns its x and z into a core Point.
 */
using System;
namespace Selronor.Demo {
/// <summary>
/// Point builds a new Selronor.Core.Point from x and z on every access, so edits to x or z show up
/// in the next read.
/// </summary>
[Serializable] public sealed class ChartPoint { public float x; public float z; public Selronor.Core.Point Point=>new Selronor.Core.Point(x,z); }
[Serializable] public sealed class ChartPath { public string kind; public float depth; public float boundarySide; public int featureIndex; public ChartPoint[] points; }
[Serializable] public sealed class ChartDepthVertex { public float x; public float z; public float depth; public bool shoreline; public bool contour; }
[Serializable] public sealed class ChartFeature { public string kind; public string name; public string attributes; public string geometryWkt; public float x; public float z; public float depth; public bool hasDepth; }
/// <summary>
/// All members are public fields on [Serializable] classes, which is the shape Unity's field-based
/// serialization fills.
/// </summary>
[Serializable] public sealed class NoaaChartData { public string cell, title, metadata, edition, update; public int width, height, soundingDatum; public double cellSize, originLat, originLon, shiftX, shiftZ; public double[] navDepths, visualDepths; public bool[] visibleCells; public ChartDepthVertex[] seabedVertices; public int[] seabedTriangles; public ChartPoint[] starts, goals; public ChartPath[] paths; public ChartFeature[] features; }
}
