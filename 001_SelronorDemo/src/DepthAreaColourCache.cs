/*
 * Caches one colour code per seabed triangle as bytes, guarded by a signature of the mesh and
 * depth-area data they were computed from. Write works out the codes through
 * SeabedDisplay.AreaColourCode and puts a 16-byte header before them. Read returns the codes only
 * when the marker, counts, total length, signature and code range all match the current data, and
 * null otherwise.
 */
using System;
using System.IO;

namespace Selronor.Demo
{
    public static class DepthAreaColourCache
    {
        private static ulong Signature(SeabedDisplay.Surface surface, EncRoutingData areas)
        {
            // 64-bit FNV-1a constants, but one 32-bit word is folded in per step rather than one
            // byte; floats enter by bit pattern, so 0 and −0 hash differently. Lengths come before
            // contents.
            var hash = 1469598103934665603UL;
            void Add(int value) => hash = (hash ^ (uint)value) * 1099511628211UL;
            void Float(float value) => Add(BitConverter.SingleToInt32Bits(value));
            Add(surface.Samples.Length);
            Add(surface.Triangles.Length);
            foreach (var sample in surface.Samples)
            {
                Float(sample.x); Float(sample.y); Float(sample.z);
            }
            foreach (var index in surface.Triangles) Add(index);
            // Null area data hashes as two zero lengths and no contents.
            Add(areas?.depthVertices?.Length ?? 0);
            Add(areas?.depthTriangles?.Length ?? 0);
            if (areas?.depthVertices != null)
                foreach (var value in areas.depthVertices)
                {
                    Float(value.x); Float(value.z); Float(value.depth);
                }
            if (areas?.depthTriangles != null) foreach (var value in areas.depthTriangles) Add(value);
            return hash;
        }
        public static byte[] Write(SeabedDisplay.Surface surface, EncRoutingData areas)
        {
            // One code per whole triangle; triangle × 3 is the triangle's first entry in
            // Triangles.
            var colours = new byte[surface.Triangles.Length / 3];
            for (var triangle = 0; triangle < colours.Length; triangle++)
                colours[triangle] = SeabedDisplay.AreaColourCode(surface, areas, triangle * 3);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Header: a 4-byte marker, a 4-byte count and an 8-byte signature, the 16 bytes
                // that Read checks before the codes.
                writer.Write(0x32434144);
                writer.Write(colours.Length);
                writer.Write(Signature(surface, areas));
                writer.Write(colours);
                return stream.ToArray();
            }
        }
        public static byte[] Read(byte[] bytes, SeabedDisplay.Surface surface, EncRoutingData areas)
        {
            if (bytes == null || bytes.Length < 16) return null;
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != 0x32434144) return null;
                var triangleCount = reader.ReadInt32();
                var hash = reader.ReadUInt64();
                // Total length must be the header plus exactly one byte per triangle, so truncated
                // or padded data is rejected.
                if (triangleCount != surface.Triangles.Length / 3 || bytes.Length != 16L + triangleCount || hash != Signature(surface, areas)) return null;
                var colours = reader.ReadBytes(triangleCount);
                // Any code above 4 rejects the whole cache.
                foreach (var colour in colours) if (colour > 4) return null;
                return colours;
            }
        }
    }
}
