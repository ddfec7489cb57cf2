/*
 * Streams a tiled world map into a Unity scene and picks a detail level for each tile from the
 * on-screen metres per pixel. Start reads an atlas of tile positions and resource names, then
 * builds the camera, shared materials and the AIS and fleet layers. Update applies mouse
 * navigation, wraps the centre and calls RefreshTiles four times a second. RefreshTiles culls
 * tiles against the enabled cameras, records a wanted level per tile, destroys stale or off-screen
 * tiles and queues missing ones. Update then drains that queue under a time budget through
 * BuildTile, which parses the tile's JSON and creates meshes that OwnedMapMesh frees on
 * destruction.
 */
using System;
using System.Collections.Generic;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
[Serializable]
public sealed class WorldMesh
{
/// <summary>
/// Surface copies only x and z from each point and supplies its own height; triangles index into
/// this array.
/// </summary>
public ChartPoint[] vertices;
public int[] triangles;
}

[Serializable]
public sealed class WorldLevel
{
public WorldMesh land;
public WorldMesh lakes;
public ChartPath[] coast;
public ChartPath[] lakeShores;
public ChartPath[] rivers;
}

[Serializable]
public sealed class WorldTile
{
/// <summary>
/// Tile centre in world units; RefreshTiles culls a box 10 * scale wide around it.
/// </summary>
public float x;
public float z;
/// <summary>
/// BuildTile appends "_" and the detail level, so resource "World/T12" at level 1 loads
/// "World/T12_1".
/// </summary>
public string resource;
public WorldLevel[] levels;
}

[Serializable]
public sealed class WorldAtlasData
{
/// <summary>
/// World units per degree: Update wraps x within ±180 * scale and clamps z within ±90 * scale.
/// </summary>
public double scale;
public string source;
public WorldTile[] tiles;
}

public sealed class WorldAtlasDemo:MonoBehaviour
{
Camera view;
MapViewportRig rig;
WorldAtlasData data;
readonly Dictionary<int,GameObject> loaded=new Dictionary<int,GameObject>();
/// <summary>
/// queued mirrors this queue so a tile index is enqueued at most once until it is dequeued.
/// </summary>
readonly Queue<int> pending=new Queue<int>();
/// <summary>
/// Replaced wholesale on each refresh; queued tiles no longer in it are skipped when dequeued.
/// </summary>
HashSet<int> visibleTiles=new HashSet<int>();
/// <summary>
/// Last wanted level per tile index; BuildTile reads it, and RefreshTiles always sets it before
/// enqueueing.
/// </summary>
readonly Dictionary<int,int> tileLevels=new Dictionary<int,int>();
/// <summary>
/// Finest level wanted by any visible tile, used only for the panel label; it stays -1 until the
/// first refresh.
/// </summary>
int level=-1;
readonly HashSet<int> queued=new HashSet<int>();
Material land,water,shore;
readonly MapMouseNavigation mouse=new MapMouseNavigation();
float distance=26000000f,next;
Vector3 centre;float yaw,pitch=89f;
readonly MapSettingsMenu menu=new MapSettingsMenu();
Vector2 scroll;
AisTrafficLayer ais;
FleetSharing fleet;
public int LoadedTiles{get{return loaded.Count;}}

void Start()
{
string[] a=Environment.GetCommandLineArgs();
// Scene-switch flags are checked before anything is built; the smoke flag goes to NoaaCharts
// unless the world smoke flag is also present.
if(Array.IndexOf(a,"--uxv-kotka-view")>=0)
{
UnityEngine.SceneManagement.SceneManager.LoadScene("Kotka3D");
return;
}
if(Array.IndexOf(a,"--uxv-ais-view")>=0)
{
UnityEngine.SceneManagement.SceneManager.LoadScene("AisGulf");
return;
}
if((Array.IndexOf(a,"--uxv-smoke")>=0 && Array.IndexOf(a,"--selronor-world-smoke")<0) || Array.IndexOf(a,"--uxv-noaa-view")>=0)
{
UnityEngine.SceneManagement.SceneManager.LoadScene("NoaaCharts");
return;
}
menu.Activate();
data=JsonUtility.FromJson<WorldAtlasData>(Resources.Load<TextAsset>("World/Atlas").text);
view=new GameObject("Selronor world camera").AddComponent<Camera>();
view.clearFlags=CameraClearFlags.SolidColor;
view.backgroundColor=new Color(.86f,.93f,.97f);
view.farClipPlane=1.2e8f;
view.gameObject.AddComponent<MapDistancePresentation>().FadeEnabled=false;
rig=MapViewportRig.Attach(view);
// The getter reports the centre including the mouse offset; the setter folds the offset into
// centre and clears it.
rig.ConfigurePrimary(()=>centre+mouse.Offset,()=>new Vector2(pitch,yaw),(p,t,h)=>{centre=p;mouse.Reset();pitch=t;yaw=h;UpdateCamera();});
land=new Material(Shader.Find("Selronor/World surface")){color=new Color(.96f,.93f,.78f)};
// Render queue 2001 draws lakes after default geometry at 2000, and the Always depth test lets
// them paint over the land surface.
water=new Material(Shader.Find("Selronor/World surface")){color=new Color(.86f,.93f,.97f),renderQueue=2001};
water.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.Always);
shore=S57Lines.Material(ChartAidSymbols.Ink);
shore.SetFloat("_Width",1.2f);
ais=gameObject.AddComponent<AisTrafficLayer>();ais.WorldCoordinates=true;ais.DimensionedVessels=false;
ais.Initialize(view,new GeoPosition(0,0),new Rect(-21e6f,-11e6f,42e6f,22e6f),menu.Bounds,Shader.Find("Sprites/Default"),0,0);
fleet=gameObject.AddComponent<FleetSharing>();fleet.WorldCoordinates=true;fleet.Initialize(view,new GeoPosition(0,0),Shader.Find("Sprites/Default"));
Light l=new GameObject("Selronor sun").AddComponent<Light>();
l.type=LightType.Directional;l.transform.rotation=Quaternion.Euler(45,-35,0);l.intensity=.8f;
RenderSettings.ambientLight=new Color(.35f,.4f,.45f);
// A world handoff is consumed once and then cleared.
if(WorldNavigation.PendingWorld)
{
centre=WorldNavigation.World(WorldNavigation.Latitude,WorldNavigation.Longitude);
distance=WorldNavigation.Distance;
WorldNavigation.PendingWorld=false;
}
UpdateCamera();
}

public void Focus(double lat,double lon,float metres)
{
centre=WorldNavigation.World(lat,lon);mouse.Reset();distance=metres;UpdateCamera();
}

void UpdateCamera()
{
SurfaceCamera.Place(view,centre+mouse.Offset,distance,pitch,yaw,true);
}

void Update()
{
if(Input.GetKeyDown(KeyCode.Tab))menu.Toggle();
if(view==null)return;
MapMouseNavigation.Pointer pointer=MapMouseNavigation.ReadPointer();
float zoom=1;
Vector3 followed;
// Following a target is suspended while the user holds pan.
if(!pointer.PanHeld && rig.TryPrimaryFollow(out followed)){centre=followed;mouse.Reset();}
// Both limits are factors of the current distance: multiplied by distance they give Clearance (or
// 0.00001 of distance if larger) and MaximumDistance.
mouse.Apply(view,centre+mouse.Offset,pointer,MapMouseNavigation.OverPanel(pointer.Position,new Rect(12,12,390,Screen.height-24),Screen.height),ref yaw,ref pitch,ref zoom,Mathf.Max(SurfaceCamera.Clearance/distance,.00001f),SurfaceCamera.MaximumDistance/distance,90);
distance*=zoom;
Vector3 p=centre+mouse.Offset;float mx=(float)(180*data.scale),mz=(float)(90*data.scale);
// With scale 100000, mx is 18e6; x = 18.5e6 becomes Repeat(36.5e6, 36e6) - 18e6 = -17.5e6, so
// panning past the date line reappears on the other side.
if(p.x>mx||p.x<-mx||p.z>mz||p.z<-mz)
{
centre=new Vector3(Mathf.Repeat(p.x+mx,mx*2)-mx,0,Mathf.Clamp(p.z,-mz,mz));mouse.Reset();
}
UpdateCamera();
if(Time.unscaledTime>=next)
{
// Unscaled time keeps streaming going when the time scale is zero.
next=Time.unscaledTime+.25f;
RefreshTiles();
}
// Keep a small amount of in-flight streaming work for responsive panning.
float deadline=Time.realtimeSinceStartup+.003f;
// The deadline is checked only before each build, so one long BuildTile can still overrun the 3 ms
// budget.
for(int i=0;i<4&&pending.Count>0&&Time.realtimeSinceStartup<deadline;i++)
{
int ti=pending.Dequeue();queued.Remove(ti);
if(visibleTiles.Contains(ti)&&!loaded.ContainsKey(ti))BuildTile(ti);
}
// Below 100 km, and outside the quad layout, control passes to the detailed view.
if(distance<100000 && !rig.Quad)
{
Vector2 g=WorldNavigation.Geographic(centre+mouse.Offset);
WorldNavigation.EnterDetail(g.x,g.y,distance);
}
}

void RefreshTiles()
{
level=2;
Camera[] cameras=MapViewportRig.Cameras(view);
List<Plane[]> frusta=new List<Plane[]>();
foreach(Camera c in cameras)if(c.enabled)frusta.Add(GeometryUtility.CalculateFrustumPlanes(c));
HashSet<int> visible=new HashSet<int>();
for(int i=0;i<data.tiles.Length;i++)
{
WorldTile t=data.tiles[i];
// Culling box: 10 * scale square and 100 tall, centred on the tile at height 0.
Bounds b=new Bounds(new Vector3(t.x,0,t.z),new Vector3((float)(data.scale*10),100,(float)(data.scale*10)));
if(frusta.Exists(p=>GeometryUtility.TestPlanesAABB(p,b)))
{
visible.Add(i);
int wanted=2;
foreach(Camera c in cameras)if(c.enabled)
{
// Floored at 1 so a camera inside the box, where ClosestPoint yields its own position, does not
// measure zero.
float d=Mathf.Max(1,Vector3.Distance(c.transform.position,b.ClosestPoint(c.transform.position)));
float m=ChartHoverIndex.MetresPerPixel(c,d);
// For example 5000 m per pixel gives level 1, over 9000 gives level 2, and 1800 or less gives
// level 0; the minimum over cameras keeps the finest level any view needs.
wanted=Mathf.Min(wanted,m>9000?2:(m>1800?1:0));
}
level=Mathf.Min(level,wanted);
// When the camera crosses a level threshold, retire only the
// affected visible tiles. Unchanged tiles remain spatially seamless.
int old;
// The old tile is destroyed at once rather than kept until its replacement builds, so it is
// briefly blank.
if(tileLevels.TryGetValue(i,out old)&&old!=wanted&&loaded.TryGetValue(i,out GameObject stale)){UnityEngine.Object.Destroy(stale);loaded.Remove(i);}
tileLevels[i]=wanted;
if(!loaded.ContainsKey(i)&&queued.Add(i))pending.Enqueue(i);
}
}
visibleTiles=visible;
// A demo must not retain every tile it has ever shown. This is the key
// constant-memory property: only the current view owns GPU/CPU copies.
var remove=new List<int>();
// Off-screen tiles are freed, but their tileLevels entries remain and are overwritten when they
// return.
foreach(var kv in loaded)if(!visible.Contains(kv.Key)){Destroy(kv.Value);remove.Add(kv.Key);}
foreach(int i in remove)loaded.Remove(i);
}

void BuildTile(int index)
{
GameObject root=new GameObject("World geography "+index);
root.transform.SetParent(transform,false);
// Registered before building, so the drain loop in Update will not build this index again.
loaded[index]=root;
int detail=tileLevels[index];
void Surface(string name,WorldMesh source,Material material,float height)
{
// Empty meshes are skipped; 32-bit indices allow more than 65535 vertices per tile.
if(source.vertices.Length==0)return;
var m=new Mesh();m.name=name;m.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
Vector3[] v=new Vector3[source.vertices.Length];
// Lakes sit at 0.025, just above land at 0.015.
for(int i=0;i<v.Length;i++)v[i]=new Vector3(source.vertices[i].x,height,source.vertices[i].z);
m.vertices=v;
m.triangles=source.triangles;m.RecalculateNormals();m.RecalculateBounds();
var g=new GameObject(name);g.transform.SetParent(root.transform,false);
g.AddComponent<MeshFilter>().sharedMesh=m;
g.AddComponent<MeshRenderer>().sharedMaterial=material;
g.AddComponent<OwnedMapMesh>().Mesh=m;
}
void Lines(string name,ChartPath[] paths,Material material)
{
// Coarse LOD intentionally removes short coastal/lake detail while
// retaining source geometry. No fabricated or smoothed vertices.
var lines=new S57Lines();
foreach(ChartPath p in paths)
{
Vector3[] pts=new Vector3[p.points.Length];Bounds b=new Bounds(new Vector3(p.points[0].x,0,p.points[0].z),Vector3.zero);
for(int i=0;i<pts.Length;i++){pts[i]=new Vector3(p.points[i].x,.1f,p.points[i].z);b.Encapsulate(pts[i]);}
// Paths are kept when their bounding-box diagonal reaches 150000 world units at level 2 or 20000
// at level 1, and always at level 0; a 30000-unit outline survives level 1 but not level 2.
if(b.size.magnitude>=(detail==2?150000:detail==1?20000:0))lines.Add(pts,false,true);
}
var m=lines.Mesh();var g=new GameObject(name);g.transform.SetParent(root.transform,false);
g.AddComponent<MeshFilter>().sharedMesh=m;g.AddComponent<MeshRenderer>().sharedMaterial=material;
g.AddComponent<OwnedMapMesh>().Mesh=m;
}
TextAsset resource=Resources.Load<TextAsset>(data.tiles[index].resource+"_"+detail);
WorldLevel geography=JsonUtility.FromJson<WorldLevel>(resource.text);
// JsonUtility copies values; release the raw TextAsset as soon as the tile is parsed.
Resources.UnloadAsset(resource);
Surface("World land",geography.land,land,.015f);
Surface("World lakes",geography.lakes,water,.025f);Lines("World coast",geography.coast,shore);Lines("Lake shores",geography.lakeShores,shore);
// Rivers exist only at the finest level; their per-tile material is handed to OwnedMapMesh on the
// root so it dies with the tile.
if(detail==0)
{
Material rivers=S57Lines.Material(new Color(.25f,.55f,.7f));
rivers.SetFloat("_Width",1f);
Lines("World rivers",geography.rivers,rivers);
root.AddComponent<OwnedMapMesh>().Material=rivers;
}
}

void OnGUI()
{
if(view==null||rig==null)return;
// The caller's skin is restored after drawing.
GUISkin skin=GUI.skin;GUI.skin=menu.Skin;
if(menu.DrawHeader())
{
GUILayout.BeginArea(menu.ContentBounds);
scroll=GUILayout.BeginScrollView(scroll);
GUILayout.Label("SELRONOR • MAAILMANKARTTA");
GUILayout.Label("Rantaviivat, järvet ja joet • Natural Earth\nYleiskartta. Tarkat 3D-aineistot Kotkassa ja Alaskassa.");
if(GUILayout.Button("Kotka • tarkka 3D-merikartta"))WorldNavigation.GoRegion("Kotka3D",60.440,26.940,18000);
if(GUILayout.Button("Alaska / Kiska • tarkka 3D-merikartta"))WorldNavigation.GoRegion("NoaaCharts",51.413,179.280,16000);
if(GUILayout.Button("Koko maailma"))Focus(0,0,26000000);
rig.DrawPanel();
if(menu.Section("AIS • alukset",false))ais.DrawPanel();
if(menu.Section("UXV • jaetut alukset",false))fleet.DrawPanel();
GUILayout.Label("Maailmankartan näkyviä ruutuja: "+loaded.Count+" • LOD "+level);
GUILayout.Label("Merenpohjaa ei muodosteta alueille, joilla syvyysaineisto puuttuu.");
GUILayout.EndScrollView();GUILayout.EndArea();
}
GUI.skin=skin;
}

void OnDestroy()
{
menu.Dispose();
// These three materials are shared by every tile, so only this object destroys them.
if(land!=null)Destroy(land);if(water!=null)Destroy(water);if(shore!=null)Destroy(shore);
}
}

/// <summary>
/// Runtime meshes and materials are not released with their GameObject; destroying a tile root
/// therefore frees them through this component.
/// </summary>
public sealed class OwnedMapMesh:MonoBehaviour
{
public Mesh Mesh;public Material Material;
void OnDestroy(){if(Mesh!=null)Destroy(Mesh);if(Material!=null)Destroy(Material);}
}
}
