/*
 * Declares the shared value types for the map demo: a weather snapshot struct, menu and
 * route-preference choices, and enums that classify chart hazards, boundaries and cultural
 * features. RouteProblem and ZoomClass are bit flags, so several values combine into one field.
 */
using UnityEngine;
using Selronor.Core;
namespace Selronor.Demo {
	public struct AtmosphereState {
		public float Visibility,Rain,Cloud,Humidity;
		/// <summary>
		/// Only Visibility and Rain have a Known flag telling whether their value was supplied;
		/// Cloud and Humidity carry none.
		/// </summary>
		public bool VisibilityKnown,RainKnown;
	}
	public enum NavigationMenuPage { Map, Routes, Vessel, Traffic, Weather, Search, Settings }
	public enum RoutePreference { PreferFairways, AvoidFairways, FollowShore, Direct, Calmest, Islands }
	/// <summary>
	/// Each value is a distinct power of two, so problems OR together and None (0) means no problem
	/// bit is set.
	/// </summary>
	[System.Flags] public enum RouteProblem { None=0, Coverage=1, Land=2, Depth=4, Hazard=8, Restriction=16,
		Bridge=32, Clearance=64, Turn=128, Unverified=256 }
	/// <summary>
	/// Always is 0 and holds no bit, so it stands for an empty mask rather than a class that can be
	/// combined.
	/// </summary>
	[System.Flags]
	public enum ZoomClass { Always=0, Rocks=1, Wrecks=2, Cables=4, Soundings=8, Seabed=16,
		DepthContours=32, LandContours=64, Aids=128, Lights=256, Sectors=512, Fairways=1024,
		Limits=2048, Landmarks=4096, Roads=8192, Buildings=16384 }
	public enum ChartHazardKind { Unknown=0, RockAbove=1, RockAwash=2, RockUnder=3, Islet=4,
		VisibleWreck=5, KnownWreck=6, SafeWreck=7, DangerWreck=8, KnownObstruction=9,
		UnknownObstruction=10, SubmergedPile=11, Foul=12, CoversRock=13,
		UnclassifiedWreck=14, AbovePile=15 }
	/// <summary>
	/// None is -1 so that 0 remains LandBorder; ChartCulturalKind below follows the same pattern.
	/// </summary>
	public enum ChartBoundaryKind { None=-1, LandBorder=0, MaritimeBorder=1, NatureReserve=2,
		MagneticAnomaly=3, Baseline=4, TerritorialLimit=5, FiringArea=6, RestrictedArea=7,
		Anchorage=8 }
	public enum ChartCulturalKind { None=-1, Pilot=0, Border=1, Coastguard=2, Customs=3,
		Wind=4, RadioMast=5, Tower=6, WaterTower=7, Mast=8, Cable=9, Pipeline=10,
		Ferry=11, CableFerry=12, IceFerry=13, UnknownFerry=14 }
}
