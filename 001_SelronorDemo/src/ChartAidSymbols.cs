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
 public static void Draw(WaterwayFeature feature,string layerKey,System.Action<Vector2[],Color> emit)
 {
  // Glyph units with +y up and the aid's position at the origin. Every polygon is convex and wound
  // anticlockwise, because callers fan it from its centroid; outlines are thin quads, one per edge.
  string type=feature.type??""; int kind=feature.navigationKind,shape=feature.buoyShape;
  void Edge(Vector2 a,Vector2 b,float width,Color tint){var n=new Vector2(b.y-a.y,a.x-b.x).normalized*width*.5f;emit(new[]{a+n,b+n,b-n,a-n},tint);}
  void Outline(Vector2[] ring,Color tint){for(int i=0;i<ring.Length;i++)Edge(ring[i],ring[(i+1)%ring.Length],.7f,tint);}
  Vector2[] Lean(params float[] xy)=>Enumerable.Range(0,xy.Length/2).Select(i=>new Vector2(xy[2*i]+.2f*xy[2*i+1],xy[2*i+1])).ToArray(); // floating bodies lean right
  // Lights, as WaterwayLayer counts them, get a star of eight rays behind the mark, tinted in turn by
  // their sector colours; a light of unknown colour keeps the chart magenta.
  if(feature.light||layerKey=="lights"||type.Contains("loisto")||type=="Merimajakka")
  {
   var colours=(feature.lights??new MarineLight[0]).SelectMany(l=>l.sectors??new LightSector[0]).Select(s=>s.colour).Distinct().ToArray(); float length=type=="Merimajakka"?11:8;
   for(int i=0;i<8;i++){var d=new Vector2(Mathf.Cos(i*Mathf.PI/4),Mathf.Sin(i*Mathf.PI/4));var n=new Vector2(-d.y,d.x)*.9f;emit(new[]{Vector2.zero,d*2.5f-n,d*length,d*2.5f+n},colours.Length==0?Magenta:LightColor(colours[i%colours.Length]));}
  }
  emit(Circle(Vector2.zero,1.2f,8),Ink);
  // top is the height a topmark sits on (0: none) and lean its slope, so floating marks carry it
  // at the top of their leaning body.
  float top=0,lean=0;
  if(type=="Poiju"&&shape>=1&&shape<=8)
  {
   // S-57 BOYSHP: 1 conical, 2 can, 3 spherical, 4 pillar, 5 spar, 6 barrel, 7 super-buoy, 8 ice
   // buoy. The body is filled in the mark's colour (red port and safe water, green starboard,
   // yellow cardinal and special, ink isolated danger, white unknown) and outlined in ink.
   var body=shape==1?Lean(-3,1,3,1,0,8):shape==2?Lean(-2.5f,1,2.5f,1,2.5f,7,-2.5f,7):shape==3?Lean(Circle(new Vector2(0,4),3,12).SelectMany(p=>new[]{p.x,p.y}).ToArray()):shape==4?Lean(-3,1,3,1,1.2f,10,-1.2f,10):shape==5?Lean(-.8f,1,.8f,1,.8f,11,-.8f,11):shape==6?Lean(-2.5f,1,2.5f,1,3.5f,2.5f,2.5f,4,-2.5f,4,-3.5f,2.5f):shape==7?Lean(-5,1,5,1,4,5,-4,5):Lean(-1.8f,1,1.8f,1,.8f,11,-.8f,11);
   emit(body,kind==1||kind==8?LightColor("p"):kind==2?LightColor("vi"):kind>=3&&kind<=6||kind==9?LightColor("k"):kind==7?Ink:Color.white); Outline(body,Ink); top=body.Max(p=>p.y); lean=.2f;
  }
  // A buoy of unknown shape gets only a thin stem, never an invented body; a spar (Viitta) is taller.
  else if(type=="Poiju"||type=="Viitta"){top=type=="Viitta"?12:8;lean=.2f;var stem=Lean(0,1,0,top);Edge(stem[0],stem[1],1.2f,Ink);}
  // A leading beacon's post carries its daymark board between y 9 and 15: a triangle or a rectangle.
  else if(type=="Linjamerkki"){Edge(new Vector2(0,1),new Vector2(0,9),1.2f,Ink);emit((feature.daymark??"").ToLowerInvariant().Contains("kolmio")?new[]{new Vector2(-3,9),new Vector2(3,9),new Vector2(0,15)}:new[]{new Vector2(-2,9),new Vector2(2,9),new Vector2(2,15),new Vector2(-2,15)},Ink);}
  else if(type=="Tunnusmajakka")Outline(new[]{new Vector2(-3,0),new Vector2(3,0),new Vector2(1.5f,12),new Vector2(-1.5f,12)},Ink);
  else if(type=="Kummeli")emit(new[]{new Vector2(-4,0),new Vector2(4,0),new Vector2(1.5f,5),new Vector2(-1.5f,5)},Ink);
  else if(type=="Tutkamerkki"){Edge(new Vector2(0,1),new Vector2(0,7),1.2f,Ink);Outline(new[]{new Vector2(0,7),new Vector2(3,10),new Vector2(0,13),new Vector2(-3,10)},Ink);}
  // Other fixed marks with a navigation class (edge marks and the like) stand on an upright post.
  else if(kind>=1&&kind<=9){top=10;Edge(new Vector2(0,1),new Vector2(0,10),1.2f,Ink);}
  if(top>0&&kind>=1&&kind<=9)
  {
   // Topmarks in ink: port can, starboard cone, cardinal cone pairs, isolated danger two spheres,
   // safe water one sphere, special mark a cross. Cardinal cones come upper first: north up/up,
   // south down/down, west (5) down/up, east (6) up/down.
   float x=lean*top,y=top+1;
   void Cone(float b,bool up)=>emit(up?new[]{new Vector2(x-2,b),new Vector2(x+2,b),new Vector2(x,b+3)}:new[]{new Vector2(x-2,b+3),new Vector2(x,b),new Vector2(x+2,b+3)},Ink);
   if(kind==1)emit(new[]{new Vector2(x-1.8f,y),new Vector2(x+1.8f,y),new Vector2(x+1.8f,y+3.6f),new Vector2(x-1.8f,y+3.6f)},Ink);
   else if(kind==2)Cone(y,true);
   else if(kind<=6){Cone(y+3.5f,kind==3||kind==6);Cone(y,kind==3||kind==5);}
   else if(kind==7){emit(Circle(new Vector2(x,y+1.6f),1.6f,10),Ink);emit(Circle(new Vector2(x,y+5),1.6f,10),Ink);}
   else if(kind==8)emit(Circle(new Vector2(x,y+2),2,12),Ink);
   else{Edge(new Vector2(x-2,y),new Vector2(x+2,y+4),.9f,Ink);Edge(new Vector2(x+2,y),new Vector2(x-2,y+4),.9f,Ink);}
  }
  // A Racon, as WaterwayLayer counts them, is a magenta ring round the whole mark.
  if(HasRadar(feature)||layerKey=="radar")Outline(Circle(Vector2.zero,14,24),Magenta);
 }
 /// <summary>
 /// Points are evenly spaced and the first is not repeated at the end, so the ring is open.
 /// </summary>
 internal static Vector2[] Circle(Vector2 centre,float radius,int count=20){return Enumerable.Range(0,count).Select(i=>centre+new Vector2(Mathf.Cos(i*Mathf.PI*2/count),Mathf.Sin(i*Mathf.PI*2/count))*radius).ToArray();}
}
}
