/*
 * Runs a self-test of the road-lighting, glow-mesh, atmosphere and lighthouse-optics code, using
 * small hand-built road sections, the bundled "RoadLighting" resource and literal JSON. Each case
 * calls the model under test and passes a condition with a label to one shared checker. The first
 * false condition throws, so no later case runs. If every case passes, the number of checks is
 * returned.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
	public static class AtmosphereLightingChecks
	{
		public static int Run()
		{
			int n=0;
			// Check counts passes in the captured n, so the value returned is the number of
			// assertions that held; a failure throws an exception whose message carries the label.
			System.Action<bool,string> Check=delegate(bool b,string s){ if(!b) throw new System.Exception("Atmosphere / road lighting: "+s); n++; };
			LitRoadSection r=TestSection(true,false);
			List<EstimatedRoadLamp> l=RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},null,true);
			// The 120 m urban test section gives five lamps at the source elevation of 3, not at
			// terrain height, because no height sampler is passed.
			Check(l.Count==5 && l.All(p=>p.Height==8f&&p.Position.y==3f),"urban spacing and source elevation");
			// The section's centreline is z=0, so every lamp at z=4 means a single offset side.
			Check(l.All(p=>p.Position.z==4f),"small road one assumed side");
			r=TestSection(false,false);
			Check(RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},null,true).Count==3,"other roads 50 metre spacing");
			r=TestSection(false,true);
			l=RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},null,true);
			// A motorway gives lamps on both sides of the centreline, three per side.
			Check(l.Count==6&&l.All(p=>p.Height==15f)&&l.Any(p=>p.Position.z<0)&&l.Any(p=>p.Position.z>0),"motorway centreline both sides 15 metres");
			r.tunnel=true;
			// Setting the tunnel flag on that same motorway section removes all of its lamps.
			Check(RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},null,true).Count==0,"tunnels excluded");
			r=TestSection(true,false);
			r.points=new[]{new LitRoadPoint{x=0,z=0},new LitRoadPoint{x=30,z=0},new LitRoadPoint{x=30,z=70}};
			l=RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},delegate(float x,float z){ return 7f; },true);
			// The path is 30 m along x, then 70 m along z. Five lamps with the third at z=20 means
			// spacing is measured along the path through the corner: 30 + 20 = 50 m. The sampler's
			// height of 7 replaces the lamp base.
			Check(l.Count==5&&Mathf.Abs(l[2].Position.z-20f)<.01f&&l.All(p=>p.Position.y==7f),"spacing continuous around polyline bend and DEM fallback");
			r=TestSection(true,false);
			// TestSection gives both copies the id "a", so passing the same section twice must
			// still give five lamps.
			Check(RoadLightingModel.Generate(new LitRoadData{segments=new[]{r,r}},null,true).Count==5,"duplicate sections do not double poles");
			r.startMeasure=10;l=RoadLightingModel.Generate(new LitRoadData{segments=new[]{r}},null,true);
			// With startMeasure 10 the first lamp lands at x=15, which is measure 25, not at the
			// section's start.
			Check(l[0].Position.x==15,"partial lit section keeps source measure phase");
			Check(RoadLightingModel.Generate(new LitRoadData{segments=new LitRoadSection[0]},null,true).Count==0,"no lit source no lights");
			LitRoadData real=JsonUtility.FromJson<LitRoadData>(Resources.Load<TextAsset>("RoadLighting").text);
			// These counts are pinned to the bundled resource and must change if that data is
			// regenerated.
			Check(real.segments.Count(s=>!s.assumed)==4003&&real.segments.Count(s=>s.motorway)==336,"bounded real Digiroad source counts retained");
			Check(real.segments.All(s=>s.points.Length>=2&&s.width>0),"valid source paths");
			Check(real.segments.Count(s=>s.assumed)>2000&&real.parking.Length==40,"Kotka built-up missing road sections and actual traffic-area footprints");
			Check(real.parking.All(p=>p.vertices.Length>=3&&p.triangles.Length%3==0&&p.triangles.All(i=>i>=0&&i<p.vertices.Length)&&p.lamps.Length>0),"parking topology and lamp samples valid");
			LitRoadSection assumedOnly=TestSection(true,false);assumedOnly.assumed=true;
			LitRoadData withParking=new LitRoadData{segments=new[]{assumedOnly},parking=new[]{new LitParkingArea{id="park",lamps=new[]{new LitRoadPoint{x=500,z=500}}}}};
			// The false third argument turns off assumed sections and parking lamps together.
			Check(RoadLightingModel.Generate(withParking,null,false).Count==0,"urban estimates switch removes both roads and parking");
			List<EstimatedRoadLamp> estimated=RoadLightingModel.Generate(withParking,delegate(float x,float z){return 4;},true);
			// Six lamps are the five road lamps plus the one parking lamp, which comes last and
			// takes the sampler's height of 4.
			Check(estimated.Count==6&&estimated.All(p=>p.Assumed)&&estimated.Last().Position.y==4&&estimated.Last().Height==8,"assumed points retain provenance and parking uses terrain height");
			// A flat rendered surface at elevation 12 under a source at elevation 3. The glow is
			// expected 0.25 above the rendered surface.
			LandSurfaceGeometry rendered=new LandSurfaceGeometry(new[]{new LandVertex{x=-10,z=-10,elevation=12},new LandVertex{x=130,z=-10,elevation=12},new LandVertex{x=-10,z=10,elevation=12},new LandVertex{x=130,z=10,elevation=12}},new[]{0,1,2,1,3,2},1,false);
			LandSurfaceGeometry.Patch sample=RoadGlowGeometry.Build(new LitRoadData{segments=new[]{TestSection(true,false)}},true,null,rendered);
			Check(sample.Vertices.Count>0&&sample.Vertices.All(p=>Mathf.Abs(p.y-12.25f)<.001f),"lighting follows raised rendered road deck instead of raw source Z");
			// Terrain rises from 0 at x=0 to 20 at x=60 and falls back to 0 at x=120, under the
			// straight 120 m section.
			LandSurfaceGeometry ridge=new LandSurfaceGeometry(new[]{new LandVertex{x=0,z=-10},new LandVertex{x=0,z=10},new LandVertex{x=60,z=-10,elevation=20},new LandVertex{x=60,z=10,elevation=20},new LandVertex{x=120,z=-10},new LandVertex{x=120,z=10}},new[]{0,2,1,1,2,3,2,4,3,3,4,5},1,false);
			sample=RoadGlowGeometry.Build(new LitRoadData{segments=new[]{TestSection(true,false)}},true,ridge,null);
			Check(sample.Vertices.Any(p=>Mathf.Abs(p.x-60)<.001f&&p.y>20),"long illuminated segment split at interior terrain ridge");
			Check(sample.Vertices.All(p=>{float h;return ridge.TryHeight(p.x,p.z,out h)&&Mathf.Abs(p.y-h-.25f)<.002f;}),"illumination is draped without terrain penetration or elevated endpoint chords");
			Check(RoadGlowGeometry.Build(withParking,false,ridge,rendered).Vertices.Count==0,"disabled inferred sections and areas produce no glow geometry");
			Check(!AtmosphereModel.For(null,0).VisibilityKnown,"missing visibility remains unknown");
			Check(AtmosphereModel.For(null,3).Visibility==600f&&!AtmosphereModel.For(null,3).VisibilityKnown,"manual fog labelled simulated");
			Check(AtmosphereModel.Transmission(0,600)==1&&AtmosphereModel.Transmission(600,600)<.021f,"extinction model");
			Check(AtmosphereModel.Transmission(5000,50000)>AtmosphereModel.Transmission(5000,6000),"clear atmosphere transmits more light");
			Check(AtmosphereModel.Halo(600)>AtmosphereModel.Halo(50000),"haze broadens halo");
			System.DateTime t=System.DateTime.UtcNow;
			ForecastFrame frame=NavigationEnvironment.Select(new ForecastPoint{frames=new List<ForecastFrame>{new ForecastFrame{utc=t.Ticks,visibilityKnown=true,visibility=12345,rainKnown=true,rain=2,humidityKnown=true,humidity=90}}},t);
			Check(frame.visibilityKnown&&frame.visibility==12345&&frame.rain==2,"forecast atmospheric fields retained");
			RotatingOptic ray=LighthouseOptics.Parse("{\"optics\":[{\"lightId\":\"test\",\"source\":\"https://example.org/test\",\"period\":20,\"width\":5,\"phase\":0,\"panels\":[0,180]}]}").optics[0];
			// Time 5 of period 20 is a quarter turn, 90. Time 25 wraps to the same phase, and the
			// 180 panel adds half a turn, giving 270.
			Check(LighthouseOptics.BeamBearing(ray,5,0)==90&&LighthouseOptics.BeamBearing(ray,25,180)==270,"source period and explicit panels repeat deterministically");
			bool rejected=false;try{LighthouseOptics.Parse("{\"optics\":[{\"lightId\":\"test\",\"period\":20,\"panels\":[0]}]}");}catch{rejected=true;}
			Check(rejected,"rotation without a source rejected");
			Check(new LighthouseOpticsData().optics.Length==0,"no invented rotating optics by default");
			return n;
		}
		/// <summary>
		/// Builds a straight 120 m, two-point section along x at z=0 and elevation 3 with width 6.
		/// Every call reuses the id "a".
		/// </summary>
		internal static LitRoadSection TestSection(bool urban=false,bool motorway=false){
			LitRoadSection r=new LitRoadSection();r.id="a";r.linkId="a";r.urban=urban;r.motorway=motorway;r.width=6;r.points=new[]{new LitRoadPoint{x=0,z=0,elevation=3,hasElevation=true},new LitRoadPoint{x=120,z=0,elevation=3,hasElevation=true}};return r;
		}
	}
}
