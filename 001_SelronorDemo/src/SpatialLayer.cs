namespace Selronor.Demo {
	/// <summary>
	/// Size in metres of the smallest feature of each land layer, passed to
	/// SpatialMapPresentation.Add as its detail size: a chunk is hidden once that size covers
	/// less than .35 of a pixel. Roads use the default road width of EngineeredRoads, vegetation
	/// the smallest mound diameter of VegetationAbstraction, buildings a small house; terrain is
	/// never hidden.
	/// </summary>
	public static class SpatialLayer {
		public const float Roads=6f, Vegetation=10f, Buildings=8f, Land=0f;
	}
}
