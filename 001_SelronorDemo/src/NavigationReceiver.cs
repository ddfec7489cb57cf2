/*
 * Reads the own boat's position from NMEA 0183 sentences, arriving either from a Windows serial
 * port or a UDP port, or generates it from a keyboard-and-panel driven simulation, and shows it as
 * a vessel marker on the map. A background thread reads raw bytes, splits them into lines and
 * pushes them into a bounded concurrent queue; Update on the main thread drains that queue into
 * the shared NmeaFix, projects the fix relative to the frame origin and moves and rotates the
 * marker. Initialize must run first because it sets the origin, the camera and the focus callback
 * that the projection and the panel rely on. Connect, Disconnect and Read coordinate through the
 * volatile stop flag, which also drives Connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    /// Oman veneen paikka USB-GPS:n COM-portista tai UDP:stä. NMEA-rivit → NmeaFix → oma vene kartalle.
    public sealed class NavigationReceiver : MonoBehaviour
    {
        public static NavigationReceiver Current { get; private set; }
        public readonly NmeaFix Fix = new NmeaFix();
        public bool Simulating { get; private set; }
        public float PanelSteering;
        public float PanelAcceleration;
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        Thread worker;
        bool udp;
        UdpClient socket;
        volatile bool stop = true;
        string failure = "";
        IntPtr handle = new IntPtr(-1);
        string[] ports = Array.Empty<string>();
        /// <summary>
        /// Vessel dimensions are kept as editable text so the GUI text fields can bind to them
        /// directly; they are parsed only when read.
        /// </summary>
        string port = "", udpPort = "10110", length = "9", beam = "3", draft = "1";
        int baud = 4800;
        public bool Connected => !stop;
        Camera cameraView;
        GeoPosition origin;
        Action<Vector3> focus;
        VesselMapMarker marker;
        Vector3 position;
        [StructLayout(LayoutKind.Sequential)]
        struct Timeouts { public uint Interval, Multiplier, Constant, WriteMultiplier, WriteConstant; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)] static extern bool ReadFile(IntPtr h, byte[] data, int size, out int count, IntPtr overlap);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GetCommState(IntPtr h, [In, Out] byte[] state);
        [DllImport("kernel32.dll")] static extern bool SetCommState(IntPtr h, byte[] state);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern bool BuildCommDCB(string definition, [In, Out] byte[] state);
        [DllImport("kernel32.dll")] static extern bool SetCommTimeouts(IntPtr h, ref Timeouts timeout);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern uint QueryDosDevice(string name, [Out] char[] target, uint size);
        public void SetDimensions(float l, float b, float d)
        {
            // All three values are checked before any is stored, so a bad beam or draft leaves the
            // previous length unchanged as well.
            if (!PersonalNavigationValidation.Finite(l,1f,600f)||!PersonalNavigationValidation.Finite(b,.5f,100f)||!PersonalNavigationValidation.Finite(d,.1f,40f)) throw new ArgumentException("Virheelliset aluksen mitat.");
            length=l.ToString(CultureInfo.InvariantCulture);beam=b.ToString(CultureInfo.InvariantCulture);draft=d.ToString(CultureInfo.InvariantCulture);PlayerPrefs.SetString("Own.Length",length);PlayerPrefs.SetString("Own.Beam",beam);PlayerPrefs.SetString("Own.Draft",draft);
        }
        /// <summary>
        /// A comma is accepted as the decimal separator, and the parsed value is clamped rather
        /// than rejected: "12,5" gives 12.5, "700" gives 40 and unparsable text gives 1.
        /// </summary>
        public float Draft => float.TryParse(draft.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?Mathf.Clamp(value,.1f,40):1;
        /// <summary>
        /// The same rules with a 1–600 range and a fallback of 9: "12,5" gives 12.5, "700" gives
        /// 600.
        /// </summary>
        public float Length => float.TryParse(length.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?Mathf.Clamp(value,1f,600):9;
        public float Beam => float.TryParse(beam.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?Mathf.Clamp(value,.5f,100):3;
        public void SetSimulation(bool active, Vector3 at)
        {
            Disconnect(); Simulating=active;
            if (active) {
                // The world point is turned into a distance and a bearing from the origin,
                // measured from +z toward +x. For at=(100,0,100) this gives about 141.4 m at 45°,
                // which is travelled from the origin to seed the simulated latitude and longitude.
                position=at; var g=OpenCpnGeodesy.TravelWorld(origin,Math.Sqrt(at.x*at.x+at.z*at.z),Math.Atan2(at.x,at.z)*180/Math.PI);
                // A zero-length step marks the fix valid and stamps its receive times, so it
                // counts as fresh immediately.
                Fix.Latitude=g.Latitude;Fix.Longitude=g.Longitude;Fix.Speed=0;Fix.Course=0; SimulateStep(0,0,0);
            } else Fix.Valid=false;
        }
        /// Simuloi aluksen liikettä.
        public void SimulateStep(float seconds, float steering, float acceleration)
        {
            if (!Simulating) return;
            // Speed is in knots and is held between 0 and 35, with acceleration in knots per
            // second.
            Fix.Speed=Math.Max(0,Math.Min(35,Fix.Speed+acceleration*seconds));
            // Adding 360 before the modulo keeps the course in 0–360 after a left turn: 350 plus
            // 20 gives 10, and 5 minus 10 gives 355.
            Fix.Course=(Fix.Course+steering*seconds+360)%360;
            // Knots are converted to metres per second; 10 kn for 0.5 s moves about 2.57 m, and a
            // negative time step moves nothing.
            var p=OpenCpnGeodesy.TravelWorld(new GeoPosition(Fix.Latitude,Fix.Longitude),Fix.Speed*.514444*Math.Max(0,seconds),Fix.Course);
            Fix.Latitude=p.Latitude;Fix.Longitude=p.Longitude;Fix.Heading=Fix.Course;Fix.Valid=true;
            Fix.Received=Fix.MotionReceived=Fix.HeadingReceived=DateTime.UtcNow;
        }
        public void Initialize(Camera camera, GeoPosition frame, Action<Vector3> centre)
        {
            Current = this;
            length = PlayerPrefs.GetString("Own.Length", "9");
            beam = PlayerPrefs.GetString("Own.Beam", "3");
            draft = PlayerPrefs.GetString("Own.Draft", "1");
            cameraView=camera; origin=frame; focus=centre;
            port=PlayerPrefs.GetString("Selronor.GpsPort",""); baud=PlayerPrefs.GetInt("Selronor.GpsBaud",4800);
            Scan();
        }
        /// <summary>
        /// The last projected position is returned even when stale; the return value tells the
        /// caller whether it is fresh.
        /// </summary>
        public bool TryPosition(out Vector3 p) { p=position; return Fix.Fresh(DateTime.UtcNow); }
        public void OpenUdp(int inputPort)
        {
            if (inputPort<1||inputPort>65535) throw new ArgumentOutOfRangeException("inputPort");
            udp=true; udpPort=inputPort.ToString(); Connect();
        }
        public void Close() { Simulating=false; Disconnect(); }
        public bool TryCourse(out float yaw)
        {
            yaw = 0; if (!Fix.CourseFresh(DateTime.UtcNow)) return false;
            var a = AisTraffic.Project(origin, new GeoPosition(Fix.Latitude,Fix.Longitude));
            // The course is turned into a map yaw by projecting a point 1000 m ahead and taking
            // the angle between the two projected points, so the rotation follows the map
            // projection rather than the raw bearing.
            var b = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(new GeoPosition(Fix.Latitude,Fix.Longitude),1000,Fix.Course));
            yaw = (float)(Math.Atan2(b.X-a.X,b.Z-a.Z)*180/Math.PI); return true;
        }
        void Scan()
        {
            var target = new char[65536];var n=QueryDosDevice(null,target,(uint)target.Length);
            // The null query lists every DOS device name separated by NUL characters; only COM1 to
            // COM9999 are kept, sorted by number so that COM10 comes after COM2.
            ports=n==0?Array.Empty<string>():new string(target,0,(int)n).Split('\0').Where(x=>Regex.IsMatch(x,"^COM[1-9][0-9]{0,3}$")).OrderBy(x=>int.Parse(x.Substring(3))).ToArray();
            // A stored port choice is kept; the first detected port is used only when none was
            // saved.
            if (port.Length==0 && ports.Length>0) port=ports[0];
        }
        /// <summary>
        /// Lines arriving while the queue already holds 128 are dropped, which bounds memory if
        /// Update stops draining.
        /// </summary>
        void Queue(string value) { if (lines.Count < 128) lines.Enqueue(value); }
        void Connect()
        {
            Simulating=false; Disconnect();
            // Disconnect waits only one second; if the old reader is still alive a second thread
            // is not started, and the message is shown in the panel.
            if (worker != null && worker.IsAlive) { failure = "Edellinen GPS-yhteys sulkeutuu vielä."; return; }
            // Stale lines from the previous connection are discarded before the new reader starts.
            failure = ""; while (lines.TryDequeue(out _));
            stop = false;
            worker = new Thread(Read) { IsBackground = true, Name = "Selronor NMEA input" };
            worker.Start();
            PlayerPrefs.SetString("Selronor.GpsPort", port);
            PlayerPrefs.SetInt("Selronor.GpsBaud", baud);
        }
        void Read()
        {
            try {
                if (udp) {
                    socket = new UdpClient(int.Parse(udpPort));
                    // The half-second timeout makes Receive return regularly so the loop can
                    // notice stop; a timeout is swallowed, and any other socket error ends the
                    // reader.
                    socket.Client.ReceiveTimeout = 500;
                    while (!stop) {
                        try {
                            var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any,0);
                            foreach (var line in Encoding.ASCII.GetString(socket.Receive(ref from)).Split('\n')) Queue(line.Trim());
                        } catch (SocketException ex) { if (ex.SocketErrorCode != System.Net.Sockets.SocketError.TimedOut) throw; }
                    }
                } else {
                    if (!Regex.IsMatch(port,"^COM[1-9][0-9]{0,3}$")) throw new Exception("Valitse COM-portti.");
                    // The \\.\ prefix is required to open the port as a device name.
                    handle = CreateFile("\\\\.\\"+port,0x80000000,0,IntPtr.Zero,3,0,IntPtr.Zero);
                    if (handle == new IntPtr(-1)) throw new Exception("COM-porttia ei voi avata: "+Marshal.GetLastWin32Error());
                    var dcb = new byte[28];
                    // The first four bytes of the 28-byte device control block hold its own
                    // length, which must be set before GetCommState fills in the rest.
                    BitConverter.GetBytes(28).CopyTo(dcb,0);
                    if (!GetCommState(handle,dcb)||!BuildCommDCB("baud="+baud+" parity=n data=8 stop=1",dcb)||!SetCommState(handle,dcb)) throw new Exception("Sarjaportin asetukset epäonnistuivat.");
                    // With these read timeouts ReadFile returns after at most about 200 ms, or
                    // after a 50 ms gap between bytes, even without a newline, so the stop flag is
                    // checked regularly.
                    var t = new Timeouts { Interval=50, Constant=200 };
                    if (!SetCommTimeouts(handle,ref t)) throw new Exception("Sarjaportin aikakatkaisu epäonnistui.");
                    var buffer = new byte[1024]; var line = new StringBuilder();
                    while (!stop) {
                        if (!ReadFile(handle,buffer,buffer.Length,out var n,IntPtr.Zero)) { if (stop) break; throw new Exception("USB-GPS irrotettu tai lukuvirhe."); }
                        // Each byte is taken as one character and a newline ends the line, with
                        // Trim removing the trailing carriage return. Once 512 characters are
                        // buffered, the next byte clears the buffer and is not kept.
                        for (int i=0;i<n;i++) { char c=(char)buffer[i]; if(c=='\n'){Queue(line.ToString().Trim());line.Clear();} else if (line.Length<512) line.Append(c); else line.Clear(); }
                    }
                }
            } catch (Exception error) { if (!stop) failure = error.Message; }
            finally { stop = true; if(handle!=new IntPtr(-1)){CloseHandle(handle);handle=new IntPtr(-1);} socket?.Close(); socket=null; }
        }
        void Disconnect()
        { stop = true; socket?.Close(); if (worker==null || worker.Join(1000)) worker = null; Fix.Valid=false; Fix.Depth=double.NaN; MapViewportRig.Current?.FollowOwn(0,false);
        }
        void Update()
        {
            if (Simulating) {
                // Arrow keys are ignored while a GUI text field has keyboard focus, so typing
                // dimensions does not steer the simulated boat.
                var keyboard=Application.isFocused&&GUIUtility.keyboardControl==0;
                float steering=keyboard?((Input.GetKey(KeyCode.RightArrow)?1:0)-(Input.GetKey(KeyCode.LeftArrow)?1:0))*35:0;
                float acceleration=keyboard?((Input.GetKey(KeyCode.UpArrow)?1:0)-(Input.GetKey(KeyCode.DownArrow)?1:0))*3:0;
                if(keyboard&&Input.GetKey(KeyCode.Space))Fix.Speed=0;
                SimulateStep(Time.unscaledDeltaTime,steering+PanelSteering,acceleration+PanelAcceleration);
            }
            // At most 128 lines are parsed per frame, and received lines are drained but ignored
            // while simulating, so real NMEA input cannot overwrite the simulated fix.
            for (int n=0;n<128&&lines.TryDequeue(out var line);n++) { if(!Simulating)Fix.Parse(line, DateTime.UtcNow); }
            var fresh = Fix.Fresh(DateTime.UtcNow); if (marker != null) marker.gameObject.SetActive(fresh);
            if (!fresh) return;
            var p = AisTraffic.Project(origin,new GeoPosition(Fix.Latitude,Fix.Longitude));
            position=new Vector3((float)p.X,0,(float)p.Z);
            // The marker is created lazily on the first fresh fix with default 9/3/1 dimensions,
            // which are then corrected below.
            if (marker==null){marker=new GameObject("Oma vene • USB GPS").AddComponent<VesselMapMarker>();marker.Configure(9,3,1,new Color(1,.3f,.15f));}
            // The graphic is rebuilt only when all three texts parse within range and differ from
            // the marker's current values, so half-typed input keeps the last valid shape.
            if (float.TryParse(length.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var markerLength) && float.TryParse(beam.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var markerBeam) && float.TryParse(draft.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var markerDraft) && markerLength > 0 && markerLength <= 600 && markerBeam > 0 && markerBeam <= 100 && markerDraft >= 0 && markerDraft <= 40)
                if (marker.Length != markerLength || marker.Beam != markerBeam || marker.Draft != markerDraft) { marker.GetComponent<VesselGraphic>().Configure(markerLength, markerBeam, markerDraft, marker.Colour); marker.Length = markerLength; marker.Beam = markerBeam; marker.Draft = markerDraft; }
            marker.transform.position=position;
            // A heading younger than five seconds takes precedence over course for the marker's
            // rotation; without either, the previous rotation stays.
            if (!double.IsNaN(Fix.Heading) && (DateTime.UtcNow-Fix.HeadingReceived).TotalSeconds<5) { var h=AisTraffic.Project(origin,OpenCpnGeodesy.Travel(new GeoPosition(Fix.Latitude,Fix.Longitude),1000,Fix.Heading)); marker.transform.rotation=Quaternion.Euler(0,(float)(Math.Atan2(h.X-p.X,h.Z-p.Z)*180/Math.PI),0); }
            else if (TryCourse(out var yaw)) marker.transform.rotation=Quaternion.Euler(0,yaw,0);
        }
        public void DrawPanel()
        {
            DrawConnectionSettings();
            DrawNavigationControls();
        }

        public void DrawConnectionSettings()
        {
            // Port, baud and UDP port edits take effect only at the next Connect, which also
            // persists the COM port and baud.
            udp=GUILayout.Toggle(udp,"NMEA lähiverkon UDP-syötöstä"); if(udp){GUILayout.Label("UDP-portti (vain vastaanotto)");udpPort=GUILayout.TextField(udpPort);}else{if(GUILayout.Button("Etsi USB-GPS:n COM-portit"))Scan(); foreach(var item in ports) if(GUILayout.Button((port==item?"✓ ":"")+item))port=item; port=GUILayout.TextField(port); GUILayout.Label("Nopeus: "+baud+" bps"); GUILayout.BeginHorizontal(); foreach(var item in new[]{4800,9600,38400,115200}) if(GUILayout.Button(item.ToString()))baud=item; GUILayout.EndHorizontal();}
            if (GUILayout.Button(stop?"Yhdistä GPS":"Katkaise GPS-yhteys")) if(stop)Connect();else Disconnect();
            GUILayout.Label("Oman veneen mitat metreinä • oletukset 9 / 3 / 1");GUILayout.BeginHorizontal();
            length=GUILayout.TextField(length);beam=GUILayout.TextField(beam);draft=GUILayout.TextField(draft);GUILayout.EndHorizontal();
            GUILayout.Label("Pituus / leveys / syväys • syötä oman veneesi mitat.");
        }

        public void DrawNavigationControls()
        {
            GUILayout.Label("OMA VENE • GPS / NMEA 0183"); GUILayout.Label(Simulating?"SIMULAATIO • ei oikea GPS":stop?"Ei yhteyttä":Fix.Fresh(DateTime.UtcNow)?"GPS-paikannus vastaanotettu":"Odotetaan kelvollista GPS-paikannusta"); if(failure.Length>0)GUILayout.Label(failure);
            // The centring and follow controls are disabled without a fresh fix, and the previous
            // GUI.enabled state is restored afterwards.
            var fresh=Fix.Fresh(DateTime.UtcNow);bool old=GUI.enabled;GUI.enabled=fresh;
            if(GUILayout.Button("Keskitä kartta omaan veneeseen")){MapViewportRig.Current?.Navigated(cameraView,true);focus(position);}
            var map=MapViewportRig.Current;bool follow=map!=null&&map.FollowingOwn(0), next=GUILayout.Toggle(follow,"Seuraa omaa venettä");if(next!=follow)map?.FollowOwn(0,next);
            if(follow && GUILayout.Button("Oman veneen menosuunta ylös"))map.EnableCourseUp(0);
            GUI.enabled=old;
            if(fresh){GUILayout.Label(Fix.Latitude.ToString("F6")+"° / "+Fix.Longitude.ToString("F6")+"°");GUILayout.Label("SOG "+(double.IsNaN(Fix.Speed)?"—":Fix.Speed.ToString("F1"))+" kn • COG "+(Fix.CourseFresh(DateTime.UtcNow)?Fix.Course.ToString("000")+"°":"—"));}
        }
        /// <summary>
        /// Current is cleared only if it still refers to this instance, so a newer receiver
        /// registered by Initialize is not unset.
        /// </summary>
        void OnDestroy() { Disconnect(); if(marker!=null)Destroy(marker.gameObject); if(Current==this)Current=null; }
    }
}
