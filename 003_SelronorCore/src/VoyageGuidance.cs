/*
 * Provides guidance for following a leg on the local X/Z plane, plus route thinning that reuses
 * the same leg geometry.
 */
using System;
using System.Collections.Generic;
namespace Selronor.Core
{
 /// <summary>
 /// Xte is positive when the boat lies right of the a-to-b track, and Along is its projection onto
 /// the track; legs shorter than 1 mm give zero for both. Arrived is also true once the boat has
 /// passed the end point while within radius of the line.
 /// </summary>
 public readonly struct LegGuidance {public readonly double Distance,Bearing,Xte,Along,Length; public LegGuidance(Point a,Point b,Point boat){double dx=b.X-a.X,dz=b.Z-a.Z; Length=a.Distance(b); Distance=boat.Distance(b); Bearing=(Math.Atan2(b.X-boat.X,b.Z-boat.Z)*180/Math.PI+360)%360; Xte=Length<.001?0:((boat.X-a.X)*dz-(boat.Z-a.Z)*dx)/Length; Along=Length<.001?0:((boat.X-a.X)*dx+(boat.Z-a.Z)*dz)/Length;} public bool Arrived(double radius){return Distance<=radius||(Along>=Length&&Math.Abs(Xte)<=radius);}}
 public static class VoyageGuidance
 {
  /// <summary>
  /// Gives the signed shortest turn in the range [-180, 180); for example, turning from 350 to 10
  /// gives 20.
  /// </summary>
  public static double Turn(double from,double to){return ((to-from)+540)%360-180;}
  public static List<Point> Simplify(IList<Point> points,double tolerance)
  {
   var r=new List<Point>(); if(points.Count<3) {r.AddRange(points);return r;} bool[] keep=new bool[points.Count]; keep[0]=keep[points.Count-1]=true; var ranges=new Stack<Tuple<int,int>>(); ranges.Push(Tuple.Create(0,points.Count-1));
   // This is an iterative Douglas–Peucker pass: each range keeps its farthest interior point only
   // when that point's distance to the segment strictly exceeds tolerance, then splits the range
   // at that point.
   while(ranges.Count>0){var s=ranges.Pop();double max=tolerance;int idx=-1;for(int i=s.Item1+1;i<s.Item2;i++){var seg=new LegGuidance(points[s.Item1],points[s.Item2],points[i]);double d=seg.Length<.001?points[i].Distance(points[s.Item1]):(seg.Along<0?points[i].Distance(points[s.Item1]):(seg.Along>seg.Length?points[i].Distance(points[s.Item2]):Math.Abs(seg.Xte)));if(d>max){max=d;idx=i;}} if(idx>=0){keep[idx]=true;ranges.Push(Tuple.Create(s.Item1,idx));ranges.Push(Tuple.Create(idx,s.Item2));}}
   for(int i=0;i<points.Count;i++) if(keep[i]) r.Add(points[i]); return r;
  }
 }
}
