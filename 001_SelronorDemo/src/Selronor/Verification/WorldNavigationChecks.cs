/*
 * Runs a fixed sequence of self-checks over the demo's navigation code and returns how many
 * passed. The first failing check throws an exception naming it, and no later check runs. The
 * checks cover the coordinate round trip, viewport splits, AIS history and metadata ordering,
 * trail smoothing, the camera and annotation heights over a seabed, and the vessel mesh size.
 * SetLand installs static land geometry that the camera and annotation checks then read, so the
 * order of those lines matters.
 */
using System;
using UnityEngine;
using Selronor.Core;
namespace Selronor.Verification {
	public static class WorldNavigationChecks {
		public static int Run() {
			// The counter rises only after a passing check, so a normal return equals the number
			// of Check calls.
			var checks=0; Action<bool,string> Check=(value,name)=>{ if(!value) throw new Exception("World workspace: "+name); checks++; };
			var world=Selronor.Demo.WorldNavigation.World(60.4664,26.9458); var geographic=Selronor.Demo.WorldNavigation.Geographic(world);
			Check(Math.Abs(geographic.x-60.4664)<0.00001 && Math.Abs(geographic.y-26.9458)<0.00001,"world coordinates round trip");
			// The (0,0) and (1,1) splits collapse some viewports to zero size, and those must stay
			// nonnegative while the four areas still sum to 1.
			foreach(var split in new[]{new Vector2(.5f,.5f),new Vector2(.1f,.8f),new Vector2(1,1),new Vector2(0,0)}) { float area=0;
				for(var i=0;i<4;i++){ var r=Selronor.Demo.MapViewportRig.ViewRect(i,split); Check(r.width>=0 && r.height>=0,"nonnegative viewport"); area+=r.width*r.height; }
				Check(Math.Abs(area-1)<.00001,"viewports cover screen without overlap"); }
			Check(Selronor.Demo.MapViewportRig.ViewRect(0,Vector2.one)==new Rect(0,0,1,1),"lower right splitter maximizes upper left viewport");
			// This sends 150 fixes one second apart, and the history keeps 128 of them, so the
			// oldest 22 drop and the first kept time is start+22000.
			var traffic=new AisTraffic(); long start=1791780000000; for(var i=0;i<150;i++) traffic.UpdatePosition(230123456,60+i*.00001,27,start+i*1000,start+150000,10,90,80,0);
			var target=traffic.Find(230123456); Check(target.History.Count==128 && target.History[0].TimeMs==start+22000,"observed history is bounded and ordered");
			traffic.UpdatePosition(target.Mmsi,60,27,target.PositionTimeMs,start+150000,10,90,80,0); Check(target.History.Count==128,"duplicate observation does not grow history");
			// The second update has the older time start, so its Length 10 and Name "old" must be
			// ignored.
			traffic.UpdateMetadata(target.Mmsi,"new","","",70,120,20,6,start+1000); traffic.UpdateMetadata(target.Mmsi,"old","","",70,10,3,1,start);
			Check(target.Length==120 && target.Name=="new","older metadata cannot resize vessel");
			// Two segments give 17 points, with the real fixes at indices 0, 8 and 16 and eight
			// steps per segment.
			var path=new[]{Vector3.zero,new Vector3(100,0,0),new Vector3(100,0,100)}; var smooth=Selronor.Demo.ObservedTrail.Smooth(path); Check(smooth.Length==17 && smooth[0]==path[0] && smooth[8]==path[1] && smooth[16]==path[2],"smooth trail passes through actual fixes"); Check(smooth[7].z!=0 && smooth[9].x!=100,"corner uses curved display interpolation");
			new Selronor.Demo.SeabedDisplay.Surface().Samples=new Vector3[0];
			// The triangle is at elevation -30 and spans the origin, giving the seabed below later
			// queries at (0,0).
			Selronor.Demo.ChartAnnotationSurface.SetLand(new Selronor.Demo.LandSurfaceGeometry(new[]{new Selronor.Demo.LandVertex{x=-100,z=-100,elevation=-30},new Selronor.Demo.LandVertex{x=100,z=-100,elevation=-30},new Selronor.Demo.LandVertex{x=0,z=100,elevation=-30}},new[]{0,2,1},1,false));
			// A point 100 below is raised to the seabed at -30 plus Clearance, not to the water
			// level.
			Check(Selronor.Demo.SurfaceCamera.Constrain(new Vector3(0,-100,0)).y==-30+Selronor.Demo.SurfaceCamera.Clearance,"camera stops at seabed, not water level");
			Vector3 center; Check(Selronor.Demo.SurfaceCamera.Raycast(new Ray(new Vector3(0,20,0),Vector3.down),out center,120000000) && Math.Abs(center.y+30)<.001,"zoom anchor intersects bottom relief");
			float anchored; Check(Selronor.Demo.ChartAnnotationSurface.TryHeight(0,0,out anchored) && Math.Abs(anchored+30)<.001,"cached annotation height preserves source height");
			// Clearing the land with null must make TryHeight fail, which shows it does not answer
			// from a stale cache.
			Selronor.Demo.ChartAnnotationSurface.SetLand(null); Check(!Selronor.Demo.ChartAnnotationSurface.TryHeight(0,0,out anchored),"annotation height cache invalidates when source surface changes");
			// Configure(120,20,6) is checked as a mesh 120 long on z, 20 wide on x, and reaching 6
			// below y=0.
			var vesselObject=new GameObject("Hull dimensions check"); var vessel=vesselObject.AddComponent<Selronor.Demo.VesselGraphic>(); vessel.Configure(120,20,6,UnityEngine.Color.green); var bounds=vesselObject.GetComponent<MeshFilter>().sharedMesh.bounds;
			Check(Math.Abs(bounds.size.z-120)<.001 && Math.Abs(bounds.size.x-20)<.001 && Math.Abs(bounds.min.y+6)<.001,"vessel dimensions and submerged draft in metres"); Check(vesselObject.GetComponent<MeshRenderer>().sharedMaterial!=null,"hull material assigned to renderer"); UnityEngine.Object.DestroyImmediate(vesselObject);
			// Shader.Find returns null when the shader is not available to the build.
			Check(Shader.Find("Selronor/Dimensioned vessel")!=null,"dimensioned vessel shader exists"); return checks; }
	}
}
