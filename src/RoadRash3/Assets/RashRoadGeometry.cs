/*
 * Builds road meshes along the course curve, placing each vertex with RashCourse.Point at a track
 * distance and sideways offset. Rows supplies the sample distances, so every strip has vertex rows
 * exactly on junction edges. Strip drops verge and edge quads inside junctions, or every other
 * dash period. Intersection builds the cross-street grid, and CrossDash uses SurfaceHeight to lay
 * a marking just above that mesh.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.Rendering;
public static class RashRoadGeometry{public const float Step=6,Landscape=170;public const float IntersectionLift=.045f;
public static float HalfJunction=>RashCourse.UnitsPerNative*2f;
/// <summary>
/// A point counts as inside only when it is strictly within HalfJunction of a center, so the
/// boundary rows belong to neither side.
/// </summary>
public static bool Junction(float z){foreach(var center in RashCourse.Intersections)if(Mathf.Abs(z-center)<HalfJunction-.0001f)return true;return false;}
/// <summary>
/// For example, 0 to 20 gives 0, 6, 12, 18, 20. The SortedSet also drops duplicate junction edges.
/// </summary>
public static float[] Rows(float from,float to){var result=new SortedSet<float>{from,to};for(float row=Mathf.Ceil(from/Step)*Step;row<to;row+=Step)result.Add(row);foreach(var center in RashCourse.Intersections)foreach(var row in new[]{center-HalfJunction,center+HalfJunction})if(row>from&&row<to)result.Add(row);var rows=new float[result.Count];result.CopyTo(rows);return rows;}
public static Mesh Strip(string name,float length,float left,float right,float lift,bool verge=false,bool dashed=false,bool edge=false){float[] rows=Rows(0,length);var vertices=new Vector3[rows.Length*2];var uv=new Vector2[vertices.Length];var triangles=new List<int>();
for(int row=0;row<rows.Length;row++){vertices[row*2]=RashCourse.Point(rows[row],left)+Vector3.up*lift;vertices[row*2+1]=RashCourse.Point(rows[row],right)+Vector3.up*lift;uv[row*2]=new Vector2(0,rows[row]/Step);uv[row*2+1]=new Vector2(1,rows[row]/Step);
// Each quad is judged by its midpoint. With dashes, f = 9 falls in period 1 (odd), which is a gap.
if(row==rows.Length-1)break;float f=(rows[row]+rows[row+1])*.5f;if((verge||edge)&&Junction(f))continue;if(dashed&&Mathf.FloorToInt(f/Step)%2==1)continue;int n=row*2;triangles.AddRange(new[]{n,n+2,n+1,n+1,n+2,n+3});}
return Mesh(name,vertices,uv,triangles);}
public static Mesh Intersection(float distance){float[] rows=Rows(distance-HalfJunction,distance+HalfJunction);
float half=RashRaceState.RoadWidth*.5f;
// The columns run from the landscape edge to a 2.8-wide shoulder beyond each road edge.
float[] lanes={-Landscape,-half-2.8f,-half,half,half+2.8f,Landscape};
var vertices=new Vector3[rows.Length*lanes.Length];var uv=new Vector2[vertices.Length];var triangles=new List<int>();
for(int row=0;row<rows.Length;row++)for(int lane=0;lane<lanes.Length;lane++){int n=row*lanes.Length+lane;vertices[n]=RashCourse.Point(rows[row],lanes[lane])+Vector3.up*IntersectionLift;uv[n]=new Vector2(lanes[lane]/12f,rows[row]/Step);if(row<rows.Length-1&&lane<lanes.Length-1)triangles.AddRange(new[]{n,n+lanes.Length,n+1,n+1,n+lanes.Length,n+lanes.Length+1});}
return Mesh("Conforming cross street",vertices,uv,triangles);}
public static float SurfaceHeight(Mesh surface,Vector3 point){
// This is a barycentric test in the xz plane. Flat, degenerate triangles are skipped, and the
// first triangle containing the point gives the height, with a small tolerance at the edges.
var vertices=surface.vertices;var indices=surface.triangles;for(int i=0;i<indices.Length;i+=3){var a=vertices[indices[i]];var b=vertices[indices[i+1]];var c=vertices[indices[i+2]];float denominator=(b.z-c.z)*(a.x-c.x)+(c.x-b.x)*(a.z-c.z);if(Mathf.Abs(denominator)<.000001f)continue;float u=((b.z-c.z)*(point.x-c.x)+(c.x-b.x)*(point.z-c.z))/denominator;float v=((c.z-a.z)*(point.x-c.x)+(a.x-c.x)*(point.z-c.z))/denominator;if(u>=-.0001f&&v>=-.0001f&&u+v<=1.0001f)return u*a.y+v*b.y+(1-u-v)*c.y;}
throw new InvalidOperationException("Cross-street marking outside asphalt mesh");}
public static Mesh CrossDash(Mesh surface,float distance,float lane){
var vertices=new Vector3[4];int n=0;foreach(var row in new[]{distance-.06f,distance+.06f})foreach(var side in new[]{lane-1.5f,lane+1.5f}){var point=RashCourse.Point(row,side);point.y=SurfaceHeight(surface,point)+.03f;vertices[n++]=point;}
return Mesh("Cross street center dash",vertices,new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one},new List<int>{0,2,1,1,2,3});}
/// <summary>
/// 32-bit indices let long strips go past 65535 vertices.
/// </summary>
static Mesh Mesh(string name,Vector3[] vertices,Vector2[] uv,List<int> triangles){var mesh=new Mesh{name=name,indexFormat=IndexFormat.UInt32,vertices=vertices,uv=uv};mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;}}
