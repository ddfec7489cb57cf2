/*
 * Defines the serializable data for a user's own vessel, route styling, map items and the document
 * that holds routes and items, plus range checks for each. It also defines the JSON shapes used to
 * exchange data with a portal. PersonalDataTransfer validates the document on every path: decoding
 * from optionally encrypted bytes, remapping identifiers to a copy for import, encoding back to
 * JSON bytes, and GPX export. Validation signals failure by throwing, so callers rely on
 * exceptions rather than return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    [Serializable]
    public sealed class PlanningVessel
    {
        public bool confirmed;
        /// <summary>
        /// The default vessel is unconfirmed, so Vessel validation rejects it until a user confirms
        /// the dimensions.
        /// </summary>
        public string id = "own", name = "Oma vene";
        public float length = 9, beam = 3, draft = 1, airDraft = 3, shoreMargin = 10, turnRadius = 15;
    }
    [Serializable]
    public sealed class RouteAppearance
    {
        public Color colour = new Color(.04f, .65f, .87f); public float width = 4f, aboveWater = 3f; public int pointShape; public bool visible = true;
    }
    [Serializable]
    public sealed class OwnMapItem
    {
        public string id = Guid.NewGuid().ToString("N"), name = "Oma kohde", text = "", kind = "note", routeId = "", sourceId = "";
        public double lat, lon;
        public float radius = 30, size = 1;
        public int shape;
        public bool visible = true;
        public Color colour = new Color(1, .65f, .06f);
    }
    [Serializable]
    public sealed class PersonalNavigationDocument
    {
        public int version = 1;
        public List<VoyagePlan> routes = new List<VoyagePlan>();
        public List<OwnMapItem> items = new List<OwnMapItem>();
    }
    public sealed class RoutingConditions
    {
        public float windFrom, windSpeed, waveHeight; public double lat, lon; public long validUtc; public bool known;
    }
    public static class PersonalNavigationValidation
    {
        public static void Vessel(PlanningVessel p)
        {
            // Every dimension must be finite and inside its inclusive range, for example a length
            // from 1 to 600 and a draft from 0.1 to 40.
            if (p == null || string.IsNullOrWhiteSpace(p.id) || !p.confirmed || !Finite(p.length, 1, 600) ||
                !Finite(p.beam, .5f, 100) || !Finite(p.draft, .1f, 40) || !Finite(p.airDraft, 0, 100) ||
                !Finite(p.shoreMargin, 0, 500) || !Finite(p.turnRadius, 1, 1000))
                throw new ArgumentException("Vahvista aluksen mitat, syväys, ilmasyväys ja kääntösäde ennen reititystä.");
        }
        /// <summary>
        /// Rejects NaN, both infinities and values outside the inclusive min–max range.
        /// </summary>
        public static bool Finite(float value, float min, float max) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
        public static void Item(OwnMapItem p)
        {
            // Kind must match one of these strings exactly, case included.
            string[] kinds = { "note", "rock", "shoal", "danger", "dock", "place", "building" };
            // Name and text must be non-null, while a null routeId or sourceId counts as length 0
            // and passes.
            if (p == null || string.IsNullOrWhiteSpace(p.id) || p.id.Length > 100 || p.name == null || p.name.Length > 120 ||
                p.text == null || p.text.Length > 4000 || !Selronor.Core.VesselProfile.Finite(p.lat) || Math.Abs(p.lat) > 90 ||
                !Selronor.Core.VesselProfile.Finite(p.lon) || Math.Abs(p.lon) > 180 || !Finite(p.radius, 0, 5000) ||
                !Finite(p.size, .4f, 4) || p.shape < 0 || p.shape > 4 || !Colour(p.colour) ||
                (p.routeId?.Length ?? 0) > 100 || (p.sourceId?.Length ?? 0) > 200 || Array.IndexOf(kinds, p.kind) < 0)
                throw new ArgumentException("Virheellinen oma karttakohde.");
        }
        /// <summary>
        /// All four channels, alpha included, must lie within 0–1.
        /// </summary>
        public static bool Colour(Color c) => Finite(c.r, 0, 1) && Finite(c.g, 0, 1) && Finite(c.b, 0, 1) && Finite(c.a, 0, 1);
        public static void Appearance(RouteAppearance a)
        {
            if (a == null || !Finite(a.width, 1, 12) || !Finite(a.aboveWater, .5f, 20) || a.pointShape < 0 || a.pointShape > 4 || !Colour(a.colour)) throw new ArgumentException("Virheellinen reittityyli.");
        }
    }
    [Serializable] internal sealed class PortalCollection { public string id, name, role; public int revision; }
    [Serializable] internal sealed class PortalComment { public string name, text, target; public long utc; }
    [Serializable] internal sealed class PortalReply { public string token, error, id, name, role; public int revision; public PortalCollection[] collections; public PortalComment[] comments; public PersonalNavigationDocument document; }
    [Serializable] internal sealed class PortalRequest { public string code, label, id, name; public int revision; public PersonalNavigationDocument document; }
    /// <summary>
    /// Arrays default to empty so a freshly created instance has no null collections.
    /// </summary>
    [Serializable] internal sealed class PortalLocal { public string token,collectionId,localHash,sourceJson; public int revision; public bool autoFetch; public PortalComment[] comments=Array.Empty<PortalComment>();
        public string[] routeIds=Array.Empty<string>(),itemIds=Array.Empty<string>();
    }
    [Serializable] internal sealed class PortalSync { public string id,localHash,sourceJson; public int revision; public PortalComment[] comments; public string[] routeIds,itemIds; }
    public static class PersonalDataTransfer
    {
        public static PersonalNavigationDocument Validate(PersonalNavigationDocument d)
        {
            // Limits: at most 500 routes, 10,000 items and 200,000 route points in total, where
            // null routes or point lists count as zero points.
            if (d == null || d.version != 1 || d.routes == null || d.items == null || d.routes.Count > 500 ||
                d.items.Count > 10000 || d.routes.Sum(r => r?.points?.Count ?? 0) > 200000) throw new InvalidDataException("Virheellinen oma aineisto.");
            var ids = new HashSet<string>();
            foreach (VoyagePlan r in d.routes)
            {
                VoyageStore.Validate(r);
                // Route ids must be unique among routes, and each route's kind must be "route".
                if (r.kind != "route" || !ids.Add(r.id)) throw new InvalidDataException("Virheellinen tai toistuva reittitunnus.");
            }
            // Cleared so routes and items have separate id spaces; a route and an item may share
            // an id.
            ids.Clear();
            foreach (OwnMapItem item in d.items)
            {
                PersonalNavigationValidation.Item(item);
                if (!ids.Add(item.id)) throw new InvalidDataException("Kohdetunnus toistuu.");
            }
            return d;
        }
        public static PersonalNavigationDocument Decode(byte[] bytes, string password, bool encrypted)
        {
            // 20,971,520 bytes is 20 × 1024 × 1024, checked on the input before any decryption.
            if (bytes == null || bytes.Length > 20971520) throw new InvalidDataException("Aineiston kokoraja on 20 Mt.");
            byte[] body = encrypted ? Selronor.Core.ChartEncryption.Import(bytes, password) : bytes;
            // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
            // characters.
            try { return Validate(JsonUtility.FromJson<PersonalNavigationDocument>(new UTF8Encoding(false, true).GetString(body))); }
            finally { if (encrypted) Array.Clear(body, 0, body.Length); }
        }
        public static PersonalNavigationDocument Remap(PersonalNavigationDocument source, Func<string,string> identity)
        {
            Validate(source);
            // The JSON round trip produces an independent copy, so the source document is never
            // modified.
            var copy = JsonUtility.FromJson<PersonalNavigationDocument>(JsonUtility.ToJson(source));
            var map = new Dictionary<string,string>();
            foreach (VoyagePlan r in copy.routes)
            {
                // The identity function receives a prefixed key so route and item ids cannot
                // collide in its input. Old-to-new pairs are kept to relink items.
                string old = r.id; r.id = identity("route:" + old); map.Add(old, r.id);
                // Imported routes lose their land check and issues and are marked for review, so
                // they must be recomputed before use.
                r.landChecked = false; r.automatic = false; r.needsReview = true; r.validationVersion = 0; r.issues.Clear();
                r.planningReport = "Tuotu luonnos. Laske ja tarkista vesireitti sovelluksessa.";
            }
            foreach (OwnMapItem item in copy.items)
            {
                item.id = identity("item:" + item.id);
                // Items linked to an imported route follow its new id; a missing or unknown link
                // becomes empty.
                item.routeId = map.TryGetValue(item.routeId ?? "", out string route) ? route : "";
            }
            // Revalidating catches identity results that are blank, too long or duplicated.
            return Validate(copy);
        }
        public static byte[] Encode(PersonalNavigationDocument d, string password, bool encrypted)
        {
            Validate(d);
            // The validated document is written as indented UTF-8 JSON, and encryption is applied
            // only when requested.
            byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(d, true));
            return encrypted ? Selronor.Core.ChartEncryption.Export(json, password) : json;
        }
        public static string Gpx(PersonalNavigationDocument d)
        {
            Validate(d);
            XNamespace ns = "http://www.topografix.com/GPX/1/1";
            var g = new XElement(ns + "gpx", new XAttribute("version","1.1"), new XAttribute("creator","SelroNor"));
            // Items become GPX 1.1 waypoints with name, description and kind. XAttribute writes
            // the coordinates in XML's culture-independent number format.
            foreach (OwnMapItem item in d.items) g.Add(new XElement(ns+"wpt", new XAttribute("lat",item.lat),new XAttribute("lon",item.lon),new XElement(ns+"name",item.name),new XElement(ns+"desc",item.text),new XElement(ns+"type",item.kind)));
            // Each route becomes an rte whose points keep their stored order.
            foreach (VoyagePlan route in d.routes) g.Add(new XElement(ns+"rte", new XElement(ns+"name",route.name), route.points.Select(p=>new XElement(ns+"rtept",new XAttribute("lat",p.lat),new XAttribute("lon",p.lon)))));
            return new XDocument(new XDeclaration("1.0","utf-8",null), g).ToString();
        }
    }
}
