/*
 * Keeps a per-type list of active behaviours for rendering code and stores road deck and
 * earthworks meshes in a versioned binary cache. Read checks the version, counts and each index
 * before returning the rebuilt meshes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Selronor.Core;
using UnityEngine.Rendering;

namespace Selronor.Demo
  {
    internal static class RenderParticipants<T> where T:Behaviour
      {
        internal static readonly List<T> Active = new();
        /// <summary>
        /// In play mode the registered list is used; outside it every loaded object of the type is
        /// searched.
        /// </summary>
        internal static IEnumerable<T> Items => Application.isPlaying ? Active : Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        internal static void Add(T item) { if (!Active.Contains(item)) Active.Add(item); }
        internal static void Remove(T item) => Active.Remove(item);
      }

    public static class RoadDeckCache
      {
        public const int Version=1;
        public static void Write(BinaryWriter w,EngineeredRoads.Result data)
          {
            // Layout: version, three counts, then for Deck and then Earthworks the vertex count,
            // index count, xyz floats and indices.
            w.Write(Version);w.Write(data.Bridges);w.Write(data.Underpasses);w.Write(data.Hidden);
            foreach(var part in new[]{data.Deck,data.Earthworks})
              {w.Write(part.Vertices.Count);w.Write(part.Triangles.Count);
               foreach(var v in part.Vertices){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
               foreach(int t in part.Triangles)w.Write(t);}
          }
        public static EngineeredRoads.Result Read(byte[] bytes)
          {
             using var r=new BinaryReader(new MemoryStream(bytes,false));
             if(r.ReadInt32()!=Version)throw new InvalidDataException("Road deck version");
              var data=new EngineeredRoads.Result{Bridges=r.ReadInt32(),Underpasses=r.ReadInt32(),Hidden=r.ReadInt32()};
              foreach(var part in new[]{data.Deck,data.Earthworks})
                {int count=r.ReadInt32();int indices=r.ReadInt32();
                  // Index counts must be multiples of three: 4 vertices and 6 indices read 12
                  // floats and two triangles.
                  if(count<0||count>20000000||indices<0||indices>60000000||indices%3!=0)throw new InvalidDataException("Road mesh counts");
                  for(int i=0;i<count;i++)part.Vertices.Add(new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()));
                  // Every index must point below this part's vertex count.
                  for(int i=0;i<indices;i++){int v=r.ReadInt32();if(v<0||v>=count)throw new InvalidDataException("Road mesh index");part.Triangles.Add(v);}}
                return data;
          }
      }
  }
