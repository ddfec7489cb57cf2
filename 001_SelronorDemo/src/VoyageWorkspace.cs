/*
 * Provides an in-game studio window and mouse/keyboard editing for one voyage plan and a list of
 * the user's own map items, all held by the VoyageController passed to Initialize. Initialize must
 * run first, because Update, OnGUI and every panel read the controller without a null check.
 * Update loads stored items once the controller's store is ready. It then turns Ctrl/Shift clicks
 * on the sea surface into picking, dragging, deleting, new items or new waypoints. OnGUI draws a
 * three-tab window (routes, own items, vessel) whose edits write back into the controller's plan,
 * the store or PlayerPrefs. The static Current lets other components test whether the pointer is
 * over the window and look up building aliases.
 */
using Core = Selronor.Core;
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using UnityEngine;
namespace Selronor.Demo
{
public sealed class VoyageWorkspace : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize and cleared in OnDestroy only if it still points at the destroyed
    /// instance, so the most recently initialized workspace wins.
    /// </summary>
    public static VoyageWorkspace Current;
    /// <summary>
    /// Input.mousePosition has its origin at the bottom-left, while GUI rectangles start at the
    /// top-left, so y is flipped first. For example, with Screen.height 1080, a mouse y of 900
    /// becomes GUI y 180, which is inside the default window starting at y 140.
    /// </summary>
    public static bool OverPanel(Vector2 screen) => Current != null && Current.Visible && Current.window.Contains(new Vector2(screen.x, Screen.height - screen.y));
    public bool Visible, Editing = true;
    public RoutePreference Preference;
    /// <summary>
    /// Kept in memory and mirrored to controller.Store through SaveItem and DeleteSelected; it is
    /// filled once in Update when the store becomes ready.
    /// </summary>
    public readonly List<OwnMapItem> Items = new List<OwnMapItem>();
    public PlanningVessel Vessel = new PlanningVessel();
    public string Status = "Ctrl+napsautus: reittipiste. Shift+napsautus: oma kohde. Ctrl+raahaus: siirrä omaa kohdetta tai reittipistettä.";
    /// <summary>
    /// Default position and size; OnGUI shrinks and clamps it every frame so it stays on screen.
    /// </summary>
    Rect window = new Rect(415, 140, 610, 660);
    PersonalPortalBridge portal; VoyageController controller; AisGulfDemo overview; NavigationReceiver gps; Camera primary; Core.GeoPosition origin; OwnMapPresentation presentation; SavedRoutePresentation savedPresentation;
    /// <summary>
    /// tab 0 is routes, 1 is own items and 2 is vessel. A selectedPoint of -1 and an empty
    /// selectedId mean nothing is selected. awaitingVesselPlan holds the id of a plan whose routing
    /// waits for vessel confirmation, and a non-empty deleteId means a saved-route deletion awaits
    /// confirmation.
    /// </summary>
    int tab, selectedPoint = -1, issuePage; Vector2 scroll; string selectedId = "", query = "", newKind = "note", transfer = "", awaitingVesselPlan = "", deleteId = "";
    /// <summary>
    /// numbers caches the raw text of each numeric field by its title, so partial input survives
    /// between GUI frames. undoItem and undoPlan are JSON snapshots, and Undo restores the item
    /// snapshot in preference to the plan one.
    /// </summary>
    bool loaded, drag; readonly Dictionary<string,string> numbers = new Dictionary<string,string>(); string undoItem, undoPlan;
    /// <summary>
    /// True only while the current plan is the one recorded by RecalculateRoute as waiting and it
    /// still has a start and an end point.
    /// </summary>
    bool RouteWaitingForVessel => awaitingVesselPlan == controller.Plan.id && controller.Plan.points.Count >= 2;
    public void Initialize(VoyageController owner, AisGulfDemo map, NavigationReceiver receiver, Camera camera, Core.GeoPosition frame)
    { Current=this; controller=owner; portal=gameObject.AddComponent<PersonalPortalBridge>(); portal.Initialize(owner,this); overview=map; gps=receiver; primary=camera; origin=frame; presentation=gameObject.AddComponent<OwnMapPresentation>(); presentation.Initialize(this,camera,frame); savedPresentation=gameObject.AddComponent<SavedRoutePresentation>(); savedPresentation.Initialize(owner,this,camera); transfer=Path.Combine(Application.persistentDataPath,"Selronor-omat-kohteet.json"); }
    /// <summary>
    /// Projects latitude/longitude relative to origin onto the horizontal plane; y is always 0.
    /// </summary>
    public Vector3 World(double lat,double lon){ var p=Core.AisTraffic.Project(origin,new Core.GeoPosition(lat,lon)); return new Vector3((float)p.X,0,(float)p.Z); }
    /// <summary>
    /// Inverse of World: the horizontal distance from origin and the bearing atan2(x,z) in degrees,
    /// so +z is 0° and +x is 90°. For example, (100,0,0) travels 100 units at 90°. The point is
    /// stamped with the current UTC ticks.
    /// </summary>
    public VoyagePoint Geographic(Vector3 p){ var g=Core.OpenCpnGeodesy.TravelWorld(origin,Math.Sqrt(p.x*p.x+p.z*p.z),Math.Atan2(p.x,p.z)*180/Math.PI); return new VoyagePoint{lat=g.Latitude,lon=g.Longitude,utc=DateTime.UtcNow.Ticks}; }
    /// <summary>
    /// Includes hidden items too; y carries the protective radius rather than a height.
    /// </summary>
    public IList<Vector3> RoutingHazards() => Items.Where(p=>p.kind=="rock"||p.kind=="shoal"||p.kind=="danger").Select(p=>{var v=World(p.lat,p.lon);v.y=p.radius;return v;}).ToArray();
    /// <summary>
    /// Returns an empty string when no workspace exists or no building item matches the source id.
    /// </summary>
    public static string BuildingAlias(string source) => Current?.Items.FirstOrDefault(p=>p.kind=="building"&&p.sourceId==source)?.name ?? "";
    public bool PersonalItemsReady => loaded;
    public void Refresh()=>presentation.Refresh();
    public void ReloadPersonalItems()
    { Items.Clear(); Items.AddRange(controller.Store.LoadItems()); controller.HazardsChanged(); Refresh(); RefreshSaved(); }
    public void RefreshSaved()=>savedPresentation?.Refresh();
    /// <summary>
    /// Shows the page holding the first unaccepted issue that covers the segment, 8 issues per
    /// page. An index of 17 gives page 2, and when nothing is found FindIndex's -1 is clamped to
    /// page 0.
    /// </summary>
    public void OpenRouteIssues(int segment)
    { Visible=true; tab=0; selectedPoint=segment; int found=controller.Plan.issues.FindIndex(i=>!i.accepted&&i.firstSegment<=segment&&i.lastSegment>=segment); issuePage=Math.Max(0,found)/8; scroll=Vector2.zero; Status="Valitse ongelmakohdan Hyväksy-painike. Hyväksynnän voi perua samasta luettelosta."; }
    /// <summary>
    /// An empty id is always visible. The open plan follows its own appearance flag. Any other id
    /// is shown when it is unknown to Saved or saved with showInBackground.
    /// </summary>
    public bool RouteVisible(string id) => string.IsNullOrEmpty(id)||(id==controller.Plan.id&&controller.Plan.appearance.visible)||(id!=controller.Plan.id&&(!controller.Saved.Any(p=>p.id==id)||controller.Saved.Any(p=>p.id==id&&p.showInBackground)));
    /// <summary>
    /// Notes are linked to the current plan id; other kinds get an empty routeId. The item is
    /// persisted immediately, selected, and the own-items tab is opened.
    /// </summary>
    public OwnMapItem AddItem(Vector3 at,string kind="note",string sourceId="")
    { var g=Geographic(at); var item=new OwnMapItem{lat=g.lat,lon=g.lon,kind=kind,name=kind=="rock"?"Oma kivi":kind=="shoal"?"Oma kari":kind=="dock"?"Kotilaituri":kind=="building"?"Rakennuksen oma nimi":"Huomio",sourceId=sourceId,routeId=kind=="note"?controller.Plan.id:""}; Items.Add(item); selectedId=item.id; selectedPoint=-1; SaveItem(item); Refresh(); Visible=true; tab=1; return item; }
    /// <summary>
    /// Hazard kinds notify the controller so routing sees the change. Failures, including a store
    /// that is not ready, are reported in Status instead of being thrown.
    /// </summary>
    public void SaveItem(OwnMapItem item){ try{ if(controller.Store==null) throw new Exception("Tallennus ei vielä käytettävissä."); controller.Store.SaveItem(item); if(item.kind=="rock"||item.kind=="shoal"||item.kind=="danger") controller.HazardsChanged(); Status="Oma kohde tallennettu.";}catch(Exception x){Status=x.Message;}}
    OwnMapItem Selected=>Items.FirstOrDefault(p=>p.id==selectedId);
    void Update()
    {
        // Runs once: loaded is set before the try, so a failing load is not retried. The vessel
        // comes from the saved PlayerPrefs profile, or else from the GPS receiver's dimensions.
        if(!loaded&&controller.StoreReady){loaded=true;try{Items.AddRange(controller.Store.LoadItems()); var vessel=PlayerPrefs.GetString("Route.SelectedVessel",""); Vessel=vessel.Length>0?JsonUtility.FromJson<PlanningVessel>(vessel):new PlanningVessel{length=gps.Length,beam=gps.Beam,draft=gps.Draft};}catch(Exception x){Status=x.Message;} Refresh();}
        // Loading above happens even when editing is off; everything below needs Editing and
        // application focus.
        if(!Editing||!Application.isFocused) return; bool mod=Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl), shift=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift); var mouse=(Vector2)Input.mousePosition;
        // Releasing the button ends a drag and persists a moved item; waypoint moves were already
        // passed to the controller while dragging.
        if(Input.GetMouseButtonUp(0)&&drag){drag=false;if(Selected!=null)SaveItem(Selected);return;}
        // Clicks over any panel or map control belong to that UI and are ignored here.
        if(OverPanel(mouse)||VoyageController.OverPanel(mouse)||OwnVesselPilot.OverPanel(mouse)||MapMouseNavigation.OverPanel(mouse,new Rect(12,12,390,Screen.height-24),Screen.height)||MapViewportRig.OverControls(mouse)) return;
        var camera=MapViewportRig.PointerCamera(primary,mouse);
        // Movement continues only while Ctrl is held. If Ctrl is released, the drag flag stays set
        // until mouse-up but nothing moves.
        if(drag&&mod&&Input.GetMouseButton(0)){if(SurfaceCamera.Raycast(camera.ScreenPointToRay((Vector3)mouse),out var hit,120000000)){if(Selected!=null){var g=Geographic(hit);Selected.lat=g.lat;Selected.lon=g.lon;Refresh();} else if(selectedPoint>=0){controller.MoveWaypoint(selectedPoint,hit);} }return;}
        if(Input.GetKeyDown(KeyCode.Delete)&&mod){DeleteSelected();return;}
        // Plain clicks without Ctrl or Shift are left to other map handlers.
        if(!Input.GetMouseButtonDown(0)||!(mod||shift))return;
        if(!SurfaceCamera.Raycast(camera.ScreenPointToRay((Vector3)mouse),out var p,120000000))return;
        controller.SetEditing(false); selectedId=""; selectedPoint=-1;
        // best starts at 400 squared pixels, a 20-pixel pick radius; a marker 15 px away gives 225
        // and is picked. s.z above the near plane skips markers behind the camera. Only visible
        // items can be picked.
        float best=400; foreach(var q in Items.Where(i=>i.visible)){var s=camera.WorldToScreenPoint(World(q.lat,q.lon)); float d=((Vector2)s-mouse).sqrMagnitude; if(s.z>camera.nearClipPlane&&d<best){best=d;selectedId=q.id;}}
        // Waypoints are considered only when no item was hit, so items win over route points at
        // the same spot.
        if(selectedId.Length==0) for(int i=0;i<controller.Plan.points.Count;i++){var wp=controller.Plan.points[i];var s=camera.WorldToScreenPoint(World(wp.lat,wp.lon));float d=((Vector2)s-mouse).sqrMagnitude;if(s.z>camera.nearClipPlane&&d<best){best=d;selectedPoint=i;}}
        // Selecting opens the matching tab. With Ctrl a drag starts and a snapshot is taken for
        // undo.
        if(selectedId.Length>0||selectedPoint>=0){Visible=true;tab=selectedPoint<0?1:0;drag=mod;if(drag){undoItem=Selected!=null?JsonUtility.ToJson(Selected):null;undoPlan=selectedPoint>=0?JsonUtility.ToJson(controller.Plan):null;}return;}
        // Ctrl+Shift over a hovered building creates a building alias item instead of a generic
        // one.
        if(mod&&shift&&overview.Topography!=null&&overview.Topography.HoveredBuilding&&overview.Topography.HoveredId.Length>0){AddItem(p,"building",overview.Topography.HoveredId);return;}
        if(shift){AddItem(p,newKind);return;}
        AddRoutePoint(p);
    }
    /// <summary>
    /// Appends a waypoint and selects it. Controller editing stays on until there are two points,
    /// and only reaching exactly two points starts routing automatically.
    /// </summary>
    public void AddRoutePoint(Vector3 point)
    {
        controller.AddWaypoint(point);
        selectedPoint=controller.Plan.points.Count-1;Visible=true;tab=0;scroll=Vector2.zero;
        controller.SetEditing(controller.Plan.points.Count<2);
        if(controller.Plan.points.Count<2)awaitingVesselPlan="";
        if(controller.Plan.points.Count==2)RecalculateRoute();
    }
    public void RecalculateRoute()
    {
        // Ignored while a calculation is already running.
        if(controller.Planning)return;
        // The JSON round trip gives the plan its own vessel copy, so later edits in the vessel tab
        // don't change it.
        controller.Plan.preference=Preference;controller.Plan.vessel=JsonUtility.FromJson<PlanningVessel>(JsonUtility.ToJson(Vessel));
        // With an unconfirmed vessel the plan id is recorded, so confirming in VesselPanel can
        // restart routing.
        awaitingVesselPlan=controller.Plan.points.Count>=2&&!Vessel.confirmed?controller.Plan.id:"";
        controller.PlanAutomatic(false);
        Visible=true;scroll=Vector2.zero;
        if(RouteWaitingForVessel)tab=2;
    }
    /// <summary>
    /// A selected item takes precedence over a selected waypoint. Each branch stores its snapshot
    /// for Undo and clears the other snapshot.
    /// </summary>
    void DeleteSelected(){try{var item=Selected;if(item!=null){controller.Store?.DeleteItem(item.id); undoItem=JsonUtility.ToJson(item); undoPlan=null; Items.Remove(item); controller.HazardsChanged(); selectedId=""; Refresh(); Status="Oma kohde poistettu. Peruuta-painike palauttaa sen.";}else if(selectedPoint>=0){undoPlan=JsonUtility.ToJson(controller.Plan);undoItem=null;controller.RemoveWaypoint(selectedPoint);selectedPoint=-1;}}catch(Exception x){Status=x.Message;}}
    /// <summary>
    /// An item restore replaces any entry with the same id and saves it again; a plan restore
    /// replaces the whole plan through SetPlan.
    /// </summary>
    public void Undo(){if(undoItem!=null){var old=JsonUtility.FromJson<OwnMapItem>(undoItem);Items.RemoveAll(i=>i.id==old.id);Items.Add(old);SaveItem(old);undoItem=null;Refresh();}else if(undoPlan!=null){controller.SetPlan(JsonUtility.FromJson<VoyagePlan>(undoPlan));undoPlan=null;}}
    public void DrawMenu() { if(GUILayout.Button(Visible?"Piilota reitti- ja kohdestudio":"Avaa reitti- ja kohdestudio")) Visible=!Visible; Editing=GUILayout.Toggle(Editing,"Omat karttaelementit: Ctrl / Shift -muokkaus"); }
    /// <summary>
    /// The shared skin is swapped in only for this window and restored afterwards. The size is
    /// capped to the screen minus 12-px margins, and Mathf.Max keeps the clamp range valid on very
    /// small screens.
    /// </summary>
    void OnGUI() { if(!Visible)return; var old=GUI.skin; if(MapSettingsMenu.SharedSkin!=null)GUI.skin=MapSettingsMenu.SharedSkin; window.width=Mathf.Min(610,Screen.width-24); window.height=Mathf.Min(660,Screen.height-24); window.x=Mathf.Clamp(window.x,12,Mathf.Max(12,Screen.width-window.width-12)); window.y=Mathf.Clamp(window.y,12,Mathf.Max(12,Screen.height-window.height-12)); window=GUI.Window(84710,window,DrawWindow,"SELRONOR • REITTI- JA KOHDESTUDIO"); GUI.skin=old; }
    private void DrawWindow(int id)
    {
        // Night navigation switches the background to a dark red tint.
        GUI.DrawTexture(new Rect(1,1,window.width-2,window.height-2),Texture2D.whiteTexture,ScaleMode.StretchToFill,false,0,NavigationNight.Active?new Color(.065f,.005f,.007f):new Color(.055f,.085f,.12f),0,8);
        // Only the top 24 px act as the drag handle, so the controls below keep their clicks.
        GUI.Label(new Rect(12,2,window.width-30,22),"SELRONOR • REITTI- JA KOHDESTUDIO"); GUILayout.Space(4); GUILayout.BeginHorizontal(); tab=GUILayout.Toolbar(tab,new[]{"Reitit","Omat kohteet","Alus"}); if(GUILayout.Button("×",GUILayout.Width(32))) Visible=false; GUILayout.EndHorizontal(); scroll=GUILayout.BeginScrollView(scroll); if(tab==0)RoutesPanel(); else if(tab==1)ItemsPanel(); else VesselPanel(); if(undoItem!=null||undoPlan!=null){if(GUILayout.Button("Peruuta viimeisin poisto tai siirto"))Undo();} GUILayout.Space(8);GUILayout.Label(Status);GUILayout.EndScrollView();GUI.DragWindow(new Rect(0,0,window.width,24));
    }
    void RoutesPanel()
    {
        // Banner priority is: calculating, then ready with accepted issues, then checked, then
        // draft.
        GUILayout.Label("VALITSE ALKU JA LOPPU • TOINEN PISTE KÄYNNISTÄÄ REITITYKSEN"); var banner=new GUIStyle("box");GUILayout.BeginVertical(banner); GUILayout.Label(controller.Planning?"LASKETAAN REITTIÄ…":controller.RouteReady&&controller.AcceptedIssueCount>0?"KÄYTTÄJÄN HYVÄKSYMÄ • KUITATTUJA POIKKEAMIA":controller.RouteChecked?"REITTIEHDOTUS TARKISTETTU":"LUONNOS • EI VIELÄ KULKUREITTI"); GUILayout.Label(controller.RoutingStatus); if(!string.IsNullOrEmpty(controller.Plan.planningReport)&&controller.Plan.planningReport!=controller.RoutingStatus)GUILayout.Label(controller.Plan.planningReport);GUILayout.EndVertical();
        controller.Plan.name=GUILayout.TextField(controller.Plan.name);
        GUILayout.BeginHorizontal(); if(GUILayout.Button("Uusi reitti")){controller.SetPlan(new VoyagePlan());controller.SetEditing(true);selectedPoint=-1;awaitingVesselPlan="";} if(GUILayout.Button("Tallenna"))controller.SavePlan(); if(GUILayout.Button("Aloita nuotitus"))controller.Activate(); GUILayout.EndHorizontal();
        // GUI.enabled is saved and restored so the disable affects only this button.
        bool enabled=GUI.enabled;GUI.enabled=enabled&&!controller.Planning&&controller.Plan.points.Count>=2;if(GUILayout.Button(controller.Planning?"Lasketaan vesireittiä…":"Laske vesireitti / laske uudelleen"))RecalculateRoute();GUI.enabled=enabled;
        if(!Vessel.confirmed){GUILayout.Label("Reititys odottaa aluksen mittojen vahvistamista.");if(GUILayout.Button("Avaa aluksen parametrit"))tab=2;}
        if(controller.Plan.issues.Count>0)
        {
            GUILayout.Label($"ONGELMAKOHDAT • avoimia {controller.ActiveIssueCount} • hyväksyttyjä {controller.AcceptedIssueCount}");
            // Issues from another validation version can be viewed, but only accepted ones can be
            // toggled (see the enable rule below).
            if(controller.Plan.validationVersion!=1)GUILayout.Label("Edellisen laskennan merkinnät. Laske reitti uudelleen ennen uusien kuittausten tekemistä.");
            // Ceiling division: 9 issues give (9+7)/8 = 2 pages. The clamp is needed because a
            // recalculation can shrink the issue list under the current page.
            int pages=Math.Max(1,(controller.Plan.issues.Count+7)/8);issuePage=Mathf.Clamp(issuePage,0,pages-1);
            if(pages>1){GUILayout.BeginHorizontal();if(GUILayout.Button("Edelliset"))issuePage=Math.Max(0,issuePage-1);GUILayout.Label("Sivu "+(issuePage+1)+" / "+pages);if(GUILayout.Button("Seuraavat"))issuePage=Math.Min(pages-1,issuePage+1);GUILayout.EndHorizontal();}
            // Segment k joins points k and k+1, so the label shows 1-based points firstSegment+1
            // to lastSegment+2; segments 2–3 read as points 3–5. The acceptance time is parsed
            // round-trip and shown in local time.
            for(int k=issuePage*8;k<Math.Min(controller.Plan.issues.Count,issuePage*8+8);k++){var x=controller.Plan.issues[k];GUILayout.BeginVertical("box");GUILayout.BeginHorizontal();if(GUILayout.Button((x.accepted?"✓ ":"⚠ ")+"Pistevälit "+(x.firstSegment+1)+"–"+(x.lastSegment+2))){var p=controller.Plan.points[x.firstSegment];overview.FocusMap(World(p.lat,p.lon),1200,55);Status=x.message;}bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&!controller.Planning&&(x.accepted||controller.Plan.validationVersion==1);if(GUILayout.Button(x.accepted?"Peru kuittaus":"Hyväksy",GUILayout.Width(130)))controller.SetIssueAccepted(k,!x.accepted);GUI.enabled=wasEnabled;GUILayout.EndHorizontal();GUILayout.Label(x.message);if(x.accepted)GUILayout.Label("Hyväksytty "+DateTime.Parse(x.acceptedUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM.yyyy HH:mm"));GUILayout.EndVertical();}
        }
        // The grid index is cast straight to RoutePreference, so the button order relies on the
        // enum's integer values.
        Preference=(RoutePreference)GUILayout.SelectionGrid((int)Preference,new[]{"Soveltuvat väylät","Poissa väyliltä","Rantoja seuraten","Suorin reitti","Rauhallisin reitti","Saarimaisemat"},2);GUILayout.Label("Rauhallisin: tuulen ja rantaviivan suoja-arvio; ei aallokon tai liikenteen tarkka simulointi.");GUILayout.Label($"Pisteitä {controller.Plan.points.Count} • Ctrl+napsautus lisää • Ctrl+raahaus siirtää • Ctrl+Delete poistaa valitun");
        if(selectedPoint>=0&&selectedPoint<controller.Plan.points.Count){GUILayout.Label($"Valittu piste {selectedPoint+1}");if(GUILayout.Button("Poista valittu piste"))DeleteSelected();if(GUILayout.Button("Lisää huomio valittuun pisteeseen")){var p=controller.Plan.points[selectedPoint];AddItem(World(p.lat,p.lon),"note");}}
        // Appearance is created lazily. Values are compared before and after the widgets, so the
        // plan is refreshed only on a real change.
        var a=controller.Plan.appearance??(controller.Plan.appearance=new RouteAppearance());GUILayout.Label("Reittiviiva • leveys "+a.width.ToString("F1")+" px");float w0=a.width;a.width=GUILayout.HorizontalSlider(a.width,1,12);GUILayout.Label("Korkeus merenpinnasta "+a.aboveWater.ToString("F1")+" m");float h0=a.aboveWater;a.aboveWater=GUILayout.HorizontalSlider(a.aboveWater,.5f,20);int shape0=a.pointShape;a.pointShape=GUILayout.SelectionGrid(a.pointShape,new[]{"Ympyrä","Neliö","Kolmio","Vinoneliö","Tähti"},5);Color c0=Palette(a.colour);bool v0=GUILayout.Toggle(a.visible,"Näytä tämä reitti kartalla");if(w0!=a.width||h0!=a.aboveWater||shape0!=a.pointShape||c0!=a.colour||v0!=a.visible){a.colour=c0;a.visible=v0;controller.RefreshPlan(false);}
        // The current vessel is copied into the plan first so smoothing uses its turn radius.
        if(GUILayout.Button("Pehmennä käsin tehdyn reitin käännöksiä")){controller.Plan.vessel=JsonUtility.FromJson<PlanningVessel>(JsonUtility.ToJson(Vessel));controller.SmoothManual(Vessel.turnRadius);}
        if(!controller.RouteReady)GUILayout.Label("Reitti tarvitsee tarkistuksen tai avoimien ongelmakohtien kuittaukset ennen nuotitusta.");
        GUILayout.Label("TALLENNETUT REITIT • Näytä: myös muun reitin ollessa avoinna");query=GUILayout.TextField(query);
        // Lists at most 80 saved routes matching the search. Toggling background display rewrites
        // the stored record and reloads the list. Opening a route adopts its preference and vessel
        // and clears the text cache, so the fields show the new vessel.
        foreach(var r in controller.Saved.Where(p=>p.kind=="route"&&(query.Length==0||p.name.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)).Take(80).ToArray()){GUILayout.BeginHorizontal();bool on=GUILayout.Toggle(r.showInBackground,"Näytä",GUILayout.Width(80));if(on!=r.showInBackground){try{var live=controller.Store.Get(r.id);live.showInBackground=on;live.appearance.visible=on;controller.Store.Save(live);controller.ReloadSaved();}catch(Exception x){Status=x.Message;}}if(GUILayout.Button(r.name)){controller.LoadPlan(r.id);selectedPoint=-1;Preference=controller.Plan.preference;numbers.Clear();if(controller.Plan.vessel!=null)Vessel=controller.Plan.vessel;}if(GUILayout.Button("Poista",GUILayout.Width(70)))deleteId=r.id;GUILayout.EndHorizontal();}
        // Deletion takes two steps: the list button only records the id, and this confirmation
        // performs it.
        if(deleteId.Length>0){GUILayout.Label("Poistetaanko valittu tallennettu reitti?");GUILayout.BeginHorizontal();if(GUILayout.Button("Poista tallennettu reitti")){controller.DeletePlan(deleteId);deleteId="";}if(GUILayout.Button("Peruuta"))deleteId="";GUILayout.EndHorizontal();}
        TransferPanel();
    }
    void ItemsPanel()
    {
        // An unknown newKind gives IndexOf -1, which is clamped to 0, i.e. note.
        string[] kinds={"note","rock","shoal","danger","dock","place"}; newKind=kinds[GUILayout.SelectionGrid(Math.Max(0,Array.IndexOf(kinds,newKind)),new[]{"Huomio","Kivi","Kari","Vaara","Laituri","Paikka"},3)]; GUILayout.Label("Shift+napsautus lisää valitun oman kohteen. Ctrl+Shift+napsautus rakennusta: oma nimi."); query=GUILayout.TextField(query);
        // Shows up to 100 matches. Visibility toggles are saved immediately, while other edits
        // wait for the save button.
        foreach(var item in Items.Where(p=>query.Length==0||p.name.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0).Take(100)){GUILayout.BeginHorizontal();bool n=GUILayout.Toggle(item.visible,"",GUILayout.Width(25)); if(n!=item.visible){item.visible=n;SaveItem(item);Refresh();} if(GUILayout.Button(item.name+" • "+item.kind)){selectedId=item.id;selectedPoint=-1;overview.FocusMap(World(item.lat,item.lon),1000,55);}GUILayout.EndHorizontal();}
        // Field edits change the in-memory item only; they persist through the save button, a
        // finished drag or another SaveItem call.
        var selectedItem=Selected;if(selectedItem!=null){GUILayout.Label("OMA KOHDE • "+selectedItem.kind);selectedItem.name=GUILayout.TextField(selectedItem.name);selectedItem.text=GUILayout.TextArea(selectedItem.text,GUILayout.MinHeight(90));GUILayout.Label("Vaaran suojaetäisyys "+selectedItem.radius.ToString("F0")+" m (käytössä reitityksessä myös piilotettuna)");selectedItem.radius=GUILayout.HorizontalSlider(selectedItem.radius,0,500);selectedItem.shape=GUILayout.SelectionGrid(selectedItem.shape,new[]{"! kolmio","Ympyrä","Neliö","Vinoneliö","Tähti"},3);selectedItem.colour=Palette(selectedItem.colour);GUILayout.Label("Koko × "+selectedItem.size.ToString("F1"));selectedItem.size=GUILayout.HorizontalSlider(selectedItem.size,.4f,4);selectedItem.visible=GUILayout.Toggle(selectedItem.visible,"Näkyy kartalla");GUILayout.BeginHorizontal();if(GUILayout.Button("Tallenna kohde")){SaveItem(selectedItem);Refresh();}if(GUILayout.Button("Poista oma kohde"))DeleteSelected();GUILayout.EndHorizontal();}
        TransferPanel();
    }
    /// <summary>
    /// The "R" format with the invariant culture makes any change to a dimension or to confirmation
    /// produce a different key. The name is not part of the key.
    /// </summary>
    static string VesselKey(PlanningVessel v)=>string.Join("|",v.id,v.length.ToString("R",CultureInfo.InvariantCulture),v.beam.ToString("R",CultureInfo.InvariantCulture),v.draft.ToString("R",CultureInfo.InvariantCulture),v.airDraft.ToString("R",CultureInfo.InvariantCulture),v.shoreMargin.ToString("R",CultureInfo.InvariantCulture),v.turnRadius.ToString("R",CultureInfo.InvariantCulture),v.confirmed);
    void VesselPanel()
    {
        // The key and confirmation state are captured before the widgets run, so edits made this
        // frame can be detected at the end.
        string oldVesselKey=VesselKey(Vessel);bool wasConfirmed=Vessel.confirmed;if(RouteWaitingForVessel)GUILayout.Label("Alku ja loppu on valittu. Tarkista mitat ja vahvista ne alla; vesireitin laskenta käynnistyy vahvistuksesta.");GUILayout.Label("REITITYKSEN ALUS • MITAT METREINÄ");Vessel.name=GUILayout.TextField(Vessel.name);GUILayout.BeginHorizontal();
        // Each source button clears the text cache so the fields show the new values instead of
        // stale text.
        if(GUILayout.Button("Oma GPS-vene")){numbers.Clear();Vessel=new PlanningVessel{length=gps.Length,beam=gps.Beam,draft=gps.Draft};}
        if(GUILayout.Button("Valittu AIS")){var t=overview.Ais?.Traffic.Find(overview.Ais.SelectedMmsi);if(t!=null){numbers.Clear();Vessel=new PlanningVessel{id="ais:"+t.Mmsi,name=t.Name,length=(float)t.Length,beam=(float)t.Beam,draft=(float)t.Draft};}else Status="Valitse ensin AIS-alus kartalta.";}
        if(GUILayout.Button("Valittu UXV")){var f=overview.GetComponent<FleetSharing>();SharedFleetState s;if(f!=null&&f.TrySelectedState(out s)){numbers.Clear();Vessel=new PlanningVessel{id="uxv:"+s.id,name=s.name,length=(float)s.length,beam=(float)s.beam,draft=(float)s.draft};}else Status="Valitse ensin UXV-alus.";}
        GUILayout.EndHorizontal();
        // Invalid or out-of-range text stores NaN in the field until corrected. The buttons below
        // run PersonalNavigationValidation.Vessel before using the values.
        Vessel.length=Number("Pituus",Vessel.length,1,600);Vessel.beam=Number("Leveys",Vessel.beam,.5f,100);Vessel.draft=Number("Syväys",Vessel.draft,.1f,40);Vessel.airDraft=Number("Ilmasyväys",Vessel.airDraft,0,100);Vessel.shoreMargin=Number("Vaakaetäisyysmarginaali",Vessel.shoreMargin,0,500);Vessel.turnRadius=Number("Minimikääntösäde",Vessel.turnRadius,1,1000);
        Vessel.confirmed=GUILayout.Toggle(Vessel.confirmed,"Olen vahvistanut aluksen parametrit");
        if(GUILayout.Button("Käytä näitä mittoja omalle simulaatioveneelle")){try{PersonalNavigationValidation.Vessel(Vessel);gps.SetDimensions(Vessel.length,Vessel.beam,Vessel.draft);Status="Simulaatioveneen mitat asetettu.";}catch(Exception x){Status=x.Message;}}
        if(GUILayout.Button("Tallenna valittu alusprofiili")){try{PersonalNavigationValidation.Vessel(Vessel);PlayerPrefs.SetString("Route.SelectedVessel",JsonUtility.ToJson(Vessel));PlayerPrefs.Save();Status="Alusprofiili tallennettu.";}catch(Exception x){Status=x.Message;}}
        // Any dimension or confirmation change is copied into the plan and triggers
        // RefreshPlan(true).
        if(oldVesselKey!=VesselKey(Vessel)){controller.Plan.vessel=JsonUtility.FromJson<PlanningVessel>(JsonUtility.ToJson(Vessel));controller.RefreshPlan(true);}
        // Only the transition to confirmed, while a route is waiting, starts routing and returns
        // to the routes tab.
        if(RouteWaitingForVessel&&!wasConfirmed&&Vessel.confirmed){RecalculateRoute();tab=0;}
    }
    /// <summary>
    /// The text is cached under the title, so two fields must not share a title. A comma is
    /// accepted as the decimal separator, so "2,5" parses as 2.5, and the result must pass Finite
    /// with the given bounds.
    /// </summary>
    float Number(string title,float value,float min,float max)
    {
        GUILayout.BeginHorizontal();GUILayout.Label(title,GUILayout.Width(210));if(!numbers.TryGetValue(title,out var text))text=value.ToString(CultureInfo.InvariantCulture);text=GUILayout.TextField(text);numbers[title]=text;GUILayout.EndHorizontal();
        return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float number) && PersonalNavigationValidation.Finite(number, min, max) ? number : float.NaN;
    }
    /// <summary>
    /// Draws six swatch buttons and returns the input unchanged unless one is pressed, which lets
    /// callers detect a change by comparison.
    /// </summary>
    public static Color Palette(Color value){ Color[] colors={new Color(.05f,.7f,.9f),new Color(.9f,.1f,.15f),new Color(.1f,.8f,.35f),new Color(1,.72f,.05f),new Color(.8f,.35f,.95f),Color.white}; GUILayout.BeginHorizontal(); for(int i=0;i<colors.Length;i++){var old=GUI.backgroundColor;GUI.backgroundColor=colors[i]; if(GUILayout.Button("●",GUILayout.Width(40)))value=colors[i]; GUI.backgroundColor=old;} GUILayout.EndHorizontal(); return value; }
    void TransferPanel(){portal?.DrawPanel();}
    /// <summary>
    /// Clears the static reference only if a newer workspace has not replaced it.
    /// </summary>
    void OnDestroy(){if(Current==this)Current=null;}
}
}
