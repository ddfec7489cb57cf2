/*
 * Shares and receives authenticated vessel positions among app instances over a LAN multicast
 * group and an HTTPS server, and draws received peers on the map. Each state travels as a
 * FleetEnvelope whose payload is base64 JSON and whose mac is an HMAC-SHA256 of those bytes, keyed
 * by a group secret of at least 20 characters. Decode checks the MAC and every field range before
 * a state is used. Update runs on the main thread: it opens or closes the socket, drains datagrams
 * and server replies into Accept, sends the own test position every 2 s, ages out peers and
 * handles click selection. Server calls run on a worker task and return their replies through a
 * concurrent queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class FleetSharing : MonoBehaviour
    {
        /// <summary>
        /// Used only when it parses as an absolute https URL.
        /// </summary>
        public string ServerUrl = "https://fleet-host.example/selronor/api/fleet";
        /// <summary>
        /// Chooses between WorldNavigation.World placement and projection relative to the origin
        /// passed to Initialize.
        /// </summary>
        public bool WorldCoordinates;
        public string SelectedIdentity { get; private set; } = "";
        private const int Port = 45830;
        /// <summary>
        /// Datagrams go to this multicast group and port. The TTL of 1 set in Update keeps them on
        /// the local subnet.
        /// </summary>
        private const string Group = "239.255.30.30";
        /// <summary>
        /// key is the group secret typed into the panel, and LAN, cloud and sending stay idle while
        /// it is shorter than 20 characters. lat and lon are text parsed with the invariant
        /// culture.
        /// </summary>
        private string key = "", vesselName = "Oma vene", lat = "60.466", lon = "26.946";
        /// <summary>
        /// pending is set on the main thread and cleared by the worker task, so at most one server
        /// exchange is in flight.
        /// </summary>
        private bool lan, cloud, sharing; private volatile bool pending;
        private string status = "Tietojen jakaminen pois päältä";
        /// <summary>
        /// id and session are fixed for the component's life. Peers are keyed by "id:session".
        /// </summary>
        private long sequence; private readonly string id = Guid.NewGuid().ToString("N");
        private readonly string session = Guid.NewGuid().ToString("N");
        private UdpClient udp; private Camera view; private GeoPosition origin; private Material material;
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private readonly ConcurrentQueue<string> responses = new ConcurrentQueue<string>();
        private float next;

        /// <summary>
        /// False for an unknown identity or an inactive peer root.
        /// </summary>
        public bool TryPosition(string identity, out Vector3 point)
        {
            point = Vector3.zero;
            if (!peers.TryGetValue(identity, out Peer peer) || !peer.Root.activeSelf) return false;
            point = peer.Root.transform.position;
            return true;
        }
        /// <summary>
        /// False until a peer is selected and has a state. A selected peer that was later removed
        /// also gives false.
        /// </summary>
        public bool TrySelectedState(out SharedFleetState state)
        {
            state = null;
            return peers.TryGetValue(SelectedIdentity, out var peer)
                && (state = peer.State) != null;
        }
        public void Initialize(Camera camera, GeoPosition frame, Shader shader)
        { view = camera; origin = frame; material = new Material(shader); }

        private static long Utc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Keys HMAC-SHA256 with the UTF-8 secret and hashes the base64-decoded payload bytes. The
        /// 32-byte digest becomes 44 base64 characters, inside Decode's 64-character limit.
        /// </summary>
        private static string Mac(string payload, string secret)
        {
            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(h.ComputeHash(Convert.FromBase64String(payload)));
        }
        /// <summary>
        /// Signs only "uxv-telemetry" states with a secret of at least 20 characters. The result is
        /// run back through Decode, so an out-of-range field such as draft 41 gives null instead of
        /// an envelope.
        /// </summary>
        public static FleetEnvelope EncodeTelemetry(SharedFleetState state, string secret)
        {
            if (state == null || state.source != "uxv-telemetry"
                || secret == null || secret.Length < 20) return null;
            string payload = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(JsonUtility.ToJson(state)));
            var envelope = new FleetEnvelope { payload = payload, mac = Mac(payload, secret) };
            return Decode(envelope, secret) == null ? null : envelope;
        }
        public static SharedFleetState Decode(FleetEnvelope e, string secret)
        {
            // Oversized payloads (over 4096 characters) and MACs (over 64) are rejected before any
            // decoding.
            if (e == null || e.payload == null || e.mac == null || e.payload.Length > 4096 || e.mac.Length > 64) return null;
            try
            {
                byte[] expected = Convert.FromBase64String(Mac(e.payload, secret));
                byte[] actual = Convert.FromBase64String(e.mac);
                // Seeding with the length XOR and folding every byte avoids stopping at the first
                // mismatch. A length or content difference leaves diff non-zero.
                int diff = actual.Length ^ expected.Length;
                for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ (i < actual.Length ? actual[i] : 0);
                if (diff != 0) return null;
                var s = JsonUtility.FromJson<SharedFleetState>(Encoding.UTF8.GetString(Convert.FromBase64String(e.payload)));
                // utc must lie within 30 s before and 10 s after the local clock. sequence must be
                // at least 1, name at most 60 characters, and every number finite and inside its
                // range. Bad base64 or JSON lands in the catch and gives null.
                return s == null || string.IsNullOrEmpty(s.id) || s.id.Length > 64
                    || string.IsNullOrEmpty(s.session) || s.session.Length > 64
                    || s.sequence < 1 || s.utc < Utc - 30 || s.utc > Utc + 10
                    || string.IsNullOrEmpty(s.name) || s.name.Length > 60
                    || (s.source != "manual-test" && s.source != "uxv-telemetry")
                    || !Finite(s.latitude) || Math.Abs(s.latitude) > 90 || !Finite(s.longitude) || Math.Abs(s.longitude) > 180
                    || !Finite(s.heading) || s.heading < 0 || s.heading >= 360
                    || !Finite(s.speedKnots) || s.speedKnots < 0 || s.speedKnots > 150
                    || !Finite(s.length) || s.length < 0 || s.length > 600
                    || !Finite(s.beam) || s.beam < 0 || s.beam > 100
                    || !Finite(s.draft) || s.draft < 0 || s.draft > 40 ? null : s;
            }
            catch { return null; }
        }
        private static bool Finite(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
        /// <summary>
        /// Closing the client also leaves the multicast group. Update reopens it on a later frame
        /// if LAN stays enabled.
        /// </summary>
        private void StopLan() { udp?.Close(); udp = null; }
        private void Update()
        {
            if (lan && key.Length >= 20 && udp == null)
            {
                try
                {
                    udp = new UdpClient();
                    // ReuseAddress lets several instances on one machine bind the same port.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                    // Loopback returns this instance's own datagrams, which Accept drops by id.
                    udp.JoinMulticastGroup(IPAddress.Parse(Group)); udp.Ttl = 1; udp.MulticastLoopback = true;
                }
                catch (Exception e) { StopLan(); lan = false; status = "LAN-yhteys: " + e.Message; }
            }
            if (!lan || key.Length < 20) { if (udp != null) StopLan(); }
            if (udp != null) try
                {
                    // Reads at most 16 datagrams per frame and ignores any over 8192 bytes.
                    for (int i = 0; i < 16 && udp.Available > 0; i++)
                    { var remote = new IPEndPoint(IPAddress.Any, 0); var bytes = udp.Receive(ref remote);
                        if (bytes.Length <= 8192) Accept(Encoding.UTF8.GetString(bytes)); }
                }
                catch (SocketException e) { StopLan(); lan = false; status = "LAN-vastaanotto: " + e.Message; }
            for (int i = 0; i < 16 && responses.TryDequeue(out string json); i++)
                try
                { var answer = JsonUtility.FromJson<FleetMessages>(json);
                    // Each server message is re-serialized and passed through Accept, so server
                    // and LAN data pass the same checks.
                    if (answer?.messages != null) foreach (var m in answer.messages) Accept(JsonUtility.ToJson(m)); }
                catch { status = "Virheellinen palvelinvastaus"; }
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 2;
                FleetEnvelope outgoing = null;
                if (sharing && key.Length >= 20 && double.TryParse(lat, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double mineLat) && double.TryParse(lon, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double mineLon))
                {
                    // Each send raises sequence, so receivers accept it as newer. Heading and
                    // speed are sent as 0.
                    var mine = new SharedFleetState { id = id, session = session, name = vesselName,
                        source = "manual-test", sequence = ++sequence, utc = Utc,
                        latitude = mineLat, longitude = mineLon, heading = 0, speedKnots = 0 };
                    var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(mine)));
                    outgoing = new FleetEnvelope { payload = payload, mac = Mac(payload, key) };
                    // The self-check catches typed coordinates out of range, such as latitude 95,
                    // before anything is sent.
                    if (Decode(outgoing, key) == null) { outgoing = null; status = "Tarkista testisijainnin koordinaatit"; }
                }
                if (outgoing != null && udp != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(JsonUtility.ToJson(outgoing));
                    try { udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(Group), Port)); }
                    catch (Exception e) { status = "LAN-lähetys: " + e.Message; }
                }
                if (cloud && key.Length >= 20 && !pending && Uri.TryCreate(ServerUrl, UriKind.Absolute, out var url) && url.Scheme == "https")
                {
                    pending = true;
                    // The secret and body are copied before the task starts, so panel edits cannot
                    // change a request in flight.
                    string secret = key, outgoingJson = outgoing == null ? null : JsonUtility.ToJson(outgoing);
                    Task.Run(() =>
                    { try { if (outgoingJson != null) Request(url, secret, outgoingJson);
                            responses.Enqueue(Request(url, secret, null)); } catch (Exception e)
                        { responses.Enqueue("{}"); status = "Fleet-palvelin: " + e.Message; } finally { pending = false; } });
                }
            }
            var stale = new List<string>();
            foreach (var item in peers)
            {
                // A peer silent for over 120 s is destroyed and removed after the loop, since the
                // dictionary cannot change during enumeration.
                Peer p = item.Value; if (Time.unscaledTime - p.Received > 120) { Destroy(p.Root); stale.Add(item.Key); continue; }
                // A peer is shown only while sharing is on, its last message is under 30 s old and
                // its state's utc is under 30 s old.
                p.Root.SetActive((lan || cloud) && Time.unscaledTime - p.Received < 30 && p.State.utc >= Utc - 30);
                if (p.Root.activeSelf)
                {
                    float presentation = MapDistancePresentation.At(
                        view, p.Root.transform.position);
                    p.Line.startColor = p.Line.endColor = new Color(.3f, 1f, .7f,
                        presentation);
                }
            }
            foreach (var identity in stale) peers.Remove(identity);
            if (view != null && Input.GetMouseButtonDown(0) && !Input.GetKey(KeyCode.LeftAlt)
                && !Input.GetKey(KeyCode.RightAlt))
            {
                Vector2 pointer = Input.mousePosition;
                Camera pointerView = MapViewportRig.PointerCamera(view, pointer);
                if (!MapMouseNavigation.OverPanel(pointer,
                    new Rect(12, 12, 390, Screen.height - 24), Screen.height))
                {
                    // Selects the nearest active peer within an 18-pixel radius (324 squared) in
                    // front of the camera. Clicks over the left panel area are ignored.
                    float best = 18 * 18;
                    foreach (var item in peers)
                    {
                        if (!item.Value.Root.activeSelf) continue; Vector3 point =
                        pointerView.WorldToScreenPoint(item.Value.Root.transform.position);
                        float distance = ((Vector2)point - pointer).sqrMagnitude;
                        if (point.z > 0 && distance < best) { best = distance; SelectedIdentity = item.Key; }
                    }
                }
            }
        }
        /// <summary>
        /// Sends a bearer-authorized request with 8 s timeouts, as a POST when json is given and a
        /// GET otherwise. It reads the reply and throws once the body passes 524288 bytes (512
        /// KiB).
        /// </summary>
        private static string Request(Uri url, string secret, string json)
        {
            var r = (HttpWebRequest)WebRequest.Create(url); r.Timeout = 8000; r.ReadWriteTimeout = 8000;
            r.UserAgent = "SelronorFleet/1"; r.Headers["Authorization"] = "Bearer " + secret;
            if (json != null)
            {
                r.Method = "POST"; r.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(json); r.ContentLength = data.Length;
                using (var s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (var response = r.GetResponse()) using (var s = response.GetResponseStream())
            using (var m = new System.IO.MemoryStream())
            { var b = new byte[8192]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) { if (m.Length + n > 524288) throw new Exception("Vastaus liian suuri"); m.Write(b, 0, n); }
                return Encoding.UTF8.GetString(m.ToArray()); }
        }
        /// <summary>
        /// Any parsing or scene error is swallowed, so one bad message cannot stop the update loop.
        /// </summary>
        private void Accept(string json)
        {
            try
            {
                if (!lan && !cloud) return;
                var e = JsonUtility.FromJson<FleetEnvelope>(json); SharedFleetState s = Decode(e, key);
                // Messages that fail Decode and the instance's own looped-back messages are
                // ignored.
                if (s == null || s.id == id) return;
                string identity = s.id + ":" + s.session;
                if (!peers.TryGetValue(identity, out Peer p))
                {
                    // Stops tracking new peers at 128. Existing peers still update.
                    if (peers.Count >= 128) return;
                    p = new Peer { Root = new GameObject("Shared UXV vessel") };
                    p.Root.transform.SetParent(transform, false); p.Line = p.Root.AddComponent<LineRenderer>();
                    p.Line.sharedMaterial = material; p.Line.useWorldSpace = false; p.Line.loop = true; p.Line.positionCount = 5;
                    // An outline pointing along +z, 36 units wide and 75 long.
                    p.Line.SetPositions(new[] { new Vector3(0, 0, 45), new Vector3(18, 0, 8), new Vector3(18, 0, -30), new Vector3(-18, 0, -30), new Vector3(-18, 0, 8) });
                    p.Line.startWidth = p.Line.endWidth = 3;
                    peers.Add(identity, p);
                }
                // Only a strictly higher sequence replaces the state, so repeated or reordered
                // messages from one session are ignored.
                if (p.State != null && s.sequence <= p.State.sequence) return;
                p.State = s; p.Received = Time.unscaledTime;
                // Once a state arrives, the marker draws the vessel instead of the outline.
                p.Line.enabled = false;
                if (p.Marker == null)
                {
                    p.Marker = p.Root.AddComponent<VesselMapMarker>();
                    p.Marker.Configure(
                        (float)s.length, (float)s.beam, (float)s.draft,
                        new Color(.3f, 1f, .7f));
                }
                else if (p.Marker.Length != (float)s.length
                    || p.Marker.Beam != (float)s.beam
                    || p.Marker.Draft != (float)s.draft)
                {
                    // Dimension changes reconfigure the root's VesselGraphic. The marker fields
                    // are updated so the next comparison sees the new values.
                    p.Root.GetComponent<VesselGraphic>().Configure(
                        (float)s.length, (float)s.beam, (float)s.draft,
                        new Color(.3f, 1f, .7f));
                    p.Marker.Length = (float)s.length;
                    p.Marker.Beam = (float)s.beam;
                    p.Marker.Draft = (float)s.draft;
                }
                Point projected = AisTraffic.Project(origin, new GeoPosition(s.latitude, s.longitude));
                p.Root.transform.position = WorldCoordinates ? WorldNavigation.World(s.latitude, s.longitude) : new Vector3((float)projected.X, 0, (float)projected.Z);
                // Heading in degrees becomes a rotation about the vertical axis.
                p.Root.transform.rotation = Quaternion.Euler(0, (float)s.heading, 0);
                status = "Jaettuja testisijainteja " + peers.Count;
            }
            catch { }
        }
        /// <summary>
        /// IMGUI panel content that changes sharing state. It must be called from a GUI pass.
        /// </summary>
        public void DrawPanel()
        {
            GUILayout.Label("FLEET • sovellusten tietojen vaihto");
            lan = GUILayout.Toggle(lan, "Vastaanota ja jaa lähiverkossa");
            cloud = GUILayout.Toggle(cloud, "Vastaanota ja jaa Torroria-palvelimella");
            if (lan || cloud)
            {
                GUILayout.Label("Ryhmän yhteinen avain (vähintään 20 merkkiä)");
                key = GUILayout.PasswordField(key, '•'); GUILayout.Label("Avain syötetään tähän istuntoon; sitä ei tallenneta.");
                sharing = GUILayout.Toggle(sharing, "Jaa käsin annettu TESTISIJAINTI");
                if (sharing)
                {
                    // The 60-character cap matches Decode's name limit.
                    vesselName = GUILayout.TextField(vesselName, 60);
                    GUILayout.Label("Leveys / pituus, desimaalipiste");
                    lat = GUILayout.TextField(lat); lon = GUILayout.TextField(lon);
                }
            }
            GUILayout.Label(status);
        }
        private void OnGUI()
        {
            if (view == null || !view.enabled) return;
            foreach (var p in peers.Values)
            {
                if (p.State == null || !p.Root.activeSelf
                    || MapDistancePresentation.At(view, p.Root.transform.position) < .4f) continue;
                Vector3 s = view.WorldToScreenPoint(p.Root.transform.position);
                // Screen y is flipped for GUI coordinates. Telemetry peers show speed, and the
                // others show a fixed text.
                if (s.z > 0) GUI.Label(new Rect(s.x + 8, Screen.height - s.y, 180, 45), p.State.name + "\n" + (p.State.source == "uxv-telemetry" ? "UXV • " + p.State.speedKnots.ToString("F1") + " kn" : "Jaettu testisijainti"));
            }
        }
        private void OnDestroy()
        { StopLan(); if (material != null) Destroy(material); }
        private sealed class Peer
        { public SharedFleetState State; public float Received; public GameObject Root; public LineRenderer Line; public VesselMapMarker Marker; }
    }
    public static class FleetSharingChecks
    {
        /// <summary>
        /// Runs nine checks of Decode and EncodeTelemetry. It throws on the first failure and
        /// returns 9 when all pass.
        /// </summary>
        public static int Run()
        {
            int passed = 0; string key = "test-secret-at-least-twenty";
             // Builds envelopes the same way Mac does, with the HMAC over the raw JSON bytes and
             // the payload base64-encoded.
             FleetEnvelope Encode(SharedFleetState s)
             { byte[] payload = Encoding.UTF8.GetBytes(JsonUtility.ToJson(s));
                 using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                     return new FleetEnvelope { payload = Convert.ToBase64String(payload), mac = Convert.ToBase64String(h.ComputeHash(payload)) }; }
             void Check(bool condition, string name) { if (!condition) throw new Exception("Fleet sharing: " + name); passed++; }
             var valid = new SharedFleetState { id = "test", session = "epoch", name = "Testivene", source = "manual-test", sequence = 1, utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), latitude = 60, longitude = 27, heading = 90, speedKnots = 10 };
            Check(FleetSharing.Decode(Encode(valid), key)?.heading == 90, "valid telemetry");
            Check(FleetSharing.Decode(Encode(valid), "wrong-secret") == null, "authentication");
            valid.latitude = 91; Check(FleetSharing.Decode(Encode(valid), key) == null, "latitude range");
            valid.latitude = 60; valid.speedKnots = double.NaN; Check(FleetSharing.Decode(Encode(valid), key) == null, "finite speed");
            // Sixty seconds in the past is outside Decode's 30-second window. The next line adds
            // it back.
            valid.speedKnots = 10; valid.utc -= 60; Check(FleetSharing.Decode(Encode(valid), key) == null, "stale timestamp");
            valid.utc += 60; valid.source = "control"; Check(FleetSharing.Decode(Encode(valid), key) == null, "commands excluded");
            valid.source = "uxv-telemetry"; valid.length = 9; valid.beam = 3; valid.draft = 1;
            Check(FleetSharing.Decode(FleetSharing.EncodeTelemetry(valid, key), key)?.length == 9,
                "authenticated dimensioned UXV telemetry");
            valid.draft = 41;
            Check(FleetSharing.EncodeTelemetry(valid, key) == null, "invalid draft excluded");
             // "bad" is not valid base64, so Mac throws inside Decode and the catch returns null.
             Check(FleetSharing.Decode(new FleetEnvelope { payload = "bad", mac = "bad" }, key) == null, "invalid encoding");
            return passed;
         }
    }
}
