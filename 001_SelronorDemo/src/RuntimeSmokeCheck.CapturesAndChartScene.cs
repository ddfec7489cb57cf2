/*
 * Two runtime check routines for a player build share this partial class. CaptureSelectedLight is
 * a coroutine that checks chart light diagrams, then runs a series of stages: each stage refocuses
 * the map or changes a display mode, waits for pending visible chunks to drain or a real-time
 * deadline to pass, saves a screenshot and often writes a small JSON result beside the given path.
 * It ends by quitting with exit code 0 only when runtimeErrors is zero. VerifyChartScene makes
 * many assertions against a loaded chart scene, switching layers and modes off and back on. Any
 * exception makes it log, request quit with code 1 and return false.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
public sealed partial class RuntimeSmokeCheck : MonoBehaviour
{
    /// <summary>
    /// Any exception thrown here ends the coroutine before Application.Quit is reached. Stages run
    /// in a fixed order because several of them leave scene state changed for the stages after
    /// them, such as the cleared light view and the visible marine bottom.
    /// </summary>
    IEnumerator CaptureSelectedLight(AisGulfDemo overview, string path)
    {
        // Scaled-time delay before the light diagrams are read, so it stretches or stalls with
        // Time.timeScale.
        yield return new WaitForSeconds(0.4f);
        ChartLightObject[] visible=overview.Waterways.GetComponentsInChildren<ChartLightObject>();
        // An empty set fails here instead of passing the loop below without checking anything.
        if(visible.Length==0)throw new Exception("No chart light diagrams at selected coastal light");
        foreach(ChartLightObject light in visible)
        {
            // A squared distance above .001 means the light sits more than about 0.0316 units from
            // its DiagramPosition. A light with zero arcs also fails.
            if((light.transform.position-light.DiagramPosition).sqrMagnitude>.001f||light.ArcCount==0)
                throw new Exception("Invalid chart surface anchor or empty chart light arcs");
        }
        Debug.Log("UXV30FLEET_CHART_LIGHTS_OK visible="+visible.Length);
        // A few frames let the previous step settle before the loader's pending count is polled.
        for(int i=0;i<3;i++)yield return null;
        // The deadline uses realtimeSinceStartup, so it is independent of timeScale. Reaching it
        // does not fail the stage; the capture simply goes ahead with chunks still pending.
        float until=Time.realtimeSinceStartup+15;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        // Extra frames after loading finishes give the newly visible geometry time to be drawn
        // before the capture.
        for(int i=0;i<4;i++)yield return null;
        // Camera.allCameras lists only enabled cameras, so index 0 is the first active camera at
        // this moment.
        SaveMapImage(Camera.allCameras[0],path);
        // The light view is cleared so it does not show up in the frames captured below.
        overview.Waterways.LightView.Clear();

        // Frame an inland river surface that has real height variation.
        LandChartData sourceChart=JsonUtility.FromJson<LandChartData>(Resources.Load<TextAsset>("LandCharts/KotkaWater").text);
        // Keeps river surfaces whose height range exceeds 1. Surfaces with a range above 5 sort
        // ahead of all others, then by squared distance from the origin. For example, range 3 at
        // (100,0) loses to range 6 at (2000,0) because the sort key 0 beats 1 before distance is
        // compared. First() throws if nothing matches.
        WaterSurface inlandWater=sourceChart.waterSurfaces
            .Where(s=>s.kind=="virtavesialue"&&s.maxHeight-s.minHeight>1f)
            .OrderBy(s=>s.maxHeight-s.minHeight>5f?0:1)
            .ThenBy(s=>s.x*s.x+s.z*s.z)
            .First();
        overview.FocusMap(new Vector3(inlandWater.x,0,inlandWater.z),2000,45);
        for(int i=0;i<3;i++)yield return null;
        until=Time.realtimeSinceStartup+15;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        for(int i=0;i<4;i++)yield return null;
        // Every output file goes into the directory that holds path, under a fixed file name.
        SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),"kotka-river-preview.png"));

        // Frame the interchange in local map space.
        overview.FocusMap(new Vector3(-1648,0,1163),600,35);
        for(int i=0;i<3;i++)yield return null;
        until=Time.realtimeSinceStartup+15;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        for(int i=0;i<4;i++)yield return null;
        SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),"kotka-interchange-preview.png"));

        // The marine stage and its result file are skipped entirely when Marine is missing or not
        // loaded.
        if(overview.Marine!=null&&overview.Marine.Loaded)
        {
            // The check passes only with a positive vertex count and a maximum height error of at
            // most .01.
            float error=overview.Marine.SubmarineMaximumError();
            if(overview.Marine.SubmarineVertexCount<=0||error>.01f)
                throw new Exception("Submarine cable placement failed: "+error);
            // The JSON is built by string concatenation. The float is formatted with the invariant
            // culture so its decimal separator is always a dot.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),
                "submarine-placement-player-result.json"),"{\"vertices\":"+
                overview.Marine.SubmarineVertexCount+
                ",\"maxDisplayHeightError\":"+error.ToString(CultureInfo.InvariantCulture)+
                ",\"runtimeErrors\":"+runtimeErrors+"}");
            // The bottom is not hidden again in this method, so it stays visible for the later
            // captures.
            overview.Marine.SetBottomVisible(true);
            // Frame a wide view with the bottom display surface visible.
            overview.FocusMap(new Vector3(0,0,-2500),10000,55);
            for(int i=0;i<3;i++)yield return null;
            until=Time.realtimeSinceStartup+15;
            while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
            SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),
                "kotka-enc-preview.png"));
            // The pending count is logged because the deadline above may have expired with chunks
            // still loading.
            Debug.Log("UXV30FLEET_ENC_CAPTURE_PENDING "+
                overview.Land.Presentation.PendingVisible+" visibleBytes="+
                overview.Land.Presentation.VisibleGeometryBytes);
        }

        // The symbol preview is written by a static call and does not depend on the camera
        // framing.
        ChartAidSymbolPreview.Write(Path.Combine(Path.GetDirectoryName(path),
            "chart-aid-symbols-preview.png"));

        // Verify the printed palette before the observation and quad checks change scene state.
        overview.Land.SetPrintedPalette(true);
        overview.FocusMap(new Vector3(-1648,0,1163),3000,35);
        for(int i=0;i<4;i++)yield return null;
        until=Time.realtimeSinceStartup+15;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),
            "paper-land-3d.png"));
        // PrintedPalette must follow SetPrintedPalette both on and off. Otherwise the natural
        // palette would leak into the stages after this one.
        if(!overview.Land.PrintedPalette)throw new Exception("Printed land palette failed");
        overview.Land.SetPrintedPalette(false);
        if(overview.Land.PrintedPalette)throw new Exception("Natural palette restore failed");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),"paper-land-result.json"),
            "{\"printed\":true,\"restored\":true,\"runtimeErrors\":"+runtimeErrors+"}");
        // The fade component is taken from the first active camera and used below without a null
        // check.
        MapDistancePresentation fade=Camera.allCameras[0]
            .GetComponent<MapDistancePresentation>();
        overview.FocusMap(new Vector3(0,0,-2500),4000,12);
        // Fade is switched off before the baseline frame, so the before counts reflect geometry
        // without fading.
        fade.FadeEnabled=false;
        for(int i=0;i<4;i++)yield return null;
        until=Time.realtimeSinceStartup+15;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),"map-distance-before.png"));
        // The baseline counts are read only after pending chunks have drained or the deadline has
        // passed.
        int beforeTriangles=overview.Land.Presentation.VisibleTriangles;
        int beforeChunks=overview.Land.Presentation.VisibleChunks;
        fade.FadeEnabled=true;
        // Eight frames plus 0.3 s of scaled time let the fade take effect. There is no
        // pending-chunk wait here, and the before and after counts are only recorded, never
        // compared.
        for(int i=0;i<8;i++)yield return null;yield return new WaitForSeconds(.3f);
        SaveMapImage(Camera.allCameras[0],Path.Combine(Path.GetDirectoryName(path),"map-distance-after.png"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),"map-distance-player-result.json"),
            "{\"beforeTriangles\":"+beforeTriangles+",\"afterTriangles\":"+
            overview.Land.Presentation.VisibleTriangles+",\"beforeChunks\":"+
            beforeChunks+",\"afterChunks\":"+
            overview.Land.Presentation.VisibleChunks+",\"runtimeErrors\":"+
            runtimeErrors+"}");

        // Exercise the boat observation entry/exit path on the packaged Kotka scene; the
        // map camera pose must restore afterwards.
        Camera mapCamera=Camera.allCameras[0];
        // Unity's == on Vector3 and Quaternion is tolerance-based, so the restore test below
        // allows tiny floating drift but no real pose change.
        Vector3 savedPosition=mapCamera.transform.position;
        Quaternion savedRotation=mapCamera.transform.rotation;
        // Selecting the aid fills LightView.Position. The boat entry point is placed 3000 units in
        // the negative z direction from it.
        overview.Waterways.SelectAid("232");
        Vector3 entrySeaPosition=overview.Waterways.LightView.Position;
        overview.Observation.Enter(entrySeaPosition-new Vector3(0,0,3000),0);
        // PreviewTime is pinned to 0 during the capture and set back to null right after Exit.
        overview.Observation.PreviewTime=0;
        for(int i=0;i<4;i++)yield return null;
        // This stage allows a 20 s loading deadline instead of 15 s.
        until=Time.realtimeSinceStartup+20;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        overview.Observation.RefreshLights(true);
        // The capture uses the observation camera, not the map camera.
        SaveMapImage(overview.Observation.View,Path.Combine(Path.GetDirectoryName(path),
            "kotka-boat-observation.png"));
        // Entry is judged after the capture and before Exit. The map camera must be disabled while
        // observing, and EligibleCount must be positive.
        bool entered=overview.Observation.Active&&overview.Observation.View.enabled&&
            !mapCamera.enabled&&overview.Observation.EligibleCount>0;
        overview.Observation.Exit();overview.Observation.PreviewTime=null;
        // Restoration requires the map camera to be re-enabled with its saved pose and the
        // observation view to be disabled.
        bool restored=mapCamera.enabled&&!overview.Observation.View.enabled&&
            mapCamera.transform.position==savedPosition&&
            mapCamera.transform.rotation==savedRotation;
        if(!entered||!restored)
            throw new Exception("Boat observation lifecycle or source visibility failed");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),
            "observation-player-result.json"),"{\"entered\":true,\"restored\":true,\"eligible\":"+
            overview.Observation.EligibleCount+",\"runtimeErrors\":"+runtimeErrors+"}");

        // Prove the shared-chunk quad on the packaged Kotka scene with a normal zoomed-out frame.
        overview.FocusMap(new Vector3(0,0,-2500),4000,55);
        // The static current rig is used, so a missing rig would throw here and end the coroutine.
        MapViewportRig rig=MapViewportRig.Current;
        rig.SetQuad(true);
        for(int i=0;i<6;i++)yield return null;
        until=Time.realtimeSinceStartup+20;
        while(overview.Land.Presentation.PendingVisible>0&&Time.realtimeSinceStartup<until)yield return null;
        // The quad must leave exactly four enabled cameras, resident geometry of at most 536870912
        // bytes (512 MiB) and no pending chunks. Here an expired deadline does cause a failure.
        if(Camera.allCamerasCount!=4||overview.Land.Presentation.ResidentBytes>536870912L||
           overview.Land.Presentation.PendingVisible!=0)
            throw new Exception("Kotka quad view exceeded shared geometry budget or left visible chunks unloaded");
        // The workspace image is rendered from the rig's camera set, which is built from the map
        // camera.
        SaveWorkspaceImage(MapViewportRig.Cameras(mapCamera),Path.Combine(Path.GetDirectoryName(path),
            "kotka-four-view.png"));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),"kotka-quad-player-result.json"),
            "{\"cameras\":4,\"pending\":"+overview.Land.Presentation.PendingVisible+
            ",\"residentBytes\":"+overview.Land.Presentation.ResidentBytes+
            ",\"runtimeErrors\":"+runtimeErrors+"}");
        // The quad is switched off before quitting. Application.Quit only has an effect in a built
        // player.
        rig.SetQuad(false);
        // The exit code is 0 only if no runtime errors were counted.
        Application.Quit(runtimeErrors==0?0:1);
    }
    /// <summary>
    /// On failure this throws before counting, so state.checks holds only the checks that passed.
    /// The ref parameter makes the increment land in the caller's variable.
    /// </summary>
    static void Verify(bool passed,string name,ref UnifiedValidationSummary state){if(!passed)throw new Exception("Player verification failed: "+name);state.checks++;}
    /// <summary>
    /// Quit is requested before the throw. Application.Quit does not stop execution at once, so the
    /// exception still unwinds the caller.
    /// </summary>
    static void VerifyWorld(bool passed,string name,ref WorldValidationSummary state){if(!passed){Application.Quit(1);throw new Exception("World player: "+name);}state.checks++;}

    /// <summary>
    /// Returns true only when every check completes. Any exception, including a null reference from
    /// a failed GameObject.Find, is caught and counted as a failure.
    /// </summary>
    bool VerifyChartScene(string cell,ref NoaaValidationSummary state)
    {
        try{
            Require(runtimeErrors==0,"no runtime errors",ref state);
            Require(OpenCpnGeodesy.IsAvailable,"OpenCPN DLL loads",ref state);
            // With exactly one camera, Camera.allCameras[0] below is that navigation camera.
            Require(Camera.allCamerasCount==1,"one navigation camera",ref state);
            Require(state.chart.Data.cell==cell,"correct chart loaded",ref state);
            // More than 100 AIS targets must be loaded while none are visible in this chart area.
            Require(state.chart.Ais!=null&&state.chart.Ais.Traffic.Count>100&&state.chart.Ais.VisibleCount==0,
                "Finland AIS does not produce false Alaska targets",ref state);
            Require(state.chart.SuccessfulRoutes==3,"three chart-grid simulation routes",ref state);
            Require(state.chart.RouteOverlay!=null&&state.chart.RouteOverlay.PointCount>1,
                "planned route point annotations available",ref state);
            Require(state.chart.Data.features.Length>1000,"chart object attributes loaded",ref state);
            Require(state.chart.Land!=null&&state.chart.Land.Loaded&&state.chart.Land.Data.cell==cell,"matching land environment loaded",ref state);
            GameObject land=GameObject.Find("Land terrain mesh");
            Require(land!=null&&land.GetComponent<MeshFilter>().sharedMesh.vertexCount>1000,"land terrain rendered",ref state);
            Mesh landMesh=land.GetComponent<MeshFilter>().sharedMesh;
            // Every vertex needs a colour, and at least two distinct colours must appear.
            Require(landMesh.colors.Length==landMesh.vertexCount&&landMesh.colors.Distinct().Count()>1,
                "land-cover color classes rendered",ref state);
            Require(land.GetComponent<Renderer>().sharedMaterial.shader.isSupported,"land shader supported",ref state);
            // The highest mesh vertex must equal the highest source elevation times
            // DisplayHeightScale within .01. For example, elevation 80 with scale 0.5 requires a
            // top y between 39.99 and 40.01.
            Require(Mathf.Abs(landMesh.vertices.Max(v=>v.y)-state.chart.Land.Data.vertices.Max(v=>v.elevation)*state.chart.DisplayHeightScale)<.01f,"land and sea share display height scale",ref state);
            // The land is hidden and then shown again, and its activeInHierarchy is checked after
            // each call.
            state.chart.Land.SetVisibility(false,false,false);
            Require(!land.activeInHierarchy,"land layer can be hidden",ref state);
            state.chart.Land.SetVisibility(true,true,true);
            Require(land.activeInHierarchy,"land layer can be restored",ref state);
            state.chart.Land.SetVisibility(true,true,true);
            // Layer objects are looked up by names that include the cell id.
            Require(GameObject.Find("Shore objects "+cell)!=null&&GameObject.Find("Illustrative vegetation "+cell)!=null,"shore object and vegetation layers initialized",ref state);
            GameObject shore=GameObject.Find("Shore objects "+cell);
            Require(shore.GetComponentsInChildren<MeshFilter>().Any(m=>m.name.StartsWith("Road ")),"terrain-draped road ribbons rendered",ref state);
            bool roadPavementAboveTerrain=true;
            // Every mesh under the shore objects is tested, not only the road ribbons. Each
            // triangle's centroid must sit at least .12 above the terrain wherever TryHeight finds
            // a height.
            foreach(MeshFilter roadMesh in shore.GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh=roadMesh.sharedMesh;Vector3[] vertices=mesh.vertices;int[] triangles=mesh.triangles;
                for(int t=0;t<triangles.Length;t+=3)
                {
                    Vector3 center=(vertices[triangles[t]]+vertices[triangles[t+1]]+
                        vertices[triangles[t+2]])/3;
                    float terrain;
                    if(state.chart.Land.Surface.TryHeight(center.x,center.z,out terrain))
                        roadPavementAboveTerrain&=center.y>=terrain+.12f;
                }
            }
            Require(roadPavementAboveTerrain,"real roads and pavements clear the rendered terrain across triangle interiors",ref state);
            bool vegetationAboveTerrain=true;
            // The vegetation test works per vertex rather than per centroid, with the same .12
            // clearance. Points outside the terrain surface are ignored.
            foreach(MeshFilter filter in GameObject.Find("Illustrative vegetation "+cell)
                .GetComponentsInChildren<MeshFilter>())
                foreach(Vector3 vertex in filter.sharedMesh.vertices)
                    {
                        float height;
                        if(state.chart.Land.Surface.TryHeight(vertex.x,vertex.z,out height))
                            vegetationAboveTerrain&=vertex.y>=height+.12f;
                    }
            Require(vegetationAboveTerrain,"real vegetation display vertices remain above terrain",ref state);
            Require(state.chart.Land.VegetationPatchCount>100,"land-cover vegetation abstraction populated across tile",ref state);
            GameObject trees=GameObject.Find("Land-cover vegetation abstraction");
            Require(trees!=null&&trees.GetComponent<MeshFilter>().sharedMesh.vertexCount>1000,
                "batched ground vegetation geometry rendered",ref state);
            // Clearing only the third flag must hide the vegetation abstraction object.
            state.chart.Land.SetVisibility(true,true,false);
            Require(!trees.activeInHierarchy,"vegetation abstraction can be hidden",ref state);
            state.chart.Land.SetVisibility(true,true,true);
            // The expected update string depends on which cell is loaded.
            Require(state.chart.Data.update==(cell=="US5A1KMJ"?"2":"0"),"updated chart version",ref state);
            ChartHazardLayer marks = GameObject.Find("NOAA feature markers").GetComponent<ChartHazardLayer>();
            // At least one visible wreck and more than 100 hazard symbols must be built.
            Require(marks.KindCount(ChartHazardKind.VisibleWreck)>=1&&marks.SymbolCount>100,"actual NOAA hazard symbols built",ref state);
            Require(GameObject.Find("NOAA feature markers").GetComponentsInChildren<Renderer>().Any(r=>
                r.sharedMaterial.shader.name=="UXV30fleet/Chart hazards" && r.sharedMaterial.shader.isSupported),
                "hazard shader renders on player GPU",ref state);
            Require(Shader.Find("UXV30fleet/Stations landmarks").isSupported,"shared landmark shader supported in NOAA scene",ref state);
            // The tower count of exactly one is checked only for this one cell.
            if(cell=="US5A1KFV")Require(GameObject.Find("S-57 stations landmarks installations").GetComponent<ChartCulturalLayer>().
                KindCount(ChartCulturalKind.Tower)==1,"actual NOAA tower rendered with shared style",ref state);
            GameObject water=GameObject.Find("NOAA seabed");
            Require(water!=null&&water.GetComponent<MeshFilter>().sharedMesh.triangles.Length>1000,"real chart bathymetry rendered",ref state);
            Require(water.GetComponent<Renderer>().sharedMaterial.shader.isSupported,"supported chart shader",ref state);
            Require(GameObject.Find("NOAA chart "+cell).GetComponentsInChildren<MeshRenderer>().Any(r=>r.sharedMaterial.shader.name=="UXV30fleet/S57 antialiased line" && r.sharedMaterial.shader.isSupported),
                "NOAA uses shared S-57 analytic line renderer",ref state);
            Vector3[] bottomVertices=water.GetComponent<MeshFilter>().sharedMesh.vertices;
            // Source seabed vertices are paired with mesh vertices by index. Shoreline vertices
            // must have y exactly 0, with no tolerance.
            Require(state.chart.Data.seabedVertices.Select((v,i)=>new{v,i}).Where(entry=>entry.v.shoreline).All(entry=>bottomVertices[entry.i].y==0),"shoreline stays at zero in softened player mesh",ref state);
            Require(GameObject.Find("NOAA chart "+cell).GetComponentsInChildren<LineRenderer>().Where(l=>l.name=="COALNE").All(
                l=>Enumerable.Range(0,l.positionCount).All(i=>l.GetPosition(i).y==0)),"coastline rendered at exact surface level",ref state);
            // The bottom must start opaque. It is then made transparent, where alpha must drop
            // below 1, and restored to an alpha of exactly 1.
            Require(state.chart.BottomOpaque&&water.GetComponent<Renderer>().sharedMaterial.shader.name=="UXV30fleet/Seabed depth","bottom starts opaque",ref state);
            state.chart.SetBottomOpaque(false);
            Require(!state.chart.BottomOpaque&&water.GetComponent<Renderer>().sharedMaterial.shader.isSupported&&water.GetComponent<Renderer>().sharedMaterial.color.a<1,"transparent bottom shader loads",ref state);
            state.chart.SetBottomOpaque(true);
            Require(state.chart.BottomOpaque&&water.GetComponent<Renderer>().sharedMaterial.color.a==1,"opaque bottom can be restored",ref state);
            // The index count must be exactly four times the source triangle index count, which
            // matches each source triangle being split into four.
            Require(water.GetComponent<MeshFilter>().sharedMesh.triangles.Length==state.chart.Data.seabedTriangles.Length*4,"softened subdivided bottom enabled",ref state);
            // The scene must start with chart colours on and depth films hidden.
            Require(state.chart.DepthFilmCount>1&&state.chart.ChartColours&&!state.chart.FilmsVisible,"chart depth palette preserves pale colours without film darkening",ref state);
            // Films are enabled before the lookup below, so their renderers can be checked.
            state.chart.SetVisualization(true,true,.09f);
            GameObject films=GameObject.Find("NOAA translucent depth films");
            Require(films.GetComponentsInChildren<Renderer>().All(r=>r.sharedMaterial.shader.isSupported),"depth film shaders supported",ref state);
            // Every film vertex must lie within .01 of its own mesh's bounds centre height.
            Require(films.GetComponentsInChildren<MeshFilter>().All(f=>f.sharedMesh.vertices.All(
                v=>Mathf.Abs(v.y-f.sharedMesh.bounds.center.y)<.01f)),"all depth films are horizontal",ref state);
            // Films are switched off and then back on, so the hover probes below run with films
            // visible.
            state.chart.SetVisualization(true,false,.09f);
            Require(!state.chart.FilmsVisible,"film visibility can be disabled",ref state);
            state.chart.SetVisualization(true, true, .09f);
            // The hover probe projects each marker at height 5. It skips points behind the near
            // plane or outside x 410 to screen width and y 0 to screen height. It keeps the first
            // point that picks a feature rather than a path and whose feature has a depth.
            Camera camera=Camera.allCameras[0];bool hoveredMarker=false;
            foreach(ChartFeature feature in state.chart.Data.features.Where(f=>ChartHoverIndex.IsMarker(f.kind)))
            {
                Vector3 sample=camera.WorldToScreenPoint(new Vector3(feature.x,5,feature.z));
                if(sample.z<=camera.nearClipPlane||sample.x<410||sample.x>Screen.width||
                   sample.y<0||sample.y>Screen.height)continue;
                if(!state.chart.InspectAt(sample))continue;
                if(state.chart.HoveredPath>=0)continue;
                if(state.chart.Data.features[state.chart.HoveredFeature].hasDepth){hoveredMarker=true;break;}
            }
            // After a successful probe, HoverText must contain " m".
            Require(hoveredMarker&&state.chart.HoverText.Contains(" m"),"marker hover exposes source depth",ref state);
            Require(GameObject.Find("Hovered chart object")!=null,"hover highlight is visible",ref state);
            // With the first chart flag cleared, the contours are probed at segment midpoints,
            // placed 2 units above their scaled display depth.
            state.chart.SetChartVisibility(false,true,true);
            bool contourHover=false;Vector2 hiddenPick=Vector2.zero;
            foreach(ChartPath path in state.chart.Data.paths.Where(p=>p.kind=="DEPCNT"&&p.depth>0))
            {
                for(int i=1;i<path.points.Length;i++)
                {
                    ChartPoint start=path.points[i-1],end=path.points[i];
                    Vector3 sample=camera.WorldToScreenPoint(new Vector3(
                        (start.x+end.x)/2,-path.depth*state.chart.DisplayHeightScale+2,
                        (start.z+end.z)/2));
                    if(sample.z<=camera.nearClipPlane||sample.x<410||sample.x>Screen.width||
                       sample.y<0||sample.y>Screen.height)continue;
                    if(!state.chart.InspectAt(sample))continue;
                    bool containsPath=state.chart.HoveredPath>=0&&
                        state.chart.Data.paths[state.chart.HoveredPath].kind=="DEPCNT";
                    // The pick position is kept so the same pixel can be tested again once the
                    // contours are hidden.
                    if(containsPath){contourHover=true;hiddenPick=sample;break;}
                }
                if(contourHover)break;
            }
            Require(contourHover&&state.chart.HoverText.Contains("SYVYYSKÄYRÄ"),"depth contour hover identifies the original curve",ref state);
            // The hovered feature must equal the featureIndex stored on the hovered path.
            Require(contourHover&&state.chart.HoveredFeature==
                state.chart.Data.paths[state.chart.HoveredPath].featureIndex,
                "hovered curve uses exact original feature reference",ref state);
            // After the second flag is cleared, picking the same pixel must miss or return
            // something other than a depth contour.
            state.chart.SetChartVisibility(false,false,true);
            Require(!state.chart.InspectAt(hiddenPick)||state.chart.HoveredPath<0||
                state.chart.Data.paths[state.chart.HoveredPath].kind!="DEPCNT",
                "hidden contour is excluded from picking",ref state);
            state.chart.SetChartVisibility(true,true,true);
            // A point 20 px from the left edge and 20 px below the top edge must not pick any
            // chart object.
            Require(!state.chart.InspectAt(new Vector2(20,Screen.height-20)),"settings panel does not select chart objects",ref state);
            // Each line's width divided by metres per pixel at its centre's depth must reach 1.49.
            // For example, width 3 at 2 metres per pixel gives 1.5 and passes.
            Require(GameObject.Find("NOAA depth contours").GetComponentsInChildren<LineRenderer>().All(l=>
                l.startWidth/ChartHoverIndex.MetresPerPixel(camera,camera.WorldToScreenPoint(l.bounds.center).z)>=1.49f),
                "depth curves remain at least 1.5 pixels wide at overview distance",ref state);
            // Each named vessel's route line must have more than one position; a missing route
            // object throws and fails the whole check.
            foreach(string vessel in new[]{"UXV30-9m","Saatto-1","Syva-1"})Require(GameObject.Find(vessel+" route").GetComponent<LineRenderer>().positionCount>1,"boat route "+vessel,ref state);
            // Films are switched off again, matching the hidden state required at the start of the
            // film checks.
            state.chart.SetVisualization(true, false, .09f);
            return true;
        }catch(Exception exception){Debug.LogException(exception);Application.Quit(1);return false;}
    }
}
}
