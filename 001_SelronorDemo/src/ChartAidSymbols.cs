using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selronor.Demo
{
public static class ChartAidSymbols
{
 public static readonly Color Ink=new Color(.04f,.04f,.045f),Magenta=new Color(.66f,.08f,.72f);
 [System.Serializable]sealed class EncAttributes{public float CATCAM,CATLAM,BOYSHP;public string[]COLOUR;}
 public static string EdgeDistance(string attributes)
 {
  // Returns an empty string when no distance is found; otherwise the number as written plus "m",
  // so "Distance to fairway edge 12.5 m" gives "12.5m".
  var m=Regex.Match(attributes??"","Distance to fairway edge\\s+([0-9]+(?:[.][0-9]+)?)\\s*m\\b",RegexOptions.IgnoreCase); if(!m.Success)return ""; return m.Groups[1].Value+"m";
 }
 public static Color LightColor(string code)
 {
  switch(code)
  {
   case "v":return new Color(1,.83f,.05f);case "p":return new Color(.94f,.12f,.28f);case "vi":return new Color(.08f,.65f,.4f);case "k":return new Color(1,.83f,.05f);default:return Color.gray;
  }
 }
 public static bool HasRadar(WaterwayFeature feature)
 {
  var match=Regex.Match(feature.attributes??"","\"tutkamajakoiden_tiedot\"\\s*:\\s*\"([^\"]*)\""); return match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value) && match.Groups[1].Value.Trim()!="-";
 }
 public static string LightCode(WaterwayFeature feature)
 {
  var light=feature.lights?.FirstOrDefault();
  if(light==null)return "";
  // Colour letters follow the fixed order v, p, vi, k regardless of sector order, and a colour
  // used by several sectors appears once; a white and green light gives "WG".
  string colours=string.Concat(new[]{"v","p","vi","k"}.Where(c=>(light.sectors??new LightSector[0]).Any(s=>s.colour==c)).Select(c=>c=="v"?"W":c=="p"?"R":c=="vi"?"G":"Y"));
  string basic=Regex.Replace(light.signature??"","\\s+","");
  // The lazy first group leaves a trailing period such as "6s" or "2,5s" to the second group,
  // which may be empty, so "Fl(2)6s" with red sectors becomes "Fl(2)R.6s".
  var match=Regex.Match(basic,"^(.+?)([0-9]+(?:[.,][0-9]+)?s)?$");
  string sequence=match.Success?(match.Groups[1].Value+colours+"."+match.Groups[2].Value):basic;
  // Height and range use invariant culture so the decimal mark is always a dot; a 12.0 height
  // prints as "12m".
  return sequence+(light.hasWaterHeight?light.heightWater.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"m":"")+(light.hasNominalRange?light.nominalRange.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"M":"")+(light.occasional?"\noccas":"");
 }
 public static WaterwayFeature FromEnc(string kind,string name,string attributes)
 {
  // Kinds other than buoys, beacons and LIGHTS yield null, so callers must handle a null feature.
  if(!(kind.StartsWith("BOY")||kind.StartsWith("BCN")||kind=="LIGHTS"))return null;
  var parsed=JsonUtility.FromJson<EncAttributes>(attributes); int navigation=0;
  // CATCAM values outside 1 to 4 leave navigation at 0, as do CATLAM values outside 1 to 4 below.
  if(kind.EndsWith("CAR"))navigation=parsed.CATCAM==1f?3:parsed.CATCAM==2f?6:parsed.CATCAM==3f?4:parsed.CATCAM==4f?5:0;
  else if(kind.EndsWith("LAT"))navigation=parsed.CATLAM==1f||parsed.CATLAM==3f?1:(parsed.CATLAM==2f||parsed.CATLAM==4f?2:0);
  else if(kind.EndsWith("ISD"))navigation=7; else if(kind.EndsWith("SAW"))navigation=8; else if(kind.EndsWith("SPP"))navigation=9;
  var feature=new WaterwayFeature{name=name,navigationKind=navigation,buoyShape=(int)parsed.BOYSHP,type=kind=="LIGHTS"?"Sektoriloisto":kind.StartsWith("BOY")?"Poiju":"Viitta",light=kind=="LIGHTS",attributes=attributes};
  // Only LIGHTS features get a light, with one sector per listed colour code; codes outside 1, 3,
  // 4 and 6 map to "?".
  if(feature.light){feature.lights=new[]{new MarineLight{sectors=(parsed.COLOUR??new string[0]).Select(c=>new LightSector{colour=c=="1"?"v":c=="3"?"p":c=="4"?"vi":c=="6"?"k":"?"}).ToArray()}};}
  return feature;
 }
 /// <summary>
 /// Points are evenly spaced and the first is not repeated at the end, so the ring is open.
 /// </summary>
 internal static Vector2[] Circle(Vector2 centre,float radius,int count=20){return Enumerable.Range(0,count).Select(i=>centre+new Vector2(Mathf.Cos(i*Mathf.PI*2/count),Mathf.Sin(i*Mathf.PI*2/count))*radius).ToArray();}
}
}
