/*
 * Builds a synthetic bay scene with three boats, plans a route for each one over a depth grid, and
 * simulates the boats following those routes under an on-screen control panel. Start creates the
 * grid, the materials, the seabed mesh with its contour lines, the light, the camera and the
 * boats, then plans every route and draws the navigable-cell overlay for the selected boat. Update
 * moves the boats in two passes, checking each step against the grid and against the other boats,
 * and publishes telemetry to a FleetRegistry. OnGUI reads that telemetry back and lets the user
 * pick a boat, set its goal, water level and speed. Changing the water level replans every boat
 * and rebuilds the overlay.
 */
using System;
using System.Collections.Generic;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class SelronorDemo : MonoBehaviour
    {
        /// <summary>
        /// Beam and draft are read once in Start to build the first boat's profile, so inspector
        /// edits after Start change nothing. ReportedMaximumKnots is only displayed.
        /// </summary>
        [Header("User boat: 9 m aluminium / Honda 150 hp / reported maximum 70 knots")]
        [Tooltip("User specified beam: 3 m.")]
        public float MainBoatBeam = 3f;
        [Tooltip("User specified operating draft: 1 m.")]
        public float MainBoatDraft = 1f;
        public float ReportedMaximumKnots = 70f;
        /// <summary>
        /// Both shaders are optional: when one is null, Start falls back to "Standard" or
        /// "Sprites/Default".
        /// </summary>
        public Shader SeabedShader;
        public Shader OverlayShader;

        /// <summary>
        /// Stays null until Start runs, and Update returns early while it is null.
        /// </summary>
        private DepthGrid grid;
        private Camera viewCamera;
        private GameObject allowedSurface;
        /// <summary>
        /// The order of this list matters: selected indexes into it, and the panel shows the extra
        /// user-boat labels only for index 0.
        /// </summary>
        private readonly List<Boat> boats = new List<Boat>();
        /// <summary>
        /// Receives every Publish call. OnGUI queries it for the selected boat with a 2 second
        /// window.
        /// </summary>
        private readonly FleetRegistry fleet = new FleetRegistry();
        private int selected;
        private bool running;
        private bool showAllowed = true;
        /// <summary>
        /// Added to the world height of every boat, route line and overlay quad, and passed to the
        /// planner and to every depth check. The slider keeps it within -1.5 to 1.5.
        /// </summary>
        private float waterLevel;
        private float speed = 4f;
        private float yaw = -35f;
        private float pitch = 55f;
        private float zoom = 360f;
        private Material seabedMaterial;
        private Material markerMaterial;
        private Material allowedMaterial;
        /// <summary>
        /// These mirror the goal sliders. They are copied from a boat's goal when that boat is
        /// selected and are applied only when the plan button is pressed.
        /// </summary>
        private float targetX = 280f;
        private float targetZ = 185f;
        private string result = "Valitse vene ja suunnittele reitti.";
        private Vector2 panelScroll;
        /// <summary>
        /// The same 0.3 margin goes to planning, to traversal checks, to occupancy checks and to
        /// the panel label.
        /// </summary>
        private const double Uncertainty = 0.3;
        private bool nativeAvailable;
        /// <summary>
        /// Converts planar points to latitude and longitude around a fixed origin, for the route
        /// length and the panel readout.
        /// </summary>
        private readonly LocalGeodesicFrame geoFrame = new LocalGeodesicFrame(new GeoPosition(60.1, 25.0));
        /// <summary>
        /// Recomputed from Screen.height on every access so it follows window resizes. It is used
        /// both as the GUI area and to block mouse navigation over the panel.
        /// </summary>
        private Rect SettingsPanel => new Rect(15,15,350,Screen.height-30);

        /// <summary>
        /// Mutable per-vessel state. Next indexes the route point being steered toward, Sequence
        /// counts telemetry publications, and Heading is kept in degrees.
        /// </summary>
        private sealed class Boat
        {
            public VesselProfile Profile;
            public Transform Model;
            public LineRenderer Line;
            public Point Position;
            public Point Goal;
            public int Next;
            public long Sequence;
            public Color Color;
            public double Heading;
            public double GeographicRouteLength;
            public List<Point> Route = new List<Point>();
            public string Status = "SIMULAATIO";
        }

        /// <summary>
        /// The order of steps matters here: the materials must exist before CreateSeabed and
        /// AddBoat use them, and the boats must exist before RefreshAllowed reads boats[selected].
        /// </summary>
        private void Start()
        {
            grid = SyntheticBay.Create();
            nativeAvailable = OpenCpnGeodesy.IsAvailable;
            seabedMaterial = new Material(SeabedShader != null ? SeabedShader : Shader.Find("Standard"));
            seabedMaterial.color = new Color(.12f,.30f,.40f);
            markerMaterial = new Material(OverlayShader != null ? OverlayShader : Shader.Find("Sprites/Default"));
            // Copies seabedMaterial, including its shader, and only overrides the colour.
            allowedMaterial = new Material(seabedMaterial) {color=new Color(.07f,.45f,.40f)};
            CreateSeabed();
            var light = new GameObject("Sun").AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            light.transform.rotation = Quaternion.Euler(45,-35,0);
            RenderSettings.ambientLight = new Color(.5f,.55f,.6f);
            viewCamera = new GameObject("Navigation camera").AddComponent<Camera>();
            viewCamera.backgroundColor = new Color(.025f,.055f,.09f);
            viewCamera.clearFlags = CameraClearFlags.SolidColor;
            viewCamera.nearClipPlane = .3f;
            viewCamera.farClipPlane = 3000;
            // Only this first boat takes its beam and draft from the inspector fields; the other
            // two have fixed dimensions.
            AddBoat(new VesselProfile("UXV30-9m", 9.0, MainBoatBeam, MainBoatDraft, .5, 1.0), new Point(40,45), new Point(280,185), new Color(.1f,1,.75f));
            AddBoat(new VesselProfile("Saatto-1", 6.0, 2.3, .5, .5, 1.0), new Point(40,80), new Point(275,145), new Color(1,.65f,.1f));
            AddBoat(new VesselProfile("Syva-1", 12.0, 3.8, 2.0, .5, 1.0), new Point(40,110), new Point(270,100), new Color(.7f,.5f,1));
            // Each Plan call overwrites the shared result text, so after this loop the panel shows
            // the last boat's reason.
            foreach (var b in boats) Plan(b);
            RefreshAllowed();
            UpdateCamera();
        }

        /// <summary>
        /// The route LineRenderer is a separate object, not a child of root, so moving the boat
        /// model leaves the drawn route in place. The final Publish sends the starting position
        /// with timestamp 0 and sequence 1.
        /// </summary>
        private void AddBoat(VesselProfile profile, Point position, Point goal, Color color)
        {
            var root = new GameObject(profile.Id).transform;
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "Hull dimensions (provisional box)";
            hull.transform.SetParent(root, false);
            // Height is draft + 0.9 and the centre sits at (0.9 - draft)/2, so the box runs from
            // -draft to +0.9 around the waterline. For a draft of 1 that gives height 1.9, centre
            // -0.05, bottom -1 and top 0.9.
            hull.transform.localScale = new Vector3((float)profile.Beam,(float)(profile.Draft+.9),(float)profile.Length);
            hull.transform.localPosition = new Vector3(0,(float)((.9-profile.Draft)/2),0);
            var bodyMaterial = new Material(Shader.Find("Standard")){color=color};
            hull.GetComponent<Renderer>().sharedMaterial = bodyMaterial;
            var bow = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bow.name = "Bow direction";
            bow.transform.SetParent(root, false);
            bow.transform.localScale = new Vector3(.4f,1,1.5f);
            // The bow marker sits at +z, half a length forward, which matches the heading computed
            // in Update with Atan2(dx, dz).
            bow.transform.localPosition = new Vector3(0,1,(float)profile.Length/2);
            bow.GetComponent<Renderer>().sharedMaterial = bodyMaterial;
            var line = new GameObject(profile.Id+" route").AddComponent<LineRenderer>();
            line.sharedMaterial = markerMaterial;
            line.startColor = color; line.endColor = color;
            line.startWidth = .65f; line.endWidth = .65f;
            var boat = new Boat {Profile=profile,Position=position,Goal=goal,Model=root,Line=line,Color=color};
            boats.Add(boat);
            root.position = World(position);
            Publish(boat, 0);
        }
        /// <summary>
        /// Maps planar X,Z to Unity x,z and sets height to the current water level plus an optional
        /// lift.
        /// </summary>
        private Vector3 World(Point p,float extraY=0)=>new Vector3((float)p.X,waterLevel+extraY,(float)p.Z);
        /// <summary>
        /// Plans from the boat's current position, replaces its route and restarts following at
        /// index 1. The geodesic length is the sum of native Inverse distances between consecutive
        /// converted points; it stays 0 when the native library is missing or the route has fewer
        /// than two points.
        /// </summary>
        private void Plan(Boat b)
        {
            var result=MarineRoutePlanner.Plan(grid,b.Profile,b.Position,b.Goal,waterLevel,Uncertainty);
            b.Route=result.Points;
            b.Next=1;
            b.GeographicRouteLength=0;
            if(nativeAvailable)for(int i=1;i<b.Route.Count;i++)
                b.GeographicRouteLength+=OpenCpnGeodesy.Inverse(geoFrame.ToGeographic(b.Route[i-1]), geoFrame.ToGeographic(b.Route[i])).DistanceMetres;
            b.Status=result.Found?"REITTI VALMIS":"REITTI ESTETTY";
            this.result=b.Profile.Id+": "+result.Reason;
            b.Line.positionCount=b.Route.Count;
            // The line is baked at the current water level plus 0.4. This works because a
            // water-level change replans, and so redraws, every boat.
            for(int i=0;i<b.Route.Count;i++) b.Line.SetPosition(i,World(b.Route[i],.4f));
        }
        /// <summary>
        /// Pass one computes a candidate position for every boat from this frame's starting
        /// positions. Pass two validates and commits the candidates in index order, so boats with a
        /// lower index have already moved when later boats are checked.
        /// </summary>
        private void Update()
        {
            if(grid==null)return;
            var simulatedNow=Time.realtimeSinceStartupAsDouble;
            var next=new Point[boats.Count];
            for(int index=0;index<boats.Count;index++)
            {
                var boat=boats[index];
                next[index]=boat.Position;
                if(running && boat.Next<boat.Route.Count)
                {
                    var target=boat.Route[boat.Next];
                    var d=boat.Position.Distance(target);
                    // Within 0.01 m of the waypoint the boat only advances Next; its candidate
                    // stays at its current position for this frame.
                    if(d<.01) boat.Next++;
                    else
                    {
                        // The step is capped at the remaining distance, so a boat never overshoots
                        // a waypoint, and the frame time is clamped to 0.1 s. For example, speed 4
                        // with a 0.05 s frame moves 0.2 m, and a 0.5 s hitch still moves only 0.4
                        // m.
                        var move=Math.Min(d,speed*Math.Min(Time.deltaTime,.1f));
                        // Moves along the segment by the fraction move/d of each axis difference.
                        next[index]=new Point(boat.Position.X+(target.X-boat.Position.X)*move/d,boat.Position.Z+(target.Z-boat.Position.Z)*move/d);
                    }
                }
            }
            for(int index=0;index<boats.Count;index++)
            {
                var boat=boats[index];
                var previous=boat.Position;
                bool halted=false;
                // When the simulation is running, only boats with remaining waypoints are checked
                // and moved. A boat with an exhausted or empty route just gets the
                // arrived/no-route status.
                if(running && boat.Next<boat.Route.Count)
                {
                    // The step from the current position to the candidate is checked even when the
                    // candidate equals the current position, as on a waypoint advance.
                    if(!grid.CanTraverse(boat.Position,next[index],boat.Profile,waterLevel,Uncertainty))
                        halted=true;
                    for(int other=0;other<boats.Count&&!halted;other++)
                        if(other!=index)
                        {
                            // Required separation is both footprint radii plus 3 m; radii of 5 and
                            // 4 give 12 m. A halt leaves Position and Next unchanged, so the same
                            // step is retried next frame.
                            var required=boat.Profile.FootprintRadius+boats[other].Profile.FootprintRadius+3;
                            if(next[index].Distance(next[other])<required||next[index].Distance(boats[other].Position)<required)halted=true;
                        }
                    if(halted)boat.Status="PYSÄYTETTY: ESTE / VENE";
                    else
                    {
                        double dx=next[index].X-boat.Position.X,dz=next[index].Z-boat.Position.Z;
                        // Heading changes only when the step's |dx|+|dz| exceeds 1e-4, so a
                        // stationary boat keeps its last heading. It is measured clockwise from
                        // +z, so a step of dx=1, dz=0 gives 90°.
                        if(Math.Abs(dx)+Math.Abs(dz)>1e-4)boat.Heading=Math.Atan2(dx,dz)*180/Math.PI;
                        boat.Position=next[index];
                        boat.Status="SIMULOITU REITINSEURANTA";
                    }
                }
                else if(running) boat.Status="PERILLÄ / EI REITTIÄ";
                boat.Model.position=World(boat.Position);
                boat.Model.rotation=Quaternion.Euler(0,(float)boat.Heading,0);
                // Speed is the distance actually moved divided by the frame time, so a halted boat
                // reports 0; the zero-delta guard avoids dividing by 0.
                Publish(boat, simulatedNow,Time.deltaTime>0?previous.Distance(boat.Position)/Time.deltaTime:0);
            }
            UpdateCamera();
        }

        /// <summary>
        /// The pre-increment makes the first sequence number 1 and gives each later publication a
        /// higher one.
        /// </summary>
        private void Publish(Boat boat,double now,double actualSpeed=0)
            =>fleet.Apply(new VesselTelemetry(boat.Profile.Id,++boat.Sequence,boat.Position,boat.Heading,actualSpeed),now);

        private readonly MapMouseNavigation mouseNavigation = new MapMouseNavigation();
        /// <summary>
        /// Mouse navigation adjusts yaw, pitch, zoom and pan through refs, with the same 25–1200
        /// zoom range and 85 pitch limit as the sliders, and ignores input over the panel or
        /// compass. The camera then orbits: with pitch 55, yaw -35 and zoom 360 it sits 360 m back
        /// from the focus, tilted 55° down, looking at it.
        /// </summary>
        private void UpdateCamera()
        {
            var pointer=MapMouseNavigation.ReadPointer();
            mouseNavigation.Apply(viewCamera,new Vector3(160,0,120)+mouseNavigation.Offset,pointer,MapMouseNavigation.OverPanel(pointer.Position,SettingsPanel,Screen.height)||MapMouseNavigation.OverPanel(pointer.Position,MapCompass.Bounds,Screen.height),ref yaw,ref pitch,ref zoom,25,1200,85);
            var focus=new Vector3(160,0,120)+mouseNavigation.Offset;
            viewCamera.transform.position=focus+Quaternion.Euler(pitch,yaw,0)*new Vector3(0,0,-zoom);
            viewCamera.transform.LookAt(focus);
        }

        /// <summary>
        /// Samples SyntheticBay.Depth on a 65×49 vertex lattice at 5 m spacing, covering 0–320 by
        /// 0–240 m, with vertex height -depth. Depth ≤ 0 is coloured as land. Deeper points blend
        /// from shallow to deep colour by depth/15, and Lerp clamps the factor, so 7.5 m sits
        /// midway and everything from 15 m down looks the same.
        /// </summary>
        private void CreateSeabed()
        {
            const int cols=65,rows=49,cell=5;
            var vertices=new Vector3[cols*rows];
            var colours=new Color[vertices.Length];
            var triangles=new List<int>();
            for(int y=0;y<rows;y++)for(int x=0;x<cols;x++)
            {
                int index=y*cols+x;float depth=(float)SyntheticBay.Depth(x*cell,y*cell);
                vertices[index]=new Vector3(x*cell,-depth,y*cell);
                colours[index]=depth<=0?new Color(.45f,.50f,.30f):Color.Lerp(new Color(.20f,.8f,.8f),new Color(.025f,.12f,.25f),depth/15);
                if(x<cols-1&&y<rows-1)
                {
                    // Two triangles per lattice cell, wound clockwise when seen from above so that
                    // Unity treats the upward side as the front.
                    triangles.AddRange(new[]{index,index+cols+1,index+1,index,index+cols,index+cols+1});
                }
            }
            var mesh=new Mesh(){name="Synthetic bathymetry",vertices=vertices,triangles=triangles.ToArray(),colors=colours};
            mesh.RecalculateNormals();mesh.RecalculateBounds();
            var obj=new GameObject("Synthetic seabed - not Gulf of Finland chart");
            obj.AddComponent<MeshFilter>().sharedMesh=mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterial=seabedMaterial;

            // Ground-truth depth contours of the synthetic seabed for orientation and checking.
            for(int contourDepth=0;contourDepth<=12;contourDepth+=2)
            {
                // For each contour depth, every lattice cell tests its four edges for a sign
                // change of depth minus the contour. Only cells with exactly two crossings add a
                // segment, so cells with four crossings are skipped.
                var lines=new List<Vector3>();
                for(int y=0;y<rows-1;y++)for(int x=0;x<cols-1;x++)
                {
                    var cellVertices=new List<Vector3>();
                    Vector3[] c={vertices[y*cols+x],vertices[y*cols+x+1],vertices[(y+1)*cols+x+1],vertices[(y+1)*cols+x]};
                    for(int edge=0;edge<4;edge++)
                    {
                        var a=c[edge];var b=c[(edge+1)%4];var da=-a.y-contourDepth;var db=-b.y-contourDepth;
                        // The crossing sits at t = da/(da-db) along the edge: da = -0.5 and db =
                        // 1.5 give t = 0.25. The near-equal guard avoids dividing by almost zero,
                        // and the 0.08 lift keeps the line above the seabed surface.
                        if(da<0!=db<0 && !(Mathf.Abs(da-db)<.0001f))cellVertices.Add(Vector3.Lerp(a,b,da/(da-db))+Vector3.up*.08f);
                    }
                    if(cellVertices.Count==2){lines.AddRange(cellVertices);}
                }
                // Lines topology consumes the vertices in consecutive pairs, which matches the two
                // points added per cell. A depth with no crossings still gets an empty contour
                // object.
                var lineMesh=new Mesh(){vertices=lines.ToArray()};
                var indices=new int[lines.Count];for(int i=0;i<indices.Length;i++)indices[i]=i;
                lineMesh.SetIndices(indices,MeshTopology.Lines,0);lineMesh.RecalculateBounds();
                var line=new GameObject("Depth contour "+contourDepth+" m");
                line.AddComponent<MeshFilter>().sharedMesh=lineMesh;
                line.AddComponent<MeshRenderer>().sharedMaterial=markerMaterial;
            }
        }
        /// <summary>
        /// Destroys the previous overlay and builds a new one from a 1.8 m square for each grid
        /// cell whose centre the selected boat can occupy. Squares are placed at a hard-coded 5 m
        /// spacing, so cell (2,3) is centred at 12.5, 17.5, and the overlay's visibility follows
        /// showAllowed.
        /// </summary>
        private void RefreshAllowed()
        {
            if(allowedSurface!=null)Destroy(allowedSurface);
            allowedSurface=new GameObject("Selected vessel navigable cells");
            var vertices=new List<Vector3>();var triangles=new List<int>();
            for(int y=0;y<grid.Height;y++)for(int x=0;x<grid.Width;x++)
                if(grid.CanOccupy(grid.Center(x,y),boats[selected].Profile,waterLevel,Uncertainty))
            {
                int start=vertices.Count;float cx=(x+.5f)*5f,cz=(y+.5f)*5f;
                vertices.AddRange(new[]{new Vector3(cx-.9f,waterLevel,cz-.9f),new Vector3(cx-.9f,waterLevel,cz+.9f),new Vector3(cx+.9f,waterLevel,cz+.9f),new Vector3(cx+.9f,waterLevel,cz-.9f)});
                triangles.AddRange(new[]{start,start+1,start+2,start,start+2,start+3});
            }
            var mesh=new Mesh(){vertices=vertices.ToArray(),triangles=triangles.ToArray()};
            mesh.RecalculateNormals();mesh.RecalculateBounds();
            allowedSurface.AddComponent<MeshFilter>().sharedMesh=mesh;
            allowedSurface.AddComponent<MeshRenderer>().sharedMaterial=allowedMaterial;
            allowedSurface.SetActive(showAllowed);
        }

        /// <summary>
        /// Choosing a boat copies its goal into the sliders and rebuilds the overlay for that boat.
        /// </summary>
        private void OnGUI()
        {
            if(boats.Count==0)return;
            MapCompass.Draw(viewCamera);
            GUILayout.BeginArea(SettingsPanel,GUI.skin.box);
            panelScroll=GUILayout.BeginScrollView(panelScroll);
            GUILayout.Label("UXV30fleet • UNITY / FLEET");
            if(GUILayout.Button("Avaa NOAA:n oikeat S-57-kartat"))
                UnityEngine.SceneManagement.SceneManager.LoadScene("NoaaCharts");
            GUILayout.Label("Kohdealue: Suomenlahti / Itämeri");
            GUILayout.Label("KEINOTEKOINEN POHJA • EI MERIKARTTA");
            GUILayout.Label(nativeAvailable?"OpenCPN C++ -laskentaydin käytössä":"OpenCPN DLL puuttuu (aja native/build-native.ps1)");
            GUILayout.Space(10);
            for(int i=0;i<boats.Count;i++)
            {
                var b=boats[i];GUI.color=b.Color;
                if(GUILayout.Button((selected==i?"▶ ":"")+b.Profile.Id+" | "+b.Status))
                {selected=i;targetX=(float)b.Goal.X;targetZ=(float)b.Goal.Z;RefreshAllowed();}
            }
            GUI.color=Color.white;
            var active=boats[selected];
            if(nativeAvailable)
            {
                var geo=geoFrame.ToGeographic(active.Position);
                GUILayout.Label($"Demo-origo 60,10°N / 25,00°E\nWGS84: {geo.Latitude:F6} / {geo.Longitude:F6}\nOpenCPN-reittipituus {active.GeographicRouteLength:F1} m");
            }
            GUILayout.Space(8);
            GUILayout.Label($"Pituus {active.Profile.Length:F1} m / leveys {active.Profile.Beam:F1} m");
            GUILayout.Label($"Syväys {active.Profile.Draft:F1} m / kölivara {active.Profile.UnderKeelMargin:F1} m");
            if(selected==0)
            {
                GUILayout.Label("Alumiinirunko • Honda 150 hv");
                GUILayout.Label($"Ilmoitettu huippunopeus {ReportedMaximumKnots:F0} kn");
                GUILayout.Label("Mitat: käyttäjän ilmoittamat lähtötiedot.");
            }
            // Live data shows only when the registry returns a record for this boat within the 2
            // second window. Speed is converted from m/s to knots by 1.943844, so 4 m/s reads as
            // 7.8 kn.
            if(fleet.TryFresh(active.Profile.Id,Time.realtimeSinceStartupAsDouble,2,out var live))
                GUILayout.Label($"SIM: E {live.Position.X:F0} / N {live.Position.Z:F0} m\nSuunta {live.HeadingDegrees:F0}° / nopeus {live.SpeedMetresPerSecond*1.943844:F1} kn");
            GUILayout.Label($"Määränpää itä {targetX:F0} m");
            targetX=GUILayout.HorizontalSlider(targetX,15,305);
            GUILayout.Label($"Määränpää pohjoinen {targetZ:F0} m");
            targetZ=GUILayout.HorizontalSlider(targetZ,15,225);
            // Stops the simulation, then plans from the boat's current position to the slider
            // goal.
            if(GUILayout.Button("Suunnittele valitun veneen reitti")){running=false;active.Goal=new Point(targetX,targetZ);Plan(active);}
            if(GUILayout.Button(running?"Pysäytä simulaatio":"Käynnistä simuloitu reitinseuranta"))running=!running;
            GUILayout.Label($"Simulaation nopeus {speed:F1} m/s");
            speed=GUILayout.HorizontalSlider(speed,.5f,8);
            GUILayout.Label($"Vedenkorkeus {waterLevel:F1} m / epävarmuus {Uncertainty:F1} m");
            var newWater=GUILayout.HorizontalSlider(waterLevel,-1.5f,1.5f);
            // Changes of 0.025 m or less are ignored, so tiny slider movements do not replan every
            // boat. A real change stops the simulation, replans all boats and rebuilds the
            // overlay.
            if(Mathf.Abs(newWater-waterLevel)>.025f){waterLevel=newWater;running=false;foreach(var b in boats)Plan(b);RefreshAllowed();}
            bool allowed=GUILayout.Toggle(showAllowed,"Näytä valitun veneen kulkukelpoiset solut");
            // Toggling only changes the overlay's visibility; it does not rebuild it.
            if(allowed!=showAllowed){showAllowed=allowed;allowedSurface.SetActive(allowed);}
            GUILayout.Label("Kameran suunta / kallistus / etäisyys");
            // These sliders write the same fields that mouse navigation changes, so both inputs
            // drive the camera.
            yaw=GUILayout.HorizontalSlider(yaw,-180,180);pitch=GUILayout.HorizontalSlider(pitch,15,85);zoom=GUILayout.HorizontalSlider(zoom,25,1200);
            GUILayout.Label("Keskinäppäin + raahaus: siirrä • Rulla: zoom\nOikea painike tai Alt + vasen: pyöritä");
            if(GUILayout.Button("Palauta karttanäkymä"))
            {
                // Restores the pan offset and the starting camera values set in the field
                // initialisers.
                mouseNavigation.Reset();
                yaw=-35;pitch=55;zoom=360;
            }
            GUILayout.Label(result);
            GUILayout.Label("Ei verkkoyhteyttä eikä fyysisiä ohjauskomentoja.\nVeneiden kohtaaminen pysäyttää simulaation etenemisen.\nKääntymisdynamiikka ja COLREG eivät ole vielä mallissa.");
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
