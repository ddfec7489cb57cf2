/*
 * Reads one gzip-compressed chart tile into a ChartPackage: a five-byte header, a JSON body that
 * JsonUtility turns into the object tree, then binary geometry sections that fill empty array
 * fields picked by slash-separated paths. Every count, string, float and flag goes through a small
 * checked reader that throws InvalidDataException (or EndOfStreamException on a short read). A
 * shared 256 MiB budget caps both the decompressed byte count, through BoundedStream, and the
 * estimated geometry size. After the last section the stream must be exhausted, and the routing
 * triangles are checked against their vertex arrays before the package is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Licensing
{
    public static class PreparedChartTile
    {
        /// <summary>
        /// Used twice: BoundedStream counts decompressed bytes against it, and Read counts JSON
        /// bytes plus weighted geometry elements against it.
        /// </summary>
        private const long Limit = 256L * 1024 * 1024;
        /// <summary>
        /// The only field names a binary section may fill; any other last path segment is rejected
        /// before reflection writes anything.
        /// </summary>
        private static readonly HashSet<string> Arrays = new HashSet<string>
        {
            "vertices", "points", "seabedVertices", "depthVertices", "landVertices",
            "triangles", "seabedTriangles", "depthTriangles", "landTriangles"
        };

        /// <summary>
        /// Reads an Int32 count and accepts only 0..max, so a negative or huge value fails before
        /// any array is allocated.
        /// </summary>
        private static int Count(BinaryReader reader, int max)
        {
            int n = reader.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("Karttaruudun tietuemäärä ei kelpaa.");
            return n;
        }
        /// <summary>
        /// ReadBytes returns fewer bytes at end of stream instead of throwing, so the length is
        /// compared to turn a truncated tile into an error.
        /// </summary>
        private static byte[] Bytes(BinaryReader reader, int n)
        {
            byte[] bytes = reader.ReadBytes(n);
            if (bytes.Length != n) throw new EndOfStreamException();
            return bytes;
        }
        /// <summary>
        /// NaN and infinities are rejected so no coordinate, depth or elevation can poison later
        /// geometry maths.
        /// </summary>
        private static float Number(BinaryReader reader)
        {
            float f = reader.ReadSingle();
            if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidDataException("Virheellinen karttakoordinaatti.");
            return f;
        }
        /// <summary>
        /// Only bytes 0 and 1 are accepted, which keeps the encoding strict rather than treating
        /// any non-zero value as true.
        /// </summary>
        private static bool Flag(BinaryReader reader)
        {
            byte b = reader.ReadByte();
            if (b > 1) throw new InvalidDataException("Virheellinen karttalippu.");
            return b == 1;
        }
        public static ChartPackage Read(Stream compressed)
        {
            // The GZipStream is opened with leaveOpen true, so disposing it here leaves the
            // caller's stream open.
            using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress, true))
            using (BoundedStream bounded = new BoundedStream(gzip))
            using (BinaryReader reader = new BinaryReader(bounded, Encoding.UTF8, true))
            {
                if (Encoding.ASCII.GetString(Bytes(reader, 5)) != "NLTP1") throw new InvalidDataException("Tuntematon karttaruutu.");
                int jsonBytes = Count(reader, 32 * 1024 * 1024);
                int arrayCount = Count(reader, 100000);
                // The strict UTF8Encoding (throwOnInvalidBytes true) makes malformed UTF-8 in the
                // JSON throw instead of being silently replaced.
                ChartPackage package = JsonUtility.FromJson<ChartPackage>(new UTF8Encoding(false, true).GetString(Bytes(reader, jsonBytes)));
                HashSet<string> paths = new HashSet<string>();
                // The budget starts with the JSON size, so a large JSON body leaves less room for
                // geometry.
                long elements = jsonBytes;
                for (int index = 0; index < arrayCount; index++)
                {
                    int pathBytes = reader.ReadUInt16();
                    int type = reader.ReadByte();
                    // The count is read before the type is validated, so the limit here uses type
                    // as read; an invalid type is rejected on the next line before the count is
                    // used.
                    int count = Count(reader, type == 4 ? 12000000 : 2000000);
                    if (pathBytes > 1024 || type < 1 || type > 4) throw new InvalidDataException("Virheellinen karttaosio.");
                    string path = new UTF8Encoding(false, true).GetString(Bytes(reader, pathBytes));
                    if (!path.StartsWith("/", StringComparison.Ordinal) || !paths.Add(path)) throw new InvalidDataException("Karttaosion polku toistuu tai ei kelpaa.");
                    // Walks the path from the package: a list owner takes a numeric segment as an
                    // index, any other owner takes a public instance field, and the last segment
                    // names the array. For "/data/routing/depthVertices" the walk visits data,
                    // then routing, then fills depthVertices.
                    string[] parts = path.Substring(1).Split('/');
                    object owner = package;
                    for (int part = 0; part < parts.Length - 1; part++)
                    {
                        if (owner is System.Collections.IList list)
                        {
                            int position;
                            if (!int.TryParse(parts[part], out position) || position < 0 || position >= list.Count) throw new InvalidDataException("Virheellinen taulukkoindeksi.");
                            owner = list[position];
                            continue;
                        }
                        FieldInfo nested = owner?.GetType().GetField(parts[part], BindingFlags.Instance | BindingFlags.Public);
                        if (nested == null) throw new InvalidDataException("Tuntematon karttakenttä.");
                        owner = nested.GetValue(owner);
                    }
                    string field = parts[parts.Length - 1];
                    if (!Arrays.Contains(field)) throw new InvalidDataException("Tuntematon geometria.");
                    FieldInfo info = owner?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
                    // The target must already hold an empty array, so the JSON has to declare each
                    // geometry field, and no section can overwrite data the JSON or an earlier
                    // section supplied.
                    if (info == null || !(info.GetValue(owner) is Array existing) || existing.Length != 0) throw new InvalidDataException("Geometriakenttä ei ole tyhjä.");
                    Type expected = info.FieldType.GetElementType();
                    // Index sections are weighted 4 per element and all other kinds 48. For
                    // example 1,000,000 depth vertices add 48,000,000 to the running total.
                    elements += (long)count * (type == 4 ? 4 : 48);
                    if (elements > Limit) throw new InvalidDataException("Liikaa karttageometriaa. Jaa aineisto ruutuihin.");
                    Array values;
                    if (type == 4 && expected == typeof(int))
                    {
                        int[] numbers = new int[count];
                        for (int n = 0; n < count; n++) numbers[n] = reader.ReadInt32();
                        values = numbers;
                    }
                    else if (type == 1 && expected == typeof(ChartPoint))
                    {
                        ChartPoint[] points = new ChartPoint[count];
                        for (int n = 0; n < count; n++) points[n] = new ChartPoint { x = Number(reader), z = Number(reader) };
                        values = points;
                    }
                    else if (type == 2 && expected == typeof(ChartDepthVertex))
                    {
                        ChartDepthVertex[] vertices = new ChartDepthVertex[count];
                        for (int n = 0; n < count; n++) vertices[n] = new ChartDepthVertex { x = Number(reader), z = Number(reader), depth = Number(reader), shoreline = Flag(reader), contour = Flag(reader) };
                        values = vertices;
                    }
                    else if (type == 3 && expected == typeof(LandVertex))
                    {
                        LandVertex[] vertices = new LandVertex[count];
                        for (int n = 0; n < count; n++) vertices[n] = new LandVertex { x = Number(reader), z = Number(reader), elevation = Number(reader), landCover = reader.ReadInt32() };
                        values = vertices;
                    }
                    else if (count == 0 && expected != null) values = Array.CreateInstance(expected, 0);
                    else throw new InvalidDataException("Karttageometrian tyyppi ei täsmää.");
                    info.SetValue(owner, values);
                }
                // Reads through the bounded stream, so any byte left after the last section fails
                // the tile.
                if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException("Ylimääräistä karttadataa.");
                ChartLibrary.Validate(package);
                if (package.data.routing == null || package.data.routing.version != 1) throw new InvalidDataException("Alkuperäinen reititysgeometria puuttuu.");
                CheckIndices(package.data.routing.depthTriangles, package.data.routing.depthVertices.Length);
                CheckIndices(package.data.routing.landTriangles, package.data.routing.landVertices.Length);
                return package;
            }
        }
        /// <summary>
        /// Triangle lists must be non-null, a multiple of three long, and point only into
        /// 0..vertices-1. For example 6 indices over 4 vertices pass only if every index is 0 to 3.
        /// </summary>
        private static void CheckIndices(int[] indices, int vertices)
        {
            if (indices == null || indices.Length % 3 != 0) throw new InvalidDataException("Virheellinen reititysgeometria.");
            foreach (int index in indices) if (index < 0 || index >= vertices) throw new InvalidDataException("Virheellinen reititysindeksi.");
        }
        /// <summary>
        /// Read-only pass-through that counts every byte returned by the inner stream and throws
        /// once the total passes Limit. Position reports the count; seeking, length and writing are
        /// not supported.
        /// </summary>
        private sealed class BoundedStream : Stream
        {
            private readonly Stream input;
            private long consumed;
            public BoundedStream(Stream value) { input = value; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = input.Read(buffer, offset, count); consumed += n;
                if (consumed > Limit) throw new InvalidDataException("Karttaruutu ylittää kokorajan.");
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return consumed; } set { throw new NotSupportedException(); } }
            public override void Flush() {}
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long n) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
        }
    }
}
