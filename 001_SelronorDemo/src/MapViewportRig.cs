/*
 * Splits the screen into up to four map viewports around a draggable split point, each with its
 * own centre, zoom distance, pitch and yaw. Attach must run first: it hosts the rig on the primary
 * camera, which serves as view 0, and creates three disabled copies for views 1–3. View 0 is posed
 * through the delegates given to ConfigurePrimary, while LateUpdate places views 1–3 itself each
 * frame. Each view can follow the shared centre, an AIS vessel, a fleet vessel or the own boat,
 * and can turn course-up. OnGUI draws the per-view headers, option menus and split handle, and
 * static helpers let other input code find the camera under the pointer.
 */
using System;
using UnityEngine;

namespace Selronor.Demo {

[DefaultExecutionOrder(100)]
public sealed class MapViewportRig : MonoBehaviour
{
    /// <summary>
    /// Set by Attach and cleared in OnDestroy; every static helper returns a neutral answer while
    /// it is null.
    /// </summary>
    public static MapViewportRig? Current { get; private set; }
    public bool Quad;
    /// <summary>
    /// Normalised crossing point of the dividers, with x measured from the left and y from the top
    /// of the screen, as in GUI coordinates.
    /// </summary>
    public Vector2 Split = new(.5f, .5f);

    /// <summary>
    /// Per-view arrays below are indexed 0–3, and index 0 is always the primary camera.
    /// </summary>
    Camera main;
    readonly Camera[] views = new Camera[4];
    readonly MapMouseNavigation[] controls = new MapMouseNavigation[4];
    readonly Vector3[] centres = new Vector3[4];
    readonly float[] distances = new float[4];
    readonly float[] pitch = new float[4];
    readonly float[] yaw = new float[4];
    readonly bool[] linked = { true, true, true, true };
    /// <summary>
    /// AIS MMSI a view follows, where 0 means none; an empty followFleet string likewise means no
    /// fleet vessel.
    /// </summary>
    readonly int[] follow = new int[4];
    readonly string[] followFleet = { "", "", "", "" };
    /// <summary>
    /// Index of the view whose options menu is open, or -1 when no menu is open.
    /// </summary>
    int options = -1;
    readonly bool[] courseUp = new bool[4];
    /// <summary>
    /// MMSI remembered by EnableCourseUp; 0 makes TryCourse fall back to the currently selected AIS
    /// vessel.
    /// </summary>
    readonly int[] courseTarget = new int[4];
    readonly bool[] followOwn = new bool[4];
    FleetSharing? fleet;

    public bool FollowingOwn(int i) => followOwn[i];

    /// <summary>
    /// Turning it on clears every other follow mode and unlinks the view, while turning it off only
    /// clears the flag and leaves the view where it is.
    /// </summary>
    public void FollowOwn(int i, bool value)
    {
        followOwn[i] = value;
        if (value)
        {
            linked[i] = false;
            follow[i] = 0;
            followFleet[i] = "";
            controls[i].Reset();
        }
    }

    bool dragging;
    AisTrafficLayer ais = null!;
    Camera[]? singleView;
    float priorMainDistance;
    Vector3 sharedCentre;
    Func<Vector3>? primaryCentre;
    Func<Vector2>? primaryAngles;
    Action<Vector3, float, float>? primaryPose;
    GUISkin? viewportSkin;

    /// <summary>
    /// Without these delegates view 0 reads centres[0] and the pitch/yaw arrays, and SetAngles or
    /// Join then leave the primary camera unmoved.
    /// </summary>
    public void ConfigurePrimary(Func<Vector3> centre, Func<Vector2> angles,
                                 Action<Vector3, float, float> pose)
    {
        primaryCentre = centre;
        primaryAngles = angles;
        primaryPose = pose;
    }

    public bool IsLinked(int index) => linked[index];

    public Vector3 Centre(int index) =>
        index == 0 && primaryCentre != null ? primaryCentre() : centres[index] + controls[index].Offset;

    public Vector2 Angles(int index) => index == 0 && primaryAngles != null
        ? primaryAngles()
        : new Vector2(pitch[index], yaw[index]);

    /// <summary>
    /// A pan detaches the view from the shared centre and every follow target; any other navigation
    /// only drops course-up so the next frame doesn't overwrite the heading the user chose. Cameras
    /// that aren't views are ignored.
    /// </summary>
    public void Navigated(Camera camera, bool pan)
    {
        int index = Array.IndexOf(views, camera);
        if (index < 0) return;
        if (pan)
        {
            linked[index] = false;
            follow[index] = 0;
            followFleet[index] = "";
            followOwn[index] = false;
        }
        else
        {
            courseUp[index] = false;
        }
    }

    /// <summary>
    /// The source's centre includes its pan offset, and the source itself is joined too.
    /// </summary>
    public void SynchronizeAll(int source)
    {
        sharedCentre = Centre(source);
        for (int i = 0; i < 4; i++) Join(i);
    }

    /// <summary>
    /// For view 0 the shared centre is pushed straight to the primary camera while its current
    /// angles are kept.
    /// </summary>
    public void Join(int i)
    {
        linked[i] = true;
        follow[i] = 0;
        followFleet[i] = "";
        followOwn[i] = false;
        controls[i].Reset();
        centres[i] = sharedCentre;
        if (i == 0 && primaryPose != null)
        {
            Vector2 a = Angles(0);
            primaryPose(sharedCentre, a.x, a.y);
        }
    }

    public void TopDown(int i) => SetAngles(i, 90, Angles(i).y);

    public void NorthUp(int i)
    {
        courseUp[i] = false;
        SetAngles(i, Angles(i).x, MapCompass.NorthYaw(views[i]));
    }

    /// <summary>
    /// View 0 is moved only through primaryPose, while views 1–3 are placed at once; the last Place
    /// argument is true only when the view follows neither an AIS nor a fleet vessel.
    /// </summary>
    void SetAngles(int i, float tilt, float heading)
    {
        pitch[i] = tilt;
        yaw[i] = heading;
        if (i == 0)
        {
            primaryPose?.Invoke(Centre(0), tilt, heading);
        }
        else
        {
            SurfaceCamera.Place(views[i], Centre(i), distances[i], tilt, heading,
                follow[i] == 0 && followFleet[i].Length == 0);
        }
    }

    /// <summary>
    /// The heading comes from the own boat when it is followed, otherwise from an AIS vessel: the
    /// followed one, else the remembered course target while course-up is on, else the selected
    /// vessel. Example: follow 0, courseUp true and courseTarget 123 give 123, and with courseUp
    /// false the selected MMSI is used. Views following a fleet vessel never get a heading.
    /// </summary>
    bool TryCourse(int i, out float heading)
    {
        heading = 0;
        if (followOwn[i])
            return NavigationReceiver.Current != null && NavigationReceiver.Current.TryCourse(out heading);
        if (ais == null) ais = FindAnyObjectByType<AisTrafficLayer>();
        int target = follow[i] != 0 ? follow[i]
            : (!courseUp[i] || courseTarget[i] == 0 ? ais?.SelectedMmsi ?? 0 : courseTarget[i]);
        return followFleet[i].Length == 0 && ais != null && ais.TryCourseUp(target, out heading);
    }

    /// <summary>
    /// Storing the target keeps course-up tied to that vessel even if the AIS selection changes
    /// later.
    /// </summary>
    public bool EnableCourseUp(int i)
    {
        if (!TryCourse(i, out float heading)) return false;
        courseTarget[i] = follow[i] != 0 ? follow[i] : ais?.SelectedMmsi ?? 0;
        courseUp[i] = true;
        SetAngles(i, Angles(i).x, heading);
        return true;
    }

    /// <summary>
    /// pixelRect has its origin at the bottom left and GUI at the top left, hence the flip.
    /// Example: a 960×540 view at (960,540) on a 1920×1080 screen gives width 320, x 1592 and y 8.
    /// </summary>
    Rect Header(int i)
    {
        Rect r = views[i].pixelRect;
        float width = Mathf.Min(320, r.width - 16);
        return new Rect(r.xMax - width - 8, Screen.height - r.yMax + 8, width, 94);
    }

    /// <summary>
    /// The point is flipped from bottom-left screen coordinates into GUI coordinates before
    /// testing. The 32 px handle area is larger than the 26 px handle drawn, and the tested areas
    /// match the headers, the open menu box and the top-centre reset button drawn by DrawGUI.
    /// </summary>
    public static bool OverControls(Vector2 point)
    {
        MapViewportRig? rig = Current;
        if (rig is null || !rig.Quad) return false;
        Vector2 p = new(point.x, Screen.height - point.y);
        if (!rig.dragging &&
            new Rect(rig.Split.x * Screen.width - 16, rig.Split.y * Screen.height - 16, 32, 32)
                .Contains(p))
            return true;
        for (int i = 0; i < 4; i++)
        {
            if (!rig.views[i].enabled) continue;
            Rect rect = rig.Header(i);
            if (rect.Contains(p)) return true;
            if (rig.options == i && new Rect(rect.x, rect.yMax, 200, 178).Contains(p))
                return true;
        }
        return new Rect(Screen.width / 2 - 60, 4, 120, 25).Contains(p);
    }

    /// <summary>
    /// The rig never moves the primary camera to a followed target itself, so its owner polls this;
    /// &amp;&amp; binds tighter than ||, so the checks run as own boat, then AIS, then fleet.
    /// </summary>
    public bool TryPrimaryFollow(out Vector3 point)
    {
        point = Vector3.zero;
        if (followOwn[0])
            return NavigationReceiver.Current != null && NavigationReceiver.Current.TryPosition(out point);
        if (ais == null) ais = FindAnyObjectByType<AisTrafficLayer>();
        if (fleet == null) fleet = FindAnyObjectByType<FleetSharing>();
        return follow[0] != 0 && ais != null && ais.TryPosition(follow[0], out point)
            || followFleet[0].Length > 0 && fleet != null && fleet.TryPosition(followFleet[0], out point);
    }

    /// <summary>
    /// The single-camera array is cached to avoid allocating on every call. In Quad mode all four
    /// views are returned, disabled ones included.
    /// </summary>
    public static Camera[] Cameras(Camera primary)
        => Current != null && Current.main == primary
            ? (Current.Quad ? Current.views : Current.singleView ??= new[] { primary })
            : new[] { primary };

    /// <summary>
    /// Returns the first enabled view containing the point, or the primary camera when none does.
    /// </summary>
    public static Camera PointerCamera(Camera primary, Vector2 point)
    {
        foreach (Camera camera in Cameras(primary))
            if (camera != null && camera.enabled && camera.pixelRect.Contains(point))
                return camera;
        return primary;
    }

    /// <summary>
    /// Primary input is ignored while its quadrant is collapsed and disabled, while the split is
    /// being dragged, or in Quad mode when the pointer lies outside its viewport.
    /// </summary>
    public static bool BlocksPrimary(Camera primary, Vector2 point)
        => Current != null && Current.main == primary &&
           (!primary.enabled || Current.dragging ||
            (Current.Quad && !primary.pixelRect.Contains(point)));

    /// <summary>
    /// The copies render after the primary camera because of their higher depth, and they stay
    /// disabled until Layout enables them.
    /// </summary>
    public static MapViewportRig Attach(Camera primary)
    {
        MapViewportRig rig = primary.gameObject.AddComponent<MapViewportRig>();
        rig.main = primary;
        rig.views[0] = primary;
        rig.controls[0] = new MapMouseNavigation();
        Current = rig;
        for (int i = 1; i < 4; i++)
        {
            GameObject child = new($"Selronor viewport {i + 1}");
            Camera camera = child.AddComponent<Camera>();
            camera.CopyFrom(primary);
            camera.enabled = false;
            camera.depth = primary.depth + i;
            child.AddComponent<MapDistancePresentation>();
            rig.views[i] = camera;
            rig.controls[i] = new MapMouseNavigation();
        }
        return rig;
    }

    /// <summary>
    /// Camera rects start at the bottom left while Split.y is measured from the top, hence 1 - y.
    /// Index 0 is top-left, 1 top-right, 2 bottom-left, and 3 or any other index bottom-right.
    /// Example: split (.3,.4) gives view 0 the rect (0,.6,.3,.4).
    /// </summary>
    public static Rect ViewRect(int index, Vector2 split)
    {
        float x = Mathf.Clamp01(split.x), y = Mathf.Clamp01(split.y);
        return index switch
        {
            1 => new Rect(x, 1 - y, 1 - x, y),
            0 => new Rect(0, 1 - y, x, y),
            2 => new Rect(0, 0, x, 1 - y),
            _ => new Rect(x, 0, 1 - x, 1 - y)
        };
    }

    /// <summary>
    /// On entering Quad mode the other views start at the ground point under the primary camera's
    /// centre, pitched 55° with the primary camera's yaw. Their distances are 0.35×, 2× and 0.7×
    /// the primary camera's distance to that point, so 1000 becomes 350, 2000 and 700.
    /// </summary>
    public void SetQuad(bool value)
    {
        Quad = value;
        if (value)
        {
            SurfaceCamera.Raycast(main.ViewportPointToRay(new Vector3(.5f, .5f, 0)),
                out Vector3 shared);
            sharedCentre = primaryCentre != null ? primaryCentre() : shared;
            centres[0] = sharedCentre;
            priorMainDistance = Vector3.Distance(main.transform.position, shared);
            for (int i = 1; i < 4; i++)
            {
                centres[i] = shared;
                distances[i] = priorMainDistance * (i == 1 ? .35f : i == 2 ? 2 : .7f);
                pitch[i] = 55;
                yaw[i] = main.transform.eulerAngles.y;
                controls[i].Reset();
            }
        }
        Layout();
    }

    /// <summary>
    /// A quadrant whose width or height is 1% or less is disabled and reset to full screen; this
    /// can disable the primary camera too.
    /// </summary>
    void Layout()
    {
        for (int i = 0; i < 4; i++)
        {
            Rect rect = Quad ? ViewRect(i, Split) : new Rect(0, 0, 1, 1);
            bool active =
                !Quad ? i == 0 : rect.width > .01f && rect.height > .01f;
            views[i].rect = active ? rect : new Rect(0, 0, 1, 1);
            views[i].enabled = active;
        }
    }

    /// <summary>
    /// Execution order 100 runs this after scripts with the default order. Outside Quad mode only
    /// the primary camera's course-up heading is maintained.
    /// </summary>
    void LateUpdate()
    {
        if (main == null) return;
        Vector3 mainPoint;
        MapMouseNavigation.Pointer pointer;
        if (!Quad)
        {
            if (courseUp[0] && TryCourse(0, out float heading) &&
                Mathf.Abs(Mathf.DeltaAngle(Angles(0).y, heading)) > .01f)
                SetAngles(0, Angles(0).x, heading);
            return;
        }
        Layout();
        if (ais == null) ais = FindAnyObjectByType<AisTrafficLayer>();
        if (fleet == null) fleet = FindAnyObjectByType<FleetSharing>();
        mainPoint = centres[0];
        if (main.enabled)
        {
            SurfaceCamera.Raycast(main.ViewportPointToRay(new Vector3(.5f, .5f, 0)), out mainPoint);
            centres[0] = mainPoint;
        }
        pointer = MapMouseNavigation.ReadPointer();
        // A view's centre is taken in priority order: own boat, then AIS target, then fleet
        // vessel, then the shared centre when linked; otherwise it stays put.
        for (int i = 1; i < 4; i++)
        {
            if (!views[i].enabled) continue;
            if (followOwn[i] && NavigationReceiver.Current != null && NavigationReceiver.Current.TryPosition(out Vector3 own))
                centres[i] = own;
            else if (follow[i] != 0 && ais != null && ais.TryPosition(follow[i], out Vector3 target))
                centres[i] = target;
            else if (followFleet[i].Length > 0 && fleet != null && fleet.TryPosition(followFleet[i], out Vector3 vessel))
                centres[i] = vessel;
            else if (linked[i]) centres[i] = sharedCentre;
            // Apply adjusts scale by reference as a multiplier of distances[i], so the zoom limits
            // are passed as ratios of the current distance, which is floored at 1.
            float scale = 1;
            bool blocked = dragging || !views[i].pixelRect.Contains(pointer.Position) ||
                           OverControls(pointer.Position);
            controls[i].Apply(views[i], centres[i] + controls[i].Offset, pointer, blocked,
                              ref yaw[i], ref pitch[i], ref scale,
                              SurfaceCamera.Clearance / Mathf.Max(distances[i], 1),
                              SurfaceCamera.MaximumDistance / Mathf.Max(distances[i], 1),
                              90);
            // Scrolling a linked view drops its pan offset, so zooming re-centres it on the shared
            // centre.
            if (linked[i] && pointer.Scroll != 0) controls[i].SetOffset(Vector3.zero);
            // Course-up overrides any yaw the mouse changed this frame.
            if (courseUp[i] && TryCourse(i, out float heading))
                yaw[i] = heading;
            distances[i] *= scale;
            SurfaceCamera.Place(views[i], centres[i] + controls[i].Offset,
                distances[i], pitch[i], yaw[i],
                follow[i] == 0 && followFleet[i].Length == 0);
        }
        // A linked primary camera that drifts more than 0.01 units from the shared centre is
        // pulled back to it.
        if (linked[0] && primaryPose != null &&
            (Centre(0) - sharedCentre).sqrMagnitude > .0001f)
        {
            Vector2 angles = Angles(0);
            primaryPose(sharedCentre, angles.x, angles.y);
        }
        if (courseUp[0] && TryCourse(0, out float primaryHeading) &&
            Mathf.Abs(Mathf.DeltaAngle(Angles(0).y, primaryHeading)) > .01f)
            SetAngles(0, Angles(0).x, primaryHeading);
    }

    public void DrawPanel()
    {
        bool value = GUILayout.Toggle(Quad, "Nelikenttä • sama kartta, eri zoomit");
        if (value != Quad) SetQuad(value);
        if (Quad)
        {
            GUILayout.Label("Raahaa keskimmäistä jakopistettä. Nurkka avaa yhden kentän koko ruudulle.");
            if (GUILayout.Button("Palauta neljä yhtä suurta kenttää"))
            {
                Split = new Vector2(.5f, .5f);
                Layout();
            }
        }
        SurfaceCamera.DrawPanel();
    }

    /// <summary>
    /// The skin copy is made once, uses smaller buttons and is destroyed in OnDestroy. The finally
    /// block restores the skin and depth even if drawing throws, and depth -20 keeps this GUI above
    /// GUI with a higher depth.
    /// </summary>
    void OnGUI()
    {
        if (!Quad) return;
        if (viewportSkin == null)
        {
            viewportSkin = UnityEngine.Object.Instantiate(MapSettingsMenu.SharedSkin ??
                                                          GUI.skin);
            viewportSkin.button.fontSize = 12;
            viewportSkin.button.padding = new RectOffset(3, 3, 1, 1);
        }
        GUISkin previousSkin = GUI.skin;
        int previousDepth = GUI.depth;
        GUI.skin = viewportSkin;
        GUI.depth = -20;
        try
        {
            DrawGUI();
        }
        finally
        {
            GUI.skin = previousSkin;
            GUI.depth = previousDepth;
        }
    }

    void DrawGUI()
    {
        for (int i = 0; i < 4; i++)
        {
            if (!views[i].enabled) continue;
            Rect header = Header(i);
            GUI.Box(header, "");
            if (MapCompass.DrawSmall(
                new Rect(header.x + 4, header.y + 4, 78, 78),
                Angles(i).y - MapCompass.NorthYaw(views[i])))
                NorthUp(i);
            Rect row = new(header.x + 88, header.y + 4, Mathf.Max(100, header.width - 94), 24);
            if (GUI.Button(row, $"Näkymä {i + 1}" + (linked[i] ? " • synkronoitu ▾" : " • vapaa ▾")))
                options = options == i ? -1 : i;
            row.y += 28;
            if (GUI.Button(row, "Ylhäältä ↓")) TopDown(i);
            row.y += 28;
            // The course button stays clickable while course-up is on even without a heading, so a
            // stale course-up can still be switched off.
            bool hasCourse = TryCourse(i, out float heading);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = hasCourse || courseUp[i];
            if (GUI.Button(row, courseUp[i] ? (hasCourse ? "COG ylös ✓" : "COG vanhentunut • pois") :
                hasCourse ? "Menosuunta ylös" : "COG ei saatavilla"))
            {
                if (courseUp[i])
                {
                    courseUp[i] = false;
                }
                else
                {
                    EnableCourseUp(i);
                }
            }
            GUI.enabled = wasEnabled;
            if (options != i) continue;
            row = new Rect(header.x, header.yMax + 2, 200, 24);
            GUI.Box(new Rect(row.x - 3, row.y - 3, 206, 172), "");
            if (GUI.Button(row, "Synkronoi kaikki tähän"))
            {
                SynchronizeAll(i);
                options = -1;
            }
            row.y += 28;
            if (GUI.Button(row, "Liitä yhteiseen keskipisteeseen"))
            {
                Join(i);
                options = -1;
            }
            row.y += 28;
            if (GUI.Button(row, "Seuraa valittua AIS"))
            {
                // The AIS selection at click time is copied; with nothing selected this stores 0,
                // which unlinks the view without following anything.
                follow[i] = ais?.SelectedMmsi ?? 0;
                followOwn[i] = false;
                followFleet[i] = "";
                linked[i] = false;
                controls[i].Reset();
                options = -1;
            }
            row.y += 28;
            if (GUI.Button(row, "Seuraa valittua UXV"))
            {
                follow[i] = 0;
                followFleet[i] = fleet?.SelectedIdentity ?? "";
                followOwn[i] = false;
                linked[i] = false;
                controls[i].Reset();
                options = -1;
            }
            row.y += 28;
            if (GUI.Button(row, "Seuraa omaa venettä"))
            {
                FollowOwn(i, true);
                options = -1;
            }
            row.y += 28;
            // Unlike the other follow choices this keeps the current pan offset.
            if (GUI.Button(row, "Vapaa näkymä"))
            {
                linked[i] = false;
                follow[i] = 0;
                followFleet[i] = "";
                followOwn[i] = false;
                options = -1;
            }
        }
        Rect handle = new(Split.x * Screen.width - 13, Split.y * Screen.height - 13, 26, 26);
        Event e = Event.current;
        // MouseDown on the handle starts the drag, and e.Use consumes the event so no other GUI
        // handles it.
        if (e.type == EventType.MouseDown && e.button == 0 && handle.Contains(e.mousePosition))
        {
            dragging = true;
            e.Use();
        }
        if (dragging && e.type == EventType.MouseDrag)
        {
            Split = new Vector2(Mathf.Clamp01(e.mousePosition.x / Screen.width),
                                Mathf.Clamp01(e.mousePosition.y / Screen.height));
            // Snapping within 3% of an edge collapses the quadrants on that side. Example: x 0.02
            // becomes 0, so views 0 and 2 get zero width and Layout disables them.
            if (Split.x < .03f) Split.x = 0;
            if (Split.x > .97f) Split.x = 1;
            if (Split.y < .03f) Split.y = 0;
            if (Split.y > .97f) Split.y = 1;
            Layout();
            e.Use();
        }
        if (dragging && e.type == EventType.MouseUp) { dragging = false; e.Use(); }
        DrawDividers();
        GUI.Box(handle, "●");
        if (GUI.Button(new Rect(Screen.width / 2 - 60, 4, 120, 25), "Nelikenttä ↔"))
        {
            Split = new Vector2(.5f, .5f);
            Layout();
        }
    }

    /// <summary>
    /// A dark 6 px band is drawn with a 1 px light line on the exact split; neither is drawn when
    /// the split sits on a screen edge.
    /// </summary>
    void DrawDividers()
    {
        Color previousColor = GUI.color;
        GUI.color = new Color(.025f, .045f, .06f, 1);
        if (Split.x > 0 && Split.x < 1)
            GUI.DrawTexture(new Rect(Split.x * Screen.width - 3, 0,
                6, Screen.height), Texture2D.whiteTexture);
        if (Split.y > 0 && Split.y < 1)
            GUI.DrawTexture(new Rect(0, Split.y * Screen.height - 3,
                Screen.width, 6), Texture2D.whiteTexture);
        GUI.color = new Color(.4f, .55f, .6f, 1);
        if (Split.x > 0 && Split.x < 1)
            GUI.DrawTexture(new Rect(Split.x * Screen.width, 0,
                1, Screen.height), Texture2D.whiteTexture);
        if (Split.y > 0 && Split.y < 1)
            GUI.DrawTexture(new Rect(0, Split.y * Screen.height,
                Screen.width, 1), Texture2D.whiteTexture);
        GUI.color = previousColor;
    }

    /// <summary>
    /// Only the GameObjects created by Attach are destroyed, since view 0 is the primary camera
    /// that hosts this component.
    /// </summary>
    void OnDestroy()
    {
        if (Current == this) Current = null;
        if (viewportSkin != null) UnityEngine.Object.Destroy(viewportSkin);
        for (int i = 1; i < 4; i++)
            if (views[i] != null) UnityEngine.Object.Destroy(views[i].gameObject);
    }
}
}
