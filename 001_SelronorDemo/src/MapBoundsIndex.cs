/*
 * Builds a bounding-volume tree over a fixed array of Bounds and answers frustum queries against
 * it. Each node covers a contiguous run of a sorted index permutation. Query descends from the
 * root, skips subtrees whose box fails the plane test, tests each box in surviving leaves, and
 * records how much work it did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Selronor.Demo{

/// <summary>
/// Nodes with more than 8 items are split in half after sorting by center along the longest axis of
/// the node's box, with ties broken by index. For example, 20 items split 10/10 and then 5/5,
/// giving 7 nodes. The root keeps slot 0 because its slot is reserved before recursion. Query adds
/// to result without clearing it.
/// </summary>
internal sealed class MapBoundsIndex{private struct Node{public Bounds Bounds;public int Start,Count,Left,Right;}private readonly Bounds[] bounds;private readonly int[] order;private readonly AxisComparer[] comparers;private readonly List<Node>nodes=new List<Node>();public MapBoundsIndex(Bounds[] source){bounds=source;order=new int[source.Length];comparers=new[]{new AxisComparer(bounds,0),new AxisComparer(bounds,1),new AxisComparer(bounds,2)};for(int i=0;i<order.Length;i++)order[i]=i;if(order.Length>0)Build(0,order.Length);}private int Build(int start,int count){Bounds b=bounds[order[start]];for(int i=start+1;i<start+count;i++)b.Encapsulate(bounds[order[i]]);int index=nodes.Count;nodes.Add(default);Node node=new Node{Bounds=b,Start=start,Count=count,Left=-1,Right=-1};if(count>8){Vector3 size=b.size;int axis=size.x>=size.z?(size.x>=size.y?0:1):(size.z>=size.y?2:1);Array.Sort(order,start,count,comparers[axis]);int left=count/2;node.Left=Build(start,left);node.Right=Build(start+left,count-left);}nodes[index]=node;return index;}public int Count=>bounds.Length;public int LastVisited{get;private set;}public int LastLeafTests{get;private set;}public void Query(Plane[]planes,HashSet<int>result){LastVisited=0;LastLeafTests=0;if(nodes.Count>0)Visit(0,planes,result);}private void Visit(int index,Plane[]planes,HashSet<int>result){LastVisited++;Node node=nodes[index];if(!GeometryUtility.TestPlanesAABB(planes,node.Bounds))return;if(node.Left>=0){Visit(node.Left,planes,result);Visit(node.Right,planes,result);return;}for(int offset=node.Start;offset<node.Start+node.Count;offset++){LastLeafTests++;int id=order[offset];if(GeometryUtility.TestPlanesAABB(planes,bounds[id]))result.Add(id);}}private sealed class AxisComparer:System.Collections.Generic.IComparer<int>{private readonly Bounds[]bounds;private readonly int axis;public AxisComparer(Bounds[]bounds,int axis){this.bounds=bounds;this.axis=axis;}public int Compare(int a,int b){int c=bounds[a].center[axis].CompareTo(bounds[b].center[axis]);return c!=0?c:a.CompareTo(b);}}}}
