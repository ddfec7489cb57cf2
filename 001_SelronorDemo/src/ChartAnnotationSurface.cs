/*
 * Lifts chart annotations onto the displayed terrain. Place and TryHeight look for a height first
 * on the main seabed, then on any owner-registered seabeds (both only while BottomVisible), then
 * on land. Seabed geometry is built from SeabedDisplay samples with y negated into elevation.
 * Every setter clears both result caches, because a cached answer depends on which surfaces exist
 * and are visible; a scene change resets everything through SetLand(null).
 */
using System.Collections.Generic;
using Selronor.Demo;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Selronor.Demo
{
 public static class ChartAnnotationSurface
 {
  /// <summary>
  /// Stores misses as well as hits, so a point with no surface is not looked up again.
  /// </summary>
  private struct HeightSample{public bool Found;public float Height;}
  static LandSurfaceGeometry land, bottom;
  static readonly Dictionary<Object,LandSurfaceGeometry> extraBottoms=new Dictionary<Object,LandSurfaceGeometry>();
  /// <summary>
  /// Keyed on the exact input position, so nearby but unequal positions each get their own entry.
  /// </summary>
  static readonly Dictionary<Vector3,Vector3> cache=new Dictionary<Vector3,Vector3>();
  static readonly Dictionary<Vector2,HeightSample> heightCache=new Dictionary<Vector2,HeightSample>();
  static SeabedDisplay.Surface currentDisplay; static float currentScale;
  public static bool BottomVisible=true;
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void InitializeScenes()
  {
   SetLand(null);
   // Removing first keeps the handler registered once even if this runs again; delegates of the
   // same static method compare equal.
   SceneManager.activeSceneChanged -= new UnityEngine.Events.UnityAction<Scene,Scene>(SceneChanged);
   SceneManager.activeSceneChanged += new UnityEngine.Events.UnityAction<Scene,Scene>(SceneChanged);
  }
  static void SceneChanged(Scene previous, Scene next)
  {
   SetLand(null);
  }
  public static void RegisterBottom(Object owner,SeabedDisplay.Surface display,float scale)
  {
   // Replaces any surface the same owner registered before.
   extraBottoms[owner]=new LandSurfaceGeometry(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(display.Samples,p=>new LandVertex{x=p.x,z=p.z,elevation=-p.y})),display.Triangles,scale,false);
   cache.Clear();
   heightCache.Clear();
  }
  public static void RemoveBottom(Object owner)
  {
   extraBottoms.Remove(owner);cache.Clear();heightCache.Clear();
  }
  public static LandSurfaceGeometry Bottom{get{return bottom;}}
  public static void SetLand(LandSurfaceGeometry value){land=value;bottom=null;currentDisplay=null;BottomVisible=true;extraBottoms.Clear();cache.Clear();heightCache.Clear();}
  public static void SetBottom(SeabedDisplay.Surface display,float scale)
  {
   // The same display object at the same scale needs no rebuild, so the caches are kept.
   if(ReferenceEquals(currentDisplay,display)&&currentScale==scale)return; currentDisplay=display;currentScale=scale;
   bottom=new LandSurfaceGeometry(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(display.Samples,p=>new LandVertex{x=p.x,z=p.z,elevation=-p.y})),display.Triangles,scale,false); cache.Clear();heightCache.Clear();
  }
  public static void SetBottomVisible(bool visible){BottomVisible=visible;cache.Clear();heightCache.Clear();}
  public static bool TryHeight(float x,float z,out float height)
  {
   var key=new Vector2(x,z);HeightSample cached;if(heightCache.TryGetValue(key,out cached)){height=cached.Height;return cached.Found;}
   // At 50000 entries the whole cache is dropped rather than trimmed.
   bool found=SampleHeight(x,z,out height); if(heightCache.Count>=50000)heightCache.Clear(); heightCache[key]=new HeightSample{Found=found,Height=height};return found;
  }
  static bool SampleHeight(float x,float z,out float height)
  {
   // Seabeds accept points within 0.003 of a triangle edge; land uses its plain lookup.
   if(BottomVisible&&bottom!=null&&bottom.TryHeightOnEdge(x,z,out height,0.003f))return true;
   if(BottomVisible)foreach(var surface in extraBottoms.Values)if(surface.TryHeightOnEdge(x,z,out height,0.003f))return true;
   if(land!=null&&land.TryHeight(x,z,out height))return true;height=0;return false;
  }
  public static Vector3 Place(Vector3 position)
  {
   Vector3 placed;if(cache.TryGetValue(position,out placed))return placed; placed=position; float height=0; bool foundGround=BottomVisible&&bottom!=null&&bottom.TryHeightOnEdge(position.x,position.z,out height,0.003f);
   if(!foundGround&&BottomVisible) foreach(var surface in extraBottoms.Values) if(surface.TryHeightOnEdge(position.x,position.z,out height,0.003f)){foundGround=true;break;}
   // With nothing found and the seabed hidden, height 0 counts as ground; with it visible, the
   // position is returned unchanged.
   if(!foundGround&&land!=null&&land.TryHeight(position.x,position.z,out height)){foundGround=true;}else if(!foundGround){height=0; foundGround=!BottomVisible;}
   // Only lifts, never lowers: y 0 over height 1 becomes 1.18, while over a seabed at -2.5 it
   // stays 0.
   if(foundGround)placed.y=Mathf.Max(position.y,height+0.18f);
   if(cache.Count>=50000)cache.Clear(); cache[position]=placed;return placed;
  }
 }
}
