/*
 * Smooths track polylines into sampled cubic curves and presents the user's own map items and own
 * vessel on the map cameras. OwnMapPresentation rebuilds one mesh marker per non-label item when
 * asked to refresh, positions and scales those markers per camera in PrepareFor, and draws text
 * labels, glyphs and one hover tooltip in OnGUI. OwnVesselPilot draws a ring and tag at the
 * receiver's position in each viewport and a control panel whose buttons write steering and
 * acceleration into the receiver. The panel rectangles it records each GUI pass back the static
 * OverPanel hit test through the Current instance.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Selronor.Demo {
public static class ObservedTrail {
    // Catmull-Rom style Bezier segments keep sampled ship tracks continuous;
    // control points are clamped to limit overshoot.  Every source fix remains an exact sample.
    public static Vector3[] Smooth(Vector3[] points){
        // Fewer than two points are returned as the same array, not a copy.
        if(points.Length<2)return points;
        var result=new List<Vector3>();
        // Each segment emits 8 samples at t = 0, 1/8 … 7/8 and the last point is appended once, so
        // N points give 8(N−1)+1 samples; 3 points give 17.
        for(int index=0;index<points.Length-1;index++){
            Vector3 point0=points[index];
            Vector3 point1=points[index+1];
            // Control offsets may not exceed a quarter of the segment length; for a segment 4 long
            // the bound is 1.
            float bound=Vector3.Distance(point0,point1)*0.25f;
            // The tangent comes from the neighbours on either side; on the first segment Max(0, …)
            // reuses point0, so the tangent there is point1 − point0.
            Vector3 control0=point0+Vector3.ClampMagnitude((point1-points[Mathf.Max(0,index-1)])/6f,bound);
            Vector3 control1=point1-Vector3.ClampMagnitude((points[Mathf.Min(points.Length-1,index+2)]-point0)/6f,bound);
            for(int step=0;step<8;step++){
                float t=step/8f,inverse=1f-t;
                // Cubic Bernstein form; at t = 0 this is exactly point0, which keeps every source
                // point in the output.
                result.Add(inverse*inverse*inverse*point0+3f*inverse*inverse*t*control0+3f*inverse*t*t*control1+t*t*t*point1);
            }
        }
        result.Add(points[points.Length-1]);
        return result.ToArray();
    }
}

public sealed class OwnMapPresentation:MonoBehaviour{
    VoyageWorkspace workspace;Camera primary;bool dirty;float nextRebuild;GUIStyle labelStyle;
    sealed class Marker{public OwnMapItem Item;public GameObject Node;public Mesh Mesh;public Material Material;}
    readonly List<Marker> markers=new List<Marker>();
    void OnEnable()=>RenderParticipants<OwnMapPresentation>.Add(this);
    void OnDisable()=>RenderParticipants<OwnMapPresentation>.Remove(this);
    public void Refresh()=>dirty=true;
    /// <summary>
    /// Refresh calls that arrive within 0.1 s of the last rebuild are merged: dirty stays set until
    /// the window passes, then one Rebuild runs.
    /// </summary>
    void LateUpdate(){if(dirty&&Time.unscaledTime>=nextRebuild){dirty=false;nextRebuild=Time.unscaledTime+0.1f;Rebuild();}}
    public void Initialize(VoyageWorkspace owner,Camera view,Selronor.Core.GeoPosition origin){workspace=owner;primary=view;}

    public void Rebuild(){
        // Each marker owns its own GameObject, mesh and material, so all three are destroyed
        // before new ones are built.
        foreach(var old in markers){Destroy(old.Node);Destroy(old.Mesh);Destroy(old.Material);}markers.Clear();
        foreach(var item in workspace.Items){
            if(item.kind=="building"||item.kind=="place")continue; // Drawn as text labels instead.
            var node=new GameObject("Own map marker "+item.id);node.transform.SetParent(transform,false);
            var vertices=new List<Vector3>();var indices=new List<int>();
            void Polygon(Vector3[] shape){
                // Fan triangulation around the vertex average: the centre index is taken before
                // adding it, and triangle k joins the centre, vertex k and vertex k+1, wrapping to
                // the first. A quad gives four triangles.
                int center=vertices.Count;vertices.Add(shape.Aggregate(Vector3.zero,(p,q)=>p+q)/shape.Length);
                vertices.AddRange(shape);
                for(int triangle=0;triangle<shape.Length;triangle++)indices.AddRange(new[]{center,center+1+triangle,center+1+(triangle+1)%shape.Length});
            }
            // Scale-independent mast and hand-authored beacon/waypoint shapes.
            Polygon(new[]{new Vector3(-0.65f,0,0),new Vector3(0.65f,0,0),new Vector3(0.65f,15,0),new Vector3(-0.65f,15,0)});
            // Shape 0 is a triangle on top of the mast; the other shapes are centred at height 23
            // with radius 9.
            if(item.shape==0)Polygon(new[]{new Vector3(0,32,0),new Vector3(-10,14,0),new Vector3(10,14,0)});
            else{int n=item.shape==1?24:(item.shape==4?10:4);var poly=new Vector3[n];for(int i=0;i<n;i++){float a=(i*360f/n+(item.shape==2?45:0))*Mathf.Deg2Rad,r=item.shape==4&&i%2==1?4.5f:9;poly[i]=new Vector3(Mathf.Sin(a)*r,23+Mathf.Cos(a)*r,0);}Polygon(poly);}
            // White vertex colours leave the tint to the material colour.
            var mesh=new Mesh{vertices=vertices.ToArray(),triangles=indices.ToArray(),colors=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.white,vertices.Count))};mesh.RecalculateBounds();
            // A separate material per marker lets PrepareFor recolour one marker without affecting
            // the others.
            var material=new Material(Resources.Load<Shader>("Waterways/MarineAnnotations")){color=item.colour,renderQueue=3390};
            node.AddComponent<MeshFilter>().sharedMesh=mesh;node.AddComponent<MeshRenderer>().sharedMaterial=material;
            markers.Add(new Marker{Item=item,Node=node,Mesh=mesh,Material=material});
        }
    }
    Vector3 Anchor(OwnMapItem item){
        var point=workspace.World(item.lat,item.lon);
        // Terrain below zero is clamped to zero; the marker sits 0.5 above the surface, or at 0.5
        // when no height is found.
        if(ChartAnnotationSurface.TryHeight(point.x,point.z,out float height))point.y=Mathf.Max(0,height)+0.5f; else point.y=0.5f;
        return point;
    }
    public void PrepareFor(Camera camera){foreach(var marker in markers){
        Vector3 point=Anchor(marker.Item);
        Vector3 at=camera.WorldToScreenPoint(point);float m=ChartHoverIndex.MetresPerPixel(camera,at.z);
        bool routeVisible=workspace.RouteVisible(marker.Item.routeId);
        // Markers behind the near plane, on a hidden route, or where the metres-per-pixel value
        // reaches 80 are switched off.
        bool visible=marker.Item.visible&&routeVisible&&at.z>camera.nearClipPlane&&m<80;
        marker.Node.SetActive(visible);
        // Only the camera's yaw is copied, so the flat shape stays upright. Scale grows with
        // metres per pixel and item size, and night mode overrides the item colour.
        if(visible){marker.Node.transform.position=point;marker.Node.transform.rotation=Quaternion.Euler(0,camera.transform.eulerAngles.y,0);marker.Node.transform.localScale=Vector3.one*m*marker.Item.size;marker.Material.color=NavigationNight.Active?new Color(0.8f,0.1f,0.07f):marker.Item.colour;}
    }}
    void OnGUI(){
        // Nothing is drawn while the observation mode of AisGulfDemo is active.
        if(primary==null||workspace==null||GetComponent<AisGulfDemo>()?.Observation?.Active==true)return;
        Vector2 hovered=Input.mousePosition;string tooltip="";
        if(labelStyle==null)labelStyle=new GUIStyle(GUI.skin.label){fontSize=13,fontStyle=FontStyle.Bold,richText=false};
        // The cached style is re-coloured on every call, so night mode takes effect without
        // rebuilding it.
        var style=labelStyle;style.normal.textColor=NavigationNight.Active?new Color(0.8f,0.14f,0.1f):new Color(0.07f,0.09f,0.12f);
        // Labels are drawn once per viewport camera; an item visible in two viewports gets two
        // labels.
        foreach(var camera in MapViewportRig.Cameras(primary)){foreach(var item in workspace.Items.Where(p=>p.visible&&workspace.RouteVisible(p.routeId))){
            Vector3 point=Anchor(item);Vector3 at=camera.WorldToScreenPoint(point);
            if(at.z<=camera.nearClipPlane)continue;
            if(!camera.pixelRect.Contains(at))continue;
            if(ChartHoverIndex.MetresPerPixel(camera,at.z)>80)continue;
            // GUI coordinates run top-down, so the screen y is flipped with Screen.height.
            var position=new Vector2(at.x+14,Screen.height-at.y-20);
            if(item.kind=="building"||item.kind=="place")GUI.Label(new Rect(position.x,position.y,220,30),item.name,style);
            else{var color=GUI.color;GUI.color=NavigationNight.Active?new Color(0.9f,0.2f,0.1f):item.colour;GUI.Label(new Rect(at.x-5,Screen.height-at.y-29*item.size-10,18,22),item.kind=="dock"?"H":"!",style);GUI.color=color;}
            var glyph=new Vector2(at.x,at.y+23*item.size);
            // Hover hits within 24 px of the anchor (576 = 24²) or 18 px of the glyph point (324 =
            // 18²); when several items match, the last one in the loop supplies the tooltip.
            if(camera.pixelRect.Contains(hovered)&&(((Vector2)at-hovered).sqrMagnitude<576||(glyph-hovered).sqrMagnitude<324))tooltip=item.name+"\n"+item.text+"\nOma "+item.kind+" • Ctrl+napsauta muokattavaksi";
        }}
        if(tooltip.Length>0&&!VoyageWorkspace.OverPanel(hovered))MapTooltip.Draw(new Rect(hovered.x+18,Screen.height-hovered.y+18,390,100),tooltip,-100);
    }
    /// <summary>
    /// Null checks skip Unity objects that are already destroyed.
    /// </summary>
    void OnDestroy(){foreach(var item in markers){if(item.Node!=null)Destroy(item.Node);if(item.Mesh!=null)Destroy(item.Mesh);if(item.Material!=null)Destroy(item.Material);}}
}

// Controls the user's own vessel rather than a replay of historical AIS.
// This component drives only NavigationReceiver panel input.
public sealed class OwnVesselPilot:MonoBehaviour{
    /// <summary>
    /// Current is set by Initialize and cleared in OnDestroy only if it still refers to this
    /// instance.
    /// </summary>
    public static OwnVesselPilot Current;public bool Visible=true;
    readonly List<Rect> panels=new List<Rect>();
    /// <summary>
    /// The panel rectangles are stored in GUI coordinates, so the input y is flipped before
    /// testing.
    /// </summary>
    public static bool OverPanel(Vector2 p){if(Current==null)return false;var point=new Vector2(p.x,Screen.height-p.y);return Current.panels.Exists(r=>r.Contains(point));}
    Camera primary;NavigationReceiver gps;
    public void Initialize(Camera camera,NavigationReceiver receiver){primary=camera;gps=receiver;Current=this;}
    void OnGUI(){
        if(gps==null||primary==null)return;
        // Panel input is reset before any early return, so steering and acceleration hold only
        // while a RepeatButton is pressed during this pass and never stay stuck when the panel is
        // hidden.
        panels.Clear();gps.PanelSteering=gps.PanelAcceleration=0;
        if(GetComponent<AisGulfDemo>()?.Observation?.Active==true)return;
        if(!Visible||!gps.TryPosition(out Vector3 ownWorld))return;
        var previousSkin=GUI.skin;if(MapSettingsMenu.SharedSkin!=null)GUI.skin=MapSettingsMenu.SharedSkin;
        var cameras=MapViewportRig.Cameras(primary);bool followed=false;
        for(int screen=0;screen<cameras.Length;screen++){
            var camera=cameras[screen];Vector3 at=camera.WorldToScreenPoint(ownWorld);
            if(at.z>camera.nearClipPlane&&camera.pixelRect.Contains(at)){
                Vector2 p=new Vector2(at.x,Screen.height-at.y);
                Color markerColour=NavigationNight.Active?new Color(0.9f,0.08f,0.06f):new Color(1,0.38f,0.08f);
                // 24 line strokes form a ring of radius 20 px around the vessel.
                for(int s=0;s<24;s++){float a=s*Mathf.PI*2/24,b=(s+1)*Mathf.PI*2/24;RouteNavigationOverlay.Stroke(p+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*20,p+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*20,markerColour,2);}
                var label=new Rect(p.x+24,p.y-14,110,28);
                GUI.DrawTexture(label,Texture2D.whiteTexture,ScaleMode.StretchToFill,false,0,new Color(.055f,.085f,.12f),0,4);
                GUI.Label(label,gps.Simulating?"OMA • SIM":"OMA VENE");
            }
            // A panel is drawn for each viewport that follows the own vessel.
            if(MapViewportRig.Current!=null&&MapViewportRig.Current.FollowingOwn(screen)){Panel(camera,screen);followed=true;}
        }
        // While simulating with no following viewport, the panel falls back to the primary camera
        // so the vessel can still be steered.
        if(!followed&&gps.Simulating)Panel(primary,0);
        GUI.skin=previousSkin;
    }
    void Panel(Camera camera,int index){
        // Viewports smaller than 250 px on either side get no panel and no hit-test rectangle.
        Rect viewport=camera.pixelRect;if(viewport.width<250||viewport.height<250)return;
        // The box sits 12 px in from the viewport's right edge, with y converted to GUI space; it
        // is recorded for OverPanel.
        Rect box=new Rect(viewport.xMax-238,Screen.height-viewport.yMin-237,226,225);panels.Add(box);
        GUI.DrawTexture(box,Texture2D.whiteTexture,ScaleMode.StretchToFill,false,0,NavigationNight.Active?new Color(.065f,.005f,.007f):new Color(.055f,.085f,.12f),0,8);
        GUILayout.BeginArea(new Rect(box.x+10,box.y+8,box.width-20,box.height-16));
        GUILayout.Label(gps.Simulating?"OMA VENE • SIMULAATIO":"OMA VENE • GPS");
        GUILayout.Label(gps.Fix.Speed.ToString("F1")+" kn   "+gps.Fix.Course.ToString("000")+"°");
        // The steering buttons work only in simulation; GUI.enabled is restored after them, so the
        // course-up button stays active.
        var wasEnabled=GUI.enabled;GUI.enabled=gps.Simulating;
        GUILayout.BeginHorizontal();if(GUILayout.RepeatButton("◀"))gps.PanelSteering=-25;if(GUILayout.RepeatButton("▲"))gps.PanelAcceleration=2;if(GUILayout.RepeatButton("▶"))gps.PanelSteering=25;GUILayout.EndHorizontal();
        // STOP writes zero speed directly into the fix rather than going through the panel
        // acceleration.
        GUILayout.BeginHorizontal();if(GUILayout.RepeatButton("▼"))gps.PanelAcceleration=-3;if(GUILayout.Button("STOP"))gps.Fix.Speed=0;GUILayout.EndHorizontal();GUI.enabled=wasEnabled;
        if(GUILayout.Button("Menosuunta ylös"))MapViewportRig.Current?.EnableCourseUp(index);
        GUILayout.Label("↑↓ nopeus • ←→ ohjaus");GUILayout.EndArea();
    }
    void OnDestroy(){if(Current==this)Current=null;}
}
}
