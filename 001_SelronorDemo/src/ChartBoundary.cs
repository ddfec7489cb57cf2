/*
 * Turns ENC area records into chart boundary kinds and supplies each kind's tint, label and shader
 * material. FromEnc reads the object class and, for RESARE and MIPARE, the category lists in the
 * JSON attributes. RingSide reports the winding of a closed ring, which callers can pass to
 * Material as the interior side.
 */
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selronor.Demo
{
 [System.Serializable]public sealed class MapBoundaryPath{
  public float side;
  public ChartPoint[] points;}
 [System.Serializable]public sealed class MapBoundaryFeature{public string id;public string label;public string attributes;public int kind;public MapBoundaryPath[] paths;}
 [System.Serializable]public sealed class MapBoundaryData{public string source;public string licence;public MapBoundaryFeature[] features;}
 public static class ChartBoundary
 {
  /// <summary>
  /// Fields absent from the JSON keep these empty arrays.
  /// </summary>
  [System.Serializable]sealed class Attributes{public string[] CATREA=System.Array.Empty<string>();public string[] CATMPA=System.Array.Empty<string>();}
  public static ChartBoundaryKind FromEnc(string kind,string attributes)
  {
   // Classes other than RESARE and MIPARE map straight to a kind without parsing; unknown classes
   // give None.
   if(kind!="RESARE"&&kind!="MIPARE")return kind=="ACHARE"?ChartBoundaryKind.Anchorage:(kind=="LOCMAG"?ChartBoundaryKind.MagneticAnomaly:(kind=="STSLNE"?ChartBoundaryKind.Baseline:(kind=="TESARE"?ChartBoundaryKind.TerritorialLimit:ChartBoundaryKind.None)));
   // Null or empty attributes are parsed as an empty object.
   var parsed=JsonUtility.FromJson<Attributes>(string.IsNullOrEmpty(attributes)?"{}":attributes);
   // One listed CATREA value is enough: ["1","22"] gives NatureReserve.
   if(kind=="RESARE")return (parsed.CATREA??System.Array.Empty<string>()).Any(c=>new[]{"4","5","6","7","22","23"}.Contains(c))?ChartBoundaryKind.NatureReserve:ChartBoundaryKind.RestrictedArea;
   if(kind=="MIPARE")return (parsed.CATMPA??System.Array.Empty<string>()).Any(c=>c=="4"||c=="6")?ChartBoundaryKind.FiringArea:ChartBoundaryKind.RestrictedArea;
   return kind=="ACHARE"?ChartBoundaryKind.Anchorage:(kind=="LOCMAG"?ChartBoundaryKind.MagneticAnomaly:(kind=="STSLNE"?ChartBoundaryKind.Baseline:(kind=="TESARE"?ChartBoundaryKind.TerritorialLimit:ChartBoundaryKind.None)));
  }
  public static Color Tint(ChartBoundaryKind kind)
  {
   switch(kind){case ChartBoundaryKind.NatureReserve:return new Color(.42f,.76f,.6f);case ChartBoundaryKind.LandBorder:return ChartAidSymbols.Ink;case ChartBoundaryKind.MaritimeBorder:case ChartBoundaryKind.FiringArea:return new Color(.72f,.28f,.66f);default:return new Color(.61f,.34f,.74f);}
  }
  public static string Label(ChartBoundaryKind kind,string attributes)
  {
   if(kind==ChartBoundaryKind.NatureReserve)return "MR";if(kind==ChartBoundaryKind.RestrictedArea)return "Rajoitusalue";if(kind==ChartBoundaryKind.FiringArea)return "Ampuma-alue";
   // Reads VALLMA from the raw JSON text, so "VALLMA": -3.5 gives "± 3.5°"; without a number the
   // generic anomaly text is returned.
   if(kind==ChartBoundaryKind.MagneticAnomaly){var magnetic=Regex.Match(attributes??"","\\\"VALLMA\\\"\\s*:\\s*(-?[0-9]+(?:[.][0-9]+)?)");float variation;if(magnetic.Success&&float.TryParse(magnetic.Groups[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out variation))return "± "+Mathf.Abs(variation).ToString("0.#",CultureInfo.InvariantCulture)+"°";return "Magneettinen häiriöalue";}
   return "";
  }
  /// <summary>
  /// Builds a new material on each call; the kind's numeric value goes to _Style.
  /// </summary>
  public static Material Material(ChartBoundaryKind kind,float interiorSide=1){var material=new Material(Shader.Find("MireVia/Chart boundary")){color=Tint(kind),renderQueue=3150};material.SetFloat("_Style",(float)kind);material.SetFloat("_Inside",interiorSide);return material;}
  public static float RingSide(Vector3[] points)
  {
   // Rings under four points, or whose first and last points lie more than 1 unit apart, default
   // to 1.
   if(points.Length<4||(points[0]-points[points.Length-1]).sqrMagnitude>1f)return 1;
   // Shoelace sum over x and z: the square (0,0),(1,0),(1,1),(0,1),(0,0) sums to 2 and returns 1;
   // the reverse order sums to -2 and returns -1.
   double area=0;for(int i=1;i<points.Length;i++)area+=(double)points[i-1].x*points[i].z-(double)points[i].x*points[i-1].z;
   return area>=0?1:-1;
  }
 }
}
