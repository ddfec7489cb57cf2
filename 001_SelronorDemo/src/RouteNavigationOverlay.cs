/*
 * Draws the route for each map camera during OnGUI as numbered point glyphs, leg arrows and
 * bearing badges, with a caption. It also finds the route segment nearest the pointer among
 * unaccepted issues and shows a tooltip for it, and a plain left click there opens the issues in
 * VoyageWorkspace. Initialize must supply the camera and panel before anything is drawn, and
 * SetRoute supplies the points and bearings. OnGUI temporarily points `view` at each mapped
 * camera, so Draw and ScreenPoint project through that camera, and then restores the original.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class RouteNavigationOverlay : MonoBehaviour
    {
        public bool Draft;
        public bool ManualAcceptance;
        public RouteAppearance Appearance = new RouteAppearance();
        public bool Visible = true, Caption = true, ShowLegs = true;
        public IList<RouteIssue> Issues = Array.Empty<RouteIssue>();
        internal Vector2? TestPointer;
        public bool DiagnosticsStale;
        readonly List<Vector3> points = new List<Vector3>();
        readonly List<double> bearings = new List<double>();
        Camera view; Rect panel; GUIStyle label; string routeName;
        public int PointCount => points.Count;
        public void Initialize(Camera camera, Rect settings) { view = camera; panel = settings; }
        /// <summary>
        /// Copies the points and precomputes one bearing per leg, so bearings[i] belongs to the leg
        /// from point i to point i+1; n points give n-1 bearings.
        /// </summary>
        public void SetRoute(string name, IList<Vector3> route, Func<Vector3,Vector3,double> bearing)
        {
            routeName = name;
            points.Clear(); bearings.Clear();
            foreach (var p in route) points.Add(p);
            for (int i = 1; i < route.Count; i++) bearings.Add(bearing(route[i-1], route[i]));
        }
        /// <summary>
        /// Legs shorter than 80 GUI pixels get neither an arrow nor a bearing badge.
        /// </summary>
        public static bool ArrowFits(Vector2 a, Vector2 b) => Vector2.Distance(a,b) >= 80f;
        public static void Stroke(Vector2 a, Vector2 b, Color colour, float width)
        {
            // Rotates the GUI matrix around a by the angle of b-a, so a horizontal strip of length
            // |b-a| centred on a.y lies along the segment; the matrix and colour are restored for
            // later GUI calls.
            var old=GUI.matrix; var oldc=GUI.color; var d=b-a; GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg,a);
            GUI.color=colour; GUI.DrawTexture(new Rect(a.x,a.y-width/2,d.magnitude,width),Texture2D.whiteTexture); GUI.color=oldc; GUI.matrix=old;
        }
        public static void Arrow(Vector2 a, Vector2 b, Color colour, float fraction = .55f)
        {
            // The arrowhead sits at the given fraction of the leg, with two barbs 13 pixels back
            // and 7 to each side; a 5-wide contrast outline is stroked first, then the 2.5-wide
            // colour on top.
            var dir=(b-a).normalized; var p=Vector2.Lerp(a,b,fraction); var per=new Vector2(-dir.y,dir.x);
            foreach(var (w,c) in new[]{(5f,NavigationNight.Active?new Color(.18f,.01f,.01f):Color.white),(2.5f,colour)}){ Stroke(p-dir*13+per*7,p,c,w); Stroke(p-dir*13-per*7,p,c,w); }
        }
        public static void Glyph(Vector2 centre, int kind, Color colour)
        {
            // Kind 4 is a 10-corner star alternating radius 14 and 7, kind 2 is a triangle, and
            // kind 0 is a 24-gon approximating a circle; any other kind has 4 corners, and kind 1
            // is turned 45° into an axis-aligned square.
            int corners = kind == 4 ? 10 : kind == 2 ? 3 : kind == 0 ? 24 : 4;
            var pts = new Vector2[corners];
            for(int i=0;i<corners;i++){ float angle=(i*360f/corners+(kind==1?45:0))*Mathf.Deg2Rad; float r=kind==4&&i%2==1?7:14; pts[i]=centre+new Vector2(Mathf.Sin(angle),-Mathf.Cos(angle))*r; }
            for(int i=0;i<corners;i++) Stroke(pts[i],pts[(i+1)%corners],colour,3);
        }
        bool ScreenPoint(Vector3 world,out Vector2 point)
        {
            // Unity screen y points up and GUI y points down, hence the flip; the point must be in
            // front of the near plane, inside the viewport, and off the panel and overlays.
            var sp=view.WorldToScreenPoint(world); point=new Vector2(sp.x,Screen.height-sp.y);
            return sp.z>view.nearClipPlane && view.pixelRect.Contains(sp) && !panel.Contains(point) && !NavigationReadout.Bounds.Contains(point) && !MapCompass.Bounds.Contains(point);
        }
        /// <summary>
        /// Also excludes VoyageController's bounds, which ScreenPoint does not check.
        /// </summary>
        bool Clear(Vector2 p)=>p.x>=0&&p.x<Screen.width&&p.y>=0&&p.y<Screen.height&&!panel.Contains(p)&&!NavigationReadout.Bounds.Contains(p)&&!MapCompass.Bounds.Contains(p)&&!VoyageController.Bounds.Contains(p);
        public RouteIssue IssueAt(Camera camera, Vector2 guiPoint)
        {
            // pixelRect is in bottom-up screen coordinates, so the GUI point is flipped back
            // before testing.
            if (!Visible || camera == null || !camera.enabled || !camera.pixelRect.Contains(new Vector2(guiPoint.x, Screen.height - guiPoint.y))) return null;
            int best = -1; float distance = 14f * 14f;
            // Negative segment indices are skipped, and i+1 < points.Count keeps both endpoints in
            // range.
            foreach(var issue in Issues ?? Array.Empty<RouteIssue>()) if(!issue.accepted) for(int i=issue.firstSegment;i<=issue.lastSegment&&i+1<points.Count;i++)
            {
                if(i<0) continue;
                var a=camera.WorldToScreenPoint(points[i]); var b=camera.WorldToScreenPoint(points[i+1]); if(a.z<=camera.nearClipPlane||b.z<=camera.nearClipPlane) continue;
                // t clamped to [0,1] gives the closest point on the segment; for example, a=(0,0),
                // v=(100,0) and pointer (50,10) give t=.5 and d=100, within 196.
                var x=new Vector2(a.x,Screen.height-a.y); var v=new Vector2(b.x,Screen.height-b.y)-x; float t=v.sqrMagnitude<.0001f?0:Mathf.Clamp01(Vector2.Dot(guiPoint-x,v)/v.sqrMagnitude); float d=(guiPoint-x-v*t).sqrMagnitude;
                if(d<=distance){distance=d;best=i;}
            }
            // The result covers only the nearest segment, merging the flags and distinct messages
            // of every unaccepted issue that spans it.
            if(best<0) return null; var result=new RouteIssue{firstSegment=best,lastSegment=best,message=""};
            foreach(var issue in Issues) if(!issue.accepted&&issue.firstSegment<=best&&issue.lastSegment>=best){result.problems|=issue.problems;if(!result.message.Contains(issue.message))result.message+=(result.message.Length>0?"\n":"")+issue.message;}
            return result;
        }
        public string IssueText(RouteIssue issue)
        {
            var state = DiagnosticsStale
                ? "Edellisen laskennan merkintä. Laske reitti uudelleen."
                : "Napsauta ongelmaviivaa avataksesi kuittaukset. Muokkaa reittiä tai hyväksy ongelmakohta reittistudiossa.";
            // Segment i joins points i+1 and i+2 in 1-based numbering, so segments 0 to 2 show
            // "1–4".
            return "REITTIEHDOTUKSEN ONGELMA • " + routeName + "\nPistevälit " + (issue.firstSegment + 1) + "–" + (issue.lastSegment + 2) + "\n" + issue.message + "\n" + state;
        }
        void OnGUI()
        {
            if (GetComponentInParent<AisGulfDemo>()?.Observation?.Active ?? false) return;
            if (view == null) return;
            var camera = view;
            var pointer = TestPointer ?? new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            RouteIssue hovered = null;
            // Every mapped camera draws, and a hit found through a later camera replaces an
            // earlier one.
            foreach (var mapped in MapViewportRig.Cameras(camera)) { view = mapped; Draw(); hovered = IssueAt(mapped, pointer) ?? hovered; }
            view = camera;
            // The pointer is converted back to bottom-up coordinates for the panel checks.
            var mouse = new Vector2(pointer.x, Screen.height - pointer.y);
            if (hovered != null && Clear(pointer) && !VoyageWorkspace.OverPanel(mouse) && !OwnVesselPilot.OverPanel(mouse) && !MapViewportRig.OverControls(mouse))
            {
                MapTooltip.Draw(new Rect(pointer.x + 18, pointer.y + 18, 430, 100), IssueText(hovered), -150);
                // Only a left click without Ctrl or Shift opens the issues, and Use consumes the
                // event.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && !Event.current.control && !Event.current.shift && GetComponent<VoyageWorkspace>() != null)
                { GetComponent<VoyageWorkspace>().OpenRouteIssues(hovered.firstSegment); Event.current.Use(); }
            }
        }
        bool HasActiveIssues() { foreach (var issue in Issues ?? Array.Empty<RouteIssue>()) if (!issue.accepted) return true; return false; }
        void Draw()
        {
            // The label style is built lazily because GUI.skin is only usable inside OnGUI;
            // occupied collects placed rects for decluttering, and at most 40 point glyphs are
            // drawn.
            if(!Visible||points.Count==0||view==null||!view.enabled)return; if(label==null)label=new GUIStyle(GUI.skin.label){fontSize=12,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter}; label.normal.textColor=NavigationNight.Active?new Color(.75f,.12f,.10f):Color.white; var occupied=new List<Rect>(); int drawn=0;
            for(int i=0;i<points.Count&&drawn<40;i++){
                bool shown=ScreenPoint(points[i],out var p);var box=new Rect(p.x-14,p.y-14,28,28);
                // A point whose 28-pixel box overlaps an earlier box is skipped, but its outgoing
                // leg is still processed.
                if(shown&&!occupied.Exists(r=>r.Overlaps(box))){Glyph(p,Appearance.pointShape,NavigationNight.Active?new Color(.8f,.10f,.07f):Appearance.colour);GUI.Label(box,(i+1).ToString(),label);occupied.Add(box);drawn++;}
                if(!ShowLegs||i+1>=points.Count)continue;
                // Legs need both ends in front of the near plane but are not clipped to the
                // viewport.
                var a=view.WorldToScreenPoint(points[i]);var b=view.WorldToScreenPoint(points[i+1]);if(a.z<=view.nearClipPlane||b.z<=view.nearClipPlane)continue;var pa=new Vector2(a.x,Screen.height-a.y);var pb=new Vector2(b.x,Screen.height-b.y);
                if(!ArrowFits(pa,pb)||!Clear(Vector2.Lerp(pa,pb,.55f)))continue;Arrow(pa,pb,NavigationNight.Active?new Color(.8f,.12f,.10f):Appearance.colour);
                // The badge sits at 35% of the leg so it stays clear of the arrow at 55%.
                var mid=Vector2.Lerp(pa,pb,.35f);var badge=new Rect(mid.x-32,mid.y-12,64,24);if(!Clear(mid)||panel.Overlaps(badge)||NavigationReadout.Bounds.Overlaps(badge)||occupied.Exists(q=>q.Overlaps(badge)))continue;GUI.Box(badge,GUIContent.none);GUI.Label(badge,NavigationReadout.Degrees(bearings[i]),label);occupied.Add(badge);
            }
            // ManualAcceptance takes precedence over Draft in the caption prefix.
            if(Caption)GUI.Label(new Rect(view.pixelRect.x+10,Screen.height-view.pixelRect.yMin-30,440,24),(ManualAcceptance?"KÄYTTÄJÄN HYVÄKSYMÄ • ":Draft?"EHDOTUS • ":"REITTI • ")+routeName+" • "+(HasActiveIssues()?"PUNAINEN: ONGELMAOSUUS":"pisteet / tosisuuntimat"),label);
        }
    }
}
