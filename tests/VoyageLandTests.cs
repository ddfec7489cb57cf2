/*
 * Exercises two serializers through round trips: personal navigation data through
 * PersonalDataTransfer in its plain and password-protected forms plus GPX export, and land chart
 * data through LandRuntimeCache's byte form. Document() builds the shared sample of one two-point
 * route and one item linked to it. Each test checks that values survive, and that bad coordinates,
 * a wrong password or altered bytes raise exceptions.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Selronor.Demo;
using Xunit;

namespace Selronor.Tests
{
    public class VoyageLandTests
    {
        static PersonalNavigationDocument Document()
        {
            var route = new VoyagePlan { name = "Saaristoreitti" };
            route.points.Add(new VoyagePoint { lat = 60.45, lon = 26.90 });
            route.points.Add(new VoyagePoint { lat = 60.40, lon = 26.95 });
            var document = new PersonalNavigationDocument();
            document.routes.Add(route);
            // routeId copies the route's id so the round trip can check that the link between item
            // and route survives.
            document.items.Add(new OwnMapItem { name = "Ankkuripaikka", text = "suojainen", lat = 60.42, lon = 26.93, routeId = route.id });
            return document;
        }

        [Fact]
        public void PersonalDataRoundTripsAsJsonAndNldataAndExportsGpx()
        {
            var document = Document();
            var json = PersonalDataTransfer.Decode(PersonalDataTransfer.Encode(document, null, false), null, false);
            Assert.Equal(document.routes[0].points.Select(p => (p.lat, p.lon)), json.routes[0].points.Select(p => (p.lat, p.lon)));
            Assert.Equal((document.items[0].name, document.items[0].routeId), (json.items[0].name, json.items[0].routeId));
            // With a password and the flag set, the packet decodes only with the same password; a
            // different one must raise CryptographicException.
            var packet = PersonalDataTransfer.Encode(document, "salasana-1", true);
            Assert.Equal(document.routes[0].id, PersonalDataTransfer.Decode(packet, "salasana-1", true).routes[0].id);
            Assert.Throws<CryptographicException>(() => PersonalDataTransfer.Decode(packet, "väärä", true));
            var gpx = XDocument.Parse(PersonalDataTransfer.Gpx(document)).Root;
            Assert.Equal(new[] { "wpt", "rte" }, gpx.Elements().Select(e => e.Name.LocalName));
            // The rtept name takes the root's namespace, since a bare name would not match
            // elements that live in a namespace.
            Assert.Equal(2, gpx.Descendants(gpx.Name.Namespace + "rtept").Count());
            // Latitude 91 lies outside ±90, so Encode must refuse the whole document.
            document.routes[0].points.Add(new VoyagePoint { lat = 91, lon = 0 });
            Assert.Throws<InvalidDataException>(() => PersonalDataTransfer.Encode(document, null, false));
        }

        [Fact]
        public void LandRuntimeCacheRoundTripsAndRefusesDamage()
        {
            // The null vertex slot, the unset objects field and the path point with only x set
            // check that absent values come back absent rather than filled in.
            var land = new LandChartData
            {
                cell = "TEST", vertices = new[] { new LandVertex { x = 1, z = 2, elevation = 3.5f, landCover = 10 }, null },
                triangles = new[] { 0, 1, 0 }, paths = new[] { new LandPath { kind = "road", name = "Rantatie", width = 6, points = new[] { new LandVertex { x = 4 } } } },
            };
            var bytes = LandRuntimeCache.Write(land);
            var back = LandRuntimeCache.Read(bytes);
            Assert.Equal(("TEST", 3.5f, 10), (back.cell, back.vertices[0].elevation, back.vertices[0].landCover));
            Assert.Null(back.vertices[1]);
            Assert.Null(back.objects);
            Assert.Equal(land.triangles, back.triangles);
            Assert.Equal(("Rantatie", 6f, 4f), (back.paths[0].name, back.paths[0].width, back.paths[0].points[0].x));
            // One trailing extra byte, and then a rewritten byte at index 4, must each make Read
            // refuse the data.
            Assert.Throws<InvalidDataException>(() => LandRuntimeCache.Read(bytes.Concat(new byte[] { 0 }).ToArray()));
            bytes[4] = 9;
            Assert.Throws<InvalidDataException>(() => LandRuntimeCache.Read(bytes));
        }
    }
}
