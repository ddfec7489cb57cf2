/*
 * Loads the land chart for a named cell from Resources, validates its mesh and builds Unity
 * geometry under separate root objects: terrain, buildings with their foundations, other shore
 * objects and roads. Initialize runs the shared InitializeSteps iterator in one go, and
 * InitializeAsync hands the same iterator to the caller as a time-sliced coroutine. Every mesh
 * passes through the MeshObject overloads. These either give the geometry to a
 * SpatialMapPresentation, when one was supplied, or create a MeshFilter/MeshRenderer object and
 * record the mesh. Vegetation is built lazily by PrepareVegetation the first time SetVisibility
 * shows it. Materials made through one helper keep their base tint, so SetPrintedPalette can
 * restore and restyle them, and OnDestroy releases the recorded meshes and materials.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Selronor.Demo {
public sealed class LandEnvironment : MonoBehaviour {
    /// <summary>
    /// Assigned during InitializeSteps and used later by PrepareVegetation for every vegetation
    /// material.
    /// </summary>
    Shader vegetationShader;
    /// <summary>
    /// Stays empty until PrepareVegetation runs; it then holds per-class counts ordered by class
    /// code and joined with " · ".
    /// </summary>
    public string VegetationSummary { get; private set; } = "";
    public LandChartData Data { get; private set; }
    /// <summary>
    /// SetVisibility does nothing until this is true.
    /// </summary>
    public bool Loaded => Data != null;
    public LandSurfaceGeometry Surface { get; private set; }
    /// <summary>
    /// Assigned only for the KOTKA cell, from the deck of the cached or built road network.
    /// </summary>
    public LandSurfaceGeometry.Patch RoadDisplayDeck { get; private set; }
    GameObject terrainRoot, objectsRoot, vegetationRoot, buildingsRoot;
    Material groundStyle, buildingStyle, foundationStyle, roadStyle, footprintStyle, roadMapStyle;
    /// <summary>
    /// Keyed by chart object, and holds the placed vertices of each building whose placement
    /// returned a non-null array.
    /// </summary>
    public readonly Dictionary<LandObject, Vector3[]> BuildingPositions = new Dictionary<LandObject, Vector3[]>();
    /// <summary>
    /// scale turns chart elevations into world heights. referenceFloor, set only for KOTKA, holds
    /// terrain heights at 0.015 or more in the LandVertex overload of MeshObject.
    /// </summary>
    float scale; bool referenceFloor;
    public int VegetationPatchCount { get; private set; }
    public bool VegetationPrepared { get; private set; }
    public bool VegetationVisible => vegetationRoot != null && vegetationRoot.activeSelf;
    public SpatialMapPresentation Presentation { get; private set; }
    /// <summary>
    /// Holds only meshes built without a Presentation, because those are the only ones OnDestroy
    /// must free here.
    /// </summary>
    readonly List<Mesh> meshes = new List<Mesh>();
    readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Lets SetPrintedPalette put every registered material back to the colour it was created with.
    /// </summary>
    readonly Dictionary<Material, Color> naturalTints = new Dictionary<Material, Color>();
    public int OpenUnderpassCount { get; private set; }
    public int HiddenRoadCount { get; private set; }
    public bool PrintedPalette { get; private set; }
    /// <summary>
    /// Registers each new material in both materials and naturalTints; a material made any other
    /// way must be added to both by hand, as the road map style is.
    /// </summary>
    Material Material(Shader shader, Color color){var m = new Material(shader){color=color}; materials.Add(m); naturalTints[m]=color; return m;}
    /// <summary>
    /// Resets every registered material to its natural tint first, so switching back to false
    /// undoes the printed colours. It then sets the paper shader values per material, leaving
    /// buildings, foundations, roads and footprints out of _LandPaper.
    /// </summary>
    public void SetPrintedPalette(bool printed) {
        // The early return makes repeated calls free; PrepareVegetation clears the flag before
        // calling again to get past it.
        if (PrintedPalette == printed) return;
        PrintedPalette = printed;
        foreach (var m in materials) {
            m.color = naturalTints[m];
            // The road map line material only gets its colour reset and receives neither paper
            // value.
            if (m == roadMapStyle) continue;
            m.SetFloat("_PaperLighting", printed ? 0.6f : 0f);
            m.SetFloat("_LandPaper", printed && m != buildingStyle && m != foundationStyle && m != roadStyle && m != footprintStyle ? 2 : 0);
        }
        // Runs after the loop, so buildings always end with flat shading and 0.18 paper lighting,
        // overriding the 0.6 or 0 just set.
        if (buildingStyle != null) { buildingStyle.SetFloat("_FlatShading", 1); buildingStyle.SetFloat("_PaperLighting", 0.18f); }
        if (groundStyle != null) groundStyle.SetFloat("_LandPaper", printed ? 2 : 0);
        // Only printed mode replaces colours; natural mode keeps the tints restored above.
        if (printed) {
            if (buildingStyle != null) buildingStyle.color = new Color(.30f, .31f, .32f);
            if (foundationStyle != null) foundationStyle.color = new Color(.87f, .85f, .80f);
            if (roadStyle != null) roadStyle.color = new Color(.36f, .30f, .25f);
        }
    }
    /// <summary>
    /// Maps a land-cover class code to a vertex colour for the codes 10 through 100 in steps of
    /// ten; any other value, including 0, gives the neutral grey.
    /// </summary>
    public static Color LandColor(int code) {
        switch (code) {
            case 10: return new Color(.12f, .28f, .14f); case 20: return new Color(.32f, .40f, .18f);
            case 30: return new Color(.42f, .48f, .27f); case 40: return new Color(.55f, .58f, .28f);
            case 50: return new Color(.45f, .45f, .40f); case 60: return new Color(.56f, .50f, .38f);
            case 70: return new Color(.80f, .85f, .90f); case 80: return new Color(.12f, .36f, .49f);
            case 90: return new Color(.21f, .34f, .29f); case 100: return new Color(.48f, .53f, .36f);
            default: return new Color(.40f, .40f, .38f);
        }
    }
    /// <summary>
    /// Creates a named child of this transform without keeping world position; MeshObject reparents
    /// it when a presentation is used.
    /// </summary>
    GameObject Root(string name){var g=new GameObject(name); g.transform.SetParent(transform,false); return g;}
    /// <summary>
    /// Converts chart vertices to world points: x and z pass through and elevation is multiplied by
    /// scale, so with referenceFloor an elevation of -2 at scale 1 becomes 0.015. Classified meshes
    /// get LandColor vertex colours, except KOTKA with a texture, which gets white colours and UVs
    /// linear in x and z, where x = -16000 gives u = 0.
    /// </summary>
    void MeshObject(string name, Transform parent, LandVertex[] points, int[] triangles, Material material, bool classified=false) {
        bool texture = classified && Data.cell=="KOTKA" && material.mainTexture!=null;
        MeshObject(name,parent,points.Select(p=>new Vector3(p.x, referenceFloor?Mathf.Max(.015f,p.elevation*scale):p.elevation*scale, p.z)).ToArray(),triangles,material,points.Select(p=>classified&&!texture?LandColor(p.landCover):Color.white).ToArray(),
            texture?points.Select(p=>new Vector2((p.x+16000)/38000f,(p.z+32000)/50000f)).ToArray():null);
    }
    /// <summary>
    /// Empty points or triangles produce nothing. With a Presentation the name picks the layer:
    /// "Road…" goes to roads, then any name containing "vegetation" in any case to vegetation, then
    /// "MTK…" to buildings, and everything else to land. Roads, the merged MTK buildings and
    /// foundations, and vegetation get offset 3, and "MTK footprints" alone gets 3 in the last
    /// argument, so renaming a mesh changes how it is shown.
    /// </summary>
    void MeshObject(string name, Transform parent, Vector3[] points, int[] triangles, Material material, Color[] colors=null, Vector2[] uv=null) {
        if (points.Length == 0 || triangles.Length == 0) return;
        if (Presentation != null) {
            var node=Root(name); node.transform.SetParent(parent,false); bool distant=name=="MTK footprints";
            float offset=name.StartsWith("Road")||name=="MTK buildings"||name=="MTK foundations"||name.Contains("vegetation",StringComparison.OrdinalIgnoreCase)?3:0;
            Presentation.Add(name,node.transform,points,triangles,colors,material,name.StartsWith("Road")?SpatialLayer.Roads:name.Contains("vegetation",StringComparison.OrdinalIgnoreCase)?SpatialLayer.Vegetation:name.StartsWith("MTK",StringComparison.Ordinal)?SpatialLayer.Buildings:SpatialLayer.Land,
                MeshTopology.Triangles,uv,0,null,offset,distant?3:0);
            return;
        }
        // 32-bit indices let merged batches exceed 65535 vertices. Missing colours become white
        // for each vertex.
        var mesh=new Mesh{name=name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32,vertices=points,triangles=triangles,colors=colors ?? Enumerable.Repeat(Color.white,points.Length).ToArray()};
        // The uv array, when given, is assigned after normals and bounds are computed from
        // positions and triangles.
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh); if(uv!=null) mesh.uv=uv;
        var o=new GameObject(name); o.transform.SetParent(parent,false); o.AddComponent<MeshFilter>().sharedMesh=mesh; o.AddComponent<MeshRenderer>().sharedMaterial=material;
    }
    /// <summary>
    /// Copies the patch lists into arrays and passes no colours or UVs.
    /// </summary>
    void MeshObject(string name,Transform parent,LandSurfaceGeometry.Patch patch,Material material)=>MeshObject(name,parent,patch.Vertices.ToArray(),patch.Triangles.ToArray(),material);
    /// <summary>
    /// Drives the iterator to completion at once through StartupWork.Complete, with no progress
    /// callback.
    /// </summary>
    public void Initialize(string cell,float heightScale,Shader surfaceShader,Shader overlayShader,SpatialMapPresentation presentation=null){
        StartupWork.Complete(InitializeSteps(cell,heightScale,surfaceShader,overlayShader,presentation,false));
    }
    /// <summary>
    /// Returns the iterator for the caller to run as a coroutine; here the presentation argument
    /// has no default.
    /// </summary>
    public IEnumerator InitializeAsync(string cell,float heightScale,Shader surfaceShader,Shader overlayShader,
        SpatialMapPresentation presentation,Action<float> progress=null){
        return InitializeSteps(cell,heightScale,surfaceShader,overlayShader,presentation,true,progress);
    }
    /// <summary>
    /// The shared loader runs these stages in order: data, validation, surface, terrain, objects,
    /// footprints and roads. In asynchronous mode it yields after loads, between stages and
    /// whenever a loop has run for more than 4 ms, and reports progress from 0.15 up to 1.
    /// </summary>
    IEnumerator InitializeSteps(string cell,float heightScale,Shader surfaceShader,Shader overlayShader,
        SpatialMapPresentation presentation,bool asynchronous,Action<float> progress=null){
        Presentation=presentation;scale=heightScale;
        if(asynchronous){
            // Prefers the compact "Runtime" binary asset, which is decoded through
            // StartupWork.Calculate. Without it the path falls back to the JSON chart, and for
            // KOTKA a separate buildings chart then replaces the objects and building count.
            var request=Resources.LoadAsync<TextAsset>("LandCharts/"+cell+"Runtime");
            yield return request;
            var compactBytes=(request.asset as TextAsset)?.bytes;
            if(compactBytes!=null){
                // The asset is unloaded once its bytes have been taken.
                Resources.UnloadAsset(request.asset);
                yield return StartupWork.Calculate(()=>LandRuntimeCache.Read(compactBytes),value=>Data=value);
            }else{yield return StartupWork.Load<LandChartData>("LandCharts/"+cell,value=>Data=value);
                if(cell=="KOTKA")yield return StartupWork.Load<LandChartData>("LandCharts/KotkaBuildings",value=>{Data.objects=value.objects;Data.buildingCount=value.buildingCount;});}
        }else{
            // This path reads only the JSON chart. A missing chart logs and ends the iterator with
            // Data still null, so Loaded stays false.
            var text=Resources.Load<TextAsset>("LandCharts/"+cell);
            if(text==null){Debug.Log("UXV30FLEET_LAND_MISSING "+cell);yield break;}
            Data=JsonUtility.FromJson<LandChartData>(text.text);scale=heightScale;Resources.UnloadAsset(text);
            if(cell=="KOTKA"){var b=Resources.Load<TextAsset>("LandCharts/KotkaBuildings");if(b!=null){var bd=JsonUtility.FromJson<LandChartData>(b.text);Data.objects=bd.objects;Data.buildingCount=bd.buildingCount;Resources.UnloadAsset(b);}}
        }
        progress?.Invoke(.15f);
        // The cell must match, there must be at least three vertices and a whole number of
        // triangles, and every index must be in range; otherwise the exception leaves Initialize
        // or the coroutine.
        if(Data.cell!=cell||Data.vertices==null||Data.vertices.Length<3||Data.triangles==null||Data.triangles.Length%3!=0||Data.triangles.Any(i=>i<0||i>=Data.vertices.Length))throw new InvalidOperationException("Invalid land chart mesh");
        // The vegetation root starts inactive, and its geometry is only built when it is first
        // shown.
        terrainRoot=Root("Land terrain "+cell);objectsRoot=Root("Shore objects "+cell);vegetationRoot=Root("Illustrative vegetation "+cell);vegetationRoot.SetActive(false);
        vegetationShader=surfaceShader;
        buildingsRoot=Root("Buildings "+cell);
        // Without a presentation, buildings nest under the shore objects root, so hiding objects
        // hides them as well.
        if(Presentation==null)buildingsRoot.transform.SetParent(objectsRoot.transform,false);
        referenceFloor=cell=="KOTKA";
        if(asynchronous){yield return StartupWork.Calculate(()=>new LandSurfaceGeometry(Data.vertices,Data.triangles,scale,referenceFloor),value=>Surface=value);}
        else Surface=new LandSurfaceGeometry(Data.vertices,Data.triangles,scale,referenceFloor);
        progress?.Invoke(.30f);
        // Publishes the surface for annotations before any meshes are made.
        ChartAnnotationSurface.SetLand(Surface);
        var terrainMaterial=Material(surfaceShader,Color.white);
        groundStyle=terrainMaterial;
        if(cell=="KOTKA")terrainMaterial.mainTexture=Resources.Load<Texture2D>("LandCharts/KotkaCover");
        MeshObject("Land terrain mesh",terrainRoot.transform,Data.vertices,Data.triangles,terrainMaterial,true);
        Material buildings=Material(surfaceShader,new Color(.30f,.31f,.32f));buildings.SetFloat("_FlatShading",1);buildings.SetFloat("_PaperLighting",.18f);
        Material pavement=Material(surfaceShader,new Color(.36f,.36f,.34f));
        // Foundations draw in queue 2005 with depth offset -1 so they sit over coincident terrain;
        // roads later use queue 2010 and offset -2 to draw above both.
        buildingStyle=buildings;foundationStyle=pavement;pavement.renderQueue=2005;pavement.SetFloat("_OffsetFactor",-1);pavement.SetFloat("_OffsetUnits",-1);
        // With a presentation, all buildings and all foundations merge into two patches instead of
        // two objects per building.
        var buildingBatch=Presentation==null?null:new LandSurfaceGeometry.Patch();
        var foundationBatch=Presentation==null?null:new LandSurfaceGeometry.Patch();
        BuildingPlacementCache placementCache=null;
        if(cell=="KOTKA"){var placement=Resources.Load<TextAsset>("LandCharts/KotkaBuildingPlacement");
            // When the KOTKA placement asset exists, its cache replaces Surface.Building for
            // positions and foundations, and it is disposed after the loop.
            if(placement!=null){placementCache=new BuildingPlacementCache(placement.bytes,Data.objects.Length,scale);Resources.UnloadAsset(placement);}}
        var work=System.Diagnostics.Stopwatch.StartNew();int objectCount=0;
        foreach(var item in Data.objects){
            // Progress moves linearly from 0.35 toward 0.70 across the objects; for example, the
            // 50th of 200 reports 0.35 + 0.35·50/200 = 0.4375.
            progress?.Invoke(.35f+.35f*++objectCount/Data.objects.Length);
            // Yields a frame whenever more than 4 ms of work has accumulated, then restarts the
            // stopwatch.
            if(asynchronous&&work.Elapsed.TotalMilliseconds>4){yield return null;work.Restart();}
            // A null positions array skips the building entirely, leaving no foundation and no
            // BuildingPositions entry; every other kind becomes a pavement patch.
            if(item.kind=="building"){LandSurfaceGeometry.Patch foundation;var positions=placementCache==null?Surface.Building(item,scale,out foundation):placementCache.Read(item,scale,out foundation);if(positions!=null){
                BuildingPositions[item]=positions;
                if(buildingBatch!=null){AppendPatch(buildingBatch,positions,item.triangles);AppendPatch(foundationBatch,foundation.Vertices.ToArray(),foundation.Triangles.ToArray());}
                else{MeshObject("building "+item.name,buildingsRoot.transform,positions,item.triangles,buildings);MeshObject("foundation "+item.name,buildingsRoot.transform,foundation,pavement);}
            }}
            else MeshObject(item.kind+" "+item.name,objectsRoot.transform,Surface.Pavement(item),pavement);
        }
        progress?.Invoke(.72f);
        // Disposed only after every building has been read from it.
        placementCache?.Dispose();
        if(asynchronous)yield return null;
        // Emits the merged batches once, under the names MeshObject routes to the buildings layer
        // with offset 3.
        if(buildingBatch!=null){MeshObject("MTK buildings",buildingsRoot.transform,buildingBatch,buildings);MeshObject("MTK foundations",buildingsRoot.transform,foundationBatch,pavement);} 
        // Footprints exist only with a presentation. The road deck reader is reused for this
        // asset, only its Deck is drawn, and the "MTK footprints" name gives the final argument 3.
        if(Presentation!=null){var deck=Resources.Load<TextAsset>("LandCharts/BuildingFootprints");if(deck!=null){var result=RoadDeckCache.Read(deck.bytes);var footprints=Material(surfaceShader,new Color(.30f,.31f,.32f));footprintStyle=footprints;footprints.SetFloat("_PaperLighting",.6f);footprints.SetFloat("_OffsetFactor",-1);footprints.SetFloat("_OffsetUnits",-1);MeshObject("MTK footprints",buildingsRoot.transform,result.Deck,footprints);Resources.UnloadAsset(deck);}}
        if(asynchronous)yield return null;
        // Queue 2010 and offset -2 put roads above the foundations drawn at 2005 and -1.
        var roadMaterial=Material(surfaceShader,new Color(.65f,.60f,.48f));roadStyle=roadMaterial;roadMaterial.renderQueue=2010;roadMaterial.SetFloat("_OffsetFactor",-2);roadMaterial.SetFloat("_OffsetUnits",-2);
        if(Presentation!=null){
            // Digiroad’s road-network axes remain visible in the same S-57
            // family once roads become flat map polylines.
            var mapLines=new S57Lines();work.Restart();
            // Tunnels and paths with fewer than two points are skipped. Each axis point is lifted
            // 0.5 above the surface height where one exists, or else above its own y.
            foreach(var path in Data.paths){if(asynchronous&&work.Elapsed.TotalMilliseconds>4){yield return null;work.Restart();}
                if(path.tunnel||path.points==null||path.points.Length<2)continue;
                var axis=EngineeredRoads.DisplayLine(path,scale,true).Select(p=>new Vector3(p.x,(Surface.TryHeight(p.x,p.z,out var h)?h:p.y)+.5f,p.z)).ToArray();
                mapLines.Add(axis,false,false);}
            // This material does not come from Material(), so it is registered by hand for
            // restyling and destruction.
            roadMapStyle=S57Lines.Material(new Color(.26f,.27f,.28f));roadMapStyle.SetFloat("_Width",2);materials.Add(roadMapStyle);
            naturalTints[roadMapStyle]=roadMapStyle.color;
            mapLines.Register(Presentation,"Digiroad surface lines",objectsRoot.transform,roadMapStyle,0,0,3);
        }
        // With more than 500 paths, non-KOTKA road strips merge into one patch; with fewer, each
        // road becomes its own object.
        var ground=Data.paths.Length>500?new LandSurfaceGeometry.Patch():null;
        // KOTKA uses the baked road deck if present and otherwise builds the network from the
        // paths; either way the underpass and hidden counts and the deck are stored, and
        // embankments get their own mesh.
        if(cell=="KOTKA"){var roadDeck=Resources.Load<TextAsset>("LandCharts/KotkaRoadDeck");var network=roadDeck!=null?RoadDeckCache.Read(roadDeck.bytes):EngineeredRoads.Build(Data.paths,Surface,scale);if(roadDeck!=null)Resources.UnloadAsset(roadDeck);OpenUnderpassCount=network.Underpasses;HiddenRoadCount=network.Hidden;RoadDisplayDeck=network.Deck;MeshObject("Road Digiroad network",objectsRoot.transform,network.Deck,roadMaterial);MeshObject("Road embankments",objectsRoot.transform,network.Earthworks,Material(surfaceShader,new Color(.43f,.42f,.32f)));}
        else{foreach(var path in Data.paths){if(path.tunnel)continue;
        // Default widths when the chart gives none are 20 for a runway, 3 for a track and 5 for
        // anything else.
        float width=path.width>0?path.width:path.kind=="runway"?20:path.kind=="track"?3:5;
        // Elevated paths become flat strips at their own elevation; other paths are draped by
        // Surface.Road.
        var strip=path.elevated?Bridge(path,width):Surface.Road(path,width);
        // Indices are rebased by the vertex count already in the batch, the same way AppendPatch
        // does it.
        if(ground==null)MeshObject("Road "+path.name,objectsRoot.transform,strip,roadMaterial);else{int offset=ground.Vertices.Count;ground.Vertices.AddRange(strip.Vertices);ground.Triangles.AddRange(strip.Triangles.Select(i=>i+offset));}}
        if(ground!=null)MeshObject("Road Digiroad network",objectsRoot.transform,ground,roadMaterial);}
        if(asynchronous)yield return null;
        progress?.Invoke(.90f);progress?.Invoke(1);
        Debug.Log("UXV30FLEET_LAND_LOADED "+cell+" terrainVertices="+Data.vertices.Length+" buildings="+Data.buildingCount+" plants="+Data.vegetation.Length+" vegetationPatches="+VegetationPatchCount);}
    /// <summary>
    /// Runs at most once. It builds the land-cover abstraction mesh, read from cache for KOTKA and
    /// computed otherwise, then a small crown model and a stem for each plant.
    /// </summary>
    void PrepareVegetation(){
        if(VegetationPrepared)return;
        var cachedVegetation=Data.cell=="KOTKA"?Resources.Load<TextAsset>("LandCharts/VegetationGeometry"):null;
        var result=cachedVegetation!=null?VegetationGeometryCache.Read(cachedVegetation.bytes):VegetationAbstraction.Build(Data,Surface,scale);
        if(cachedVegetation!=null)Resources.UnloadAsset(cachedVegetation);
        VegetationPatchCount=result.Count;
        // Codes 10, 20 and 90 get their own labels and any other code the fourth; for example,
        // classes {20: 4, 10: 7} give "puusto 7 · pensaikko 4".
        VegetationSummary=string.Join(" · ",result.Classes.OrderBy(p=>p.Key).Select(p=>p.Key==10?"puusto "+p.Value:p.Key==20?"pensaikko "+p.Value:p.Key==90?"kosteikko "+p.Value:"matala kasvusto "+p.Value));
        MeshObject("Land-cover vegetation abstraction",vegetationRoot.transform,result.Geometry.Vertices.ToArray(),result.Geometry.Triangles.ToArray(),Material(vegetationShader,Color.white),result.Colors.ToArray(),null);
        var modelVertices=new List<Vector3>();var modelTriangles=new List<int>();var stems=new LandSurfaceGeometry.Patch();
        // Georeferencing makes a tree footprint several times wider than a real tree. Example trees were
        // therefore 0.5–0.8 ship lengths in diameter and read as indistinguishable green umbrellas. Keep the
        // example deliberately compact so the verified species class is legible within the cluster.
        foreach(var plant in Data.vegetation){int modelOffset=modelVertices.Count;float radius=plant.landCover==10?2.5f:1.5f;
            // Four points at the crown radius, along +x, +z, -x and -z, are sampled for the
            // highest ground under the crown.
            var stand=new[]{new Vector2(plant.x+radius,plant.z),new Vector2(plant.x,plant.z+radius),new Vector2(plant.x-radius,plant.z),new Vector2(plant.x,plant.z-radius)};
            // A chart polygon approximates the whole stand.  The generated placeholder model is a small
            // vertical-axis aggregate, not an individual-tree survey, and it must not sink into a slope or a
            // declared canopy height above that slope. Lift it by its real height, then widen its base only
            // on top of Digiroad rather than climbing the hill with that dimension.
            var standMaximum=Surface.MaximumUnder(stand);if(standMaximum==null||!Surface.TryHeight(plant.x,plant.z,out float groundHeight))continue;
            // The base sits 0.18 above the highest sampled ground, and height scales like the
            // terrain. For example, a maximum of 10, height 20 and scale 0.5 give a base of 10.18,
            // an apex of 20.18 and a rim at 15.18.
            float baseY=standMaximum.Value+.18f;float treeHeight=plant.height*scale;
            // Six vertices form a double pyramid: the apex, four rim points at half height and a
            // bottom point at the base.
            modelVertices.AddRange(new[]{new Vector3(plant.x,baseY+treeHeight,plant.z),new Vector3(plant.x+radius,baseY+treeHeight*.50f,plant.z),new Vector3(plant.x,baseY+treeHeight*.50f,plant.z+radius),
                new Vector3(plant.x-radius,baseY+treeHeight*.50f,plant.z),new Vector3(plant.x,baseY+treeHeight*.50f,plant.z-radius),new Vector3(plant.x,baseY,plant.z)});
            // Four triangles join the apex to the rim and four join the bottom point to it, listed
            // in opposite order so both halves face outward.
            modelTriangles.AddRange(new[]{modelOffset,modelOffset+2,modelOffset+1,modelOffset,modelOffset+3,modelOffset+2,modelOffset,modelOffset+4,modelOffset+3,modelOffset,modelOffset+1,modelOffset+4,
                modelOffset+5,modelOffset+1,modelOffset+2,modelOffset+5,modelOffset+2,modelOffset+3,modelOffset+5,modelOffset+3,modelOffset+4,modelOffset+5,modelOffset+4,modelOffset+1});
            // The stem square has a half-width of 0.15 for class 10 and 0.08 otherwise.
            float stemRadius=plant.landCover==10?.15f:.08f;
            var rim=new[]{new Vector2(plant.x-stemRadius,plant.z-stemRadius),new Vector2(plant.x-stemRadius,plant.z+stemRadius),new Vector2(plant.x+stemRadius,plant.z+stemRadius),new Vector2(plant.x+stemRadius,plant.z-stemRadius)};
            // Falls back to the centre ground height when the rim cannot be sampled.
            float stemBase=(Surface.MaximumUnder(rim)??groundHeight)+.18f;
            // Each edge of the square becomes a quad of two triangles, reaching from the stem base
            // up to the crown rim height.
            for(int step=0;step<4;step++){
                var a=rim[step];var b=rim[(step+1)%4];
                var ground=new Vector3(a.x,stemBase,a.y);var ground2=new Vector3(b.x,stemBase,b.y);
                var crown=new Vector3(a.x,baseY+treeHeight*.5f,a.y);var crown2=new Vector3(b.x,baseY+treeHeight*.5f,b.y);
                stems.Triangle(ground,ground2,crown);stems.Triangle(ground2,crown2,crown);}
        }
        // The crown mesh is emitted only when at least one plant survived the height checks.
        if(modelVertices.Count>0)MeshObject("Classified vegetation examples",vegetationRoot.transform,modelVertices.ToArray(),modelTriangles.ToArray(),Material(vegetationShader,new Color(.23f,.32f,.14f)),null,null);
        MeshObject("Vegetation stems",vegetationRoot.transform,stems,Material(vegetationShader,new Color(.30f,.24f,.17f)));
        // Clearing PrintedPalette first gets past the early return, so the new vegetation
        // materials also receive printed styling.
        VegetationPrepared=true;if(PrintedPalette){PrintedPalette=false;SetPrintedPalette(true);}
    }
    /// <summary>
    /// Vegetation is built before its root is activated, so the first time it is shown does the
    /// whole PrepareVegetation work.
    /// </summary>
    public void SetVisibility(bool terrain,bool objects,bool vegetation){
        if(!Loaded)return;terrainRoot.SetActive(terrain);objectsRoot.SetActive(objects);if(vegetation&&!VegetationPrepared)PrepareVegetation();vegetationRoot.SetActive(vegetation);
    }
    /// <summary>
    /// Without a presentation the buildings root sits under the objects root, so buildings appear
    /// only when both are active.
    /// </summary>
    public void SetBuildingsVisible(bool visible){if(buildingsRoot!=null)buildingsRoot.SetActive(visible);}
    /// <summary>
    /// Each point is raised 0.18 above its own scaled elevation. Its side offset is the horizontal
    /// perpendicular of the direction between its neighbours, one-sided at the ends, at half the
    /// width: neighbours along +x with width 6 give (0, 0, 3).
    /// </summary>
    LandSurfaceGeometry.Patch Bridge(LandPath path,float width){
        var patch=new LandSurfaceGeometry.Patch();
        var points=path.points.Select(p=>new Vector3(p.x,p.elevation*scale+.18f,p.z)).ToArray();
        var sides=new Vector3[points.Length];
        for(int i=0;i<points.Length;i++){Vector3 direction=points[Mathf.Min(i+1,points.Length-1)]-points[Mathf.Max(i-1,0)];direction.y=0;
            sides[i]=new Vector3(-direction.z,0,direction.x).normalized*width/2;}
        for(int i=1;i<points.Length;i++){
            var a=points[i-1]+sides[i-1];var b=points[i-1]-sides[i-1];var c=points[i]+sides[i];var d=points[i]-sides[i];
            // Two triangles per segment join the left and right edges of consecutive points.
            patch.Triangle(a,c,b);patch.Triangle(b,c,d);
        }
        return patch;
    }
    /// <summary>
    /// Rebases the appended indices by the earlier vertex count; a batch holding 8 vertices turns
    /// indices 0, 1, 2 into 8, 9, 10.
    /// </summary>
    internal static void AppendPatch(LandSurfaceGeometry.Patch batch,Vector3[] points,int[] indices){
        int first=batch.Vertices.Count;batch.Vertices.AddRange(points);
        batch.Triangles.AddRange(indices.Select(i=>i+first));
    }
    /// <summary>
    /// Frees only the meshes this component created itself and the registered materials.
    /// </summary>
    void OnDestroy(){foreach(var m in meshes)Destroy(m);foreach(var mat in materials)Destroy(mat);}
}
}
