/*
 * Loads a point weather and sea forecast, caches it on disk, picks the data nearest a preview
 * time, and drives lighting, shader globals, cloud effects and on-screen arrows from it.
 * Initialize must run first: it stores the camera, map origin and cache path, sets the static
 * Current, restores a cached forecast that passes range checks, and records the directional
 * light's rotation, intensity and ambient colour for later restoring. FetchAtCentre, or the hourly
 * refresh in Update, starts the Fetch coroutine, which fills one ForecastPoint from two HTTP
 * sources. Selected caches the merged frame for the slider hour, and Update, OnGUI and the panel
 * methods read it.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Xml; using System.Xml.Linq; using Selronor.Core; using UnityEngine;
namespace Selronor.Demo
{
 /// <summary>
 /// hour is the preview offset from now, kept to whole hours 0–45 by the slider. applied records
 /// that Update changed the light, so it is restored only once. nextAutomatic holds the earliest
 /// unscaled time for an automatic refetch.
 /// </summary>
 public sealed class NavigationEnvironment:MonoBehaviour{public static NavigationEnvironment Current;public bool ShowWind,ShowCurrent,ShowSun,ShowClouds,WeatherEffects=true,NightView;public int WeatherPreset;public string Status="Lataa sää- ja meriennuste kartan keskipisteeseen.";public ForecastPoint Forecast;public bool Loading;Camera primary;GeoPosition origin;float hour;Light sun;Quaternion sunOriginal;float sunIntensity;Color ambientOriginal;bool applied;string cache;float nextAutomatic;
  /// <summary>
  /// Recomputed on every access from Selected and WeatherPreset, so Update, OnGUI paths and
  /// DrawForecast each build their own state.
  /// </summary>
  public AtmosphereState Atmosphere=>AtmosphereModel.For(Selected,WeatherPreset);
 /// <summary>
 /// The cache is skipped when "--uxv-smoke" is on the command line. A file of 2097152 bytes or more
 /// is not read. Any failed check discards the whole cache: over 500 frames, a null frame, tick
 /// values that a DateTime cannot hold, or a latitude or longitude that is non-finite or out of
 /// range. A parse exception also leaves Forecast null.
 /// </summary>
 public void Initialize(Camera camera,GeoPosition frame){primary=camera;origin=frame;Current=this;cache=Path.Combine(Application.persistentDataPath,"weather-forecast.json");bool batch=Environment.GetCommandLineArgs().Contains("--uxv-smoke");if(!batch&&File.Exists(cache))try{if(new FileInfo(cache).Length<2097152){Forecast=JsonUtility.FromJson<ForecastPoint>(File.ReadAllText(cache));if(Forecast==null||Forecast.frames==null||Forecast.frames.Count>500||Forecast.frames.Any(f=>f==null||f.utc<=0||f.utc>DateTime.MaxValue.Ticks)||Forecast.fetched<=0||Forecast.fetched>DateTime.MaxValue.Ticks||!VesselProfile.Finite(Forecast.lat)||Math.Abs(Forecast.lat)>90||!VesselProfile.Finite(Forecast.lon)||Math.Abs(Forecast.lon)>180)Forecast=null;}}catch{Forecast=null;}
  // Uses the first directional light found. If there is none, sun stays null and Update skips
  // solar lighting. The ambient colour is recorded either way.
  sun=UnityEngine.Object.FindObjectsByType<Light>().FirstOrDefault(l=>l.type==LightType.Directional);if(sun!=null){sunOriginal=sun.transform.rotation;sunIntensity=sun.intensity;}ambientOriginal=RenderSettings.ambientLight;}
 /// <summary>
 /// Selected recomputes when Forecast is a different object, when hour changes, or after one
 /// second. The one-second limit lets the frame follow the wall clock, since PreviewUtc moves with
 /// it. selectedHour starts at -100 so the first access always computes. Each map camera gets its
 /// own cloud component through mapAtmospheres.
 /// </summary>
 ForecastPoint selectedSource;ForecastFrame selectedFrame;float selectedHour=-100,nextSelection;readonly Dictionary<Camera,NavigationClouds> mapAtmospheres=new Dictionary<Camera,NavigationClouds>();public ForecastFrame Selected{get{if(!ReferenceEquals(selectedSource,Forecast)||selectedHour!=hour||Time.unscaledTime>=nextSelection){selectedSource=Forecast;selectedHour=hour;nextSelection=Time.unscaledTime+1;selectedFrame=Select(Forecast,PreviewUtc);}return selectedFrame;}}
 public DateTime PreviewUtc=>DateTime.UtcNow.AddHours(hour);
 /// <summary>
 /// Only frames within 5400 s (90 minutes) of the time are considered, sorted nearest first. Each
 /// data group comes from the nearest frame that carries it, so one result can mix timestamps. For
 /// example, at 12:00, with a wind frame at 11:00 and a current-only frame at 12:40, utc is 12:40,
 /// wind comes from 11:00 and windUtc records 11:00. Temperature follows the wind frame. Returns
 /// null for a missing or empty list, or when no frame is in range.
 /// </summary>
 public static ForecastFrame Select(ForecastPoint point,DateTime at){if(point?.frames==null||point.frames.Count==0)return null;var frames=point.frames.Where(f=>Math.Abs(f.utc-at.Ticks)<=5400*10000000L).OrderBy(f=>Math.Abs(f.utc-at.Ticks)).ToArray();if(frames.Length==0)return null;ForecastFrame wind=frames.FirstOrDefault(f=>f.weather);ForecastFrame cloud=frames.FirstOrDefault(f=>f.cloudKnown);ForecastFrame cur=frames.FirstOrDefault(f=>f.current);ForecastFrame wav=frames.FirstOrDefault(f=>f.waves);ForecastFrame vis=frames.FirstOrDefault(f=>f.visibilityKnown);ForecastFrame rain=frames.FirstOrDefault(f=>f.rainKnown);ForecastFrame hum=frames.FirstOrDefault(f=>f.humidityKnown);return new ForecastFrame{utc=frames[0].utc,weather=wind!=null,windSpeed=wind?.windSpeed??0,windFrom=wind?.windFrom??0,windUtc=wind?.utc??0,temperature=wind?.temperature??0,cloudKnown=cloud!=null,cloud=cloud?.cloud??0,cloudUtc=cloud?.utc??0,current=cur!=null,currentSpeed=cur?.currentSpeed??0,currentTo=cur?.currentTo??0,currentUtc=cur?.utc??0,waves=wav!=null,waveHeight=wav?.waveHeight??0,waveUtc=wav?.utc??0,visibilityKnown=vis!=null,visibility=vis?.visibility??0,rainKnown=rain!=null,rain=rain?.rain??0,humidityKnown=hum!=null,humidity=hum?.humidity??0};}
 /// <summary>
 /// known needs wind data, a merged frame within 90 minutes of the preview time, and a forecast
 /// fetched under 6 hours ago. Without a forecast, the position falls back to the map origin and
 /// the values to 0.
 /// </summary>
 public RoutingConditions Conditions{get{ForecastFrame f=Selected;return new RoutingConditions{known=f!=null&&f.weather&&Math.Abs(f.utc-PreviewUtc.Ticks)<5400*10000000L&&Forecast!=null&&DateTime.UtcNow.Ticks-Forecast.fetched<6*3600*10000000L,windFrom=f?.windFrom??0,windSpeed=f?.windSpeed??0,waveHeight=f?.waveHeight??0,validUtc=DateTime.UtcNow.Ticks,lat=Forecast?.lat??origin.Latitude,lon=Forecast?.lon??origin.Longitude};}}
 /// <summary>
 /// Ignored while a fetch runs. The centre of viewport 0, or the world origin if there is no rig,
 /// becomes a distance and a bearing of atan2(x, z), so +z is bearing 0 and +x is 90. For example,
 /// centre (1000, 0, 0) gives distance 1000 at bearing 90. Coordinates are rounded to two decimals,
 /// which matches the F2 query text.
 /// </summary>
 public void FetchAtCentre(){if(Loading)return;Vector3 centre=MapViewportRig.Current!=null?MapViewportRig.Current.Centre(0):Vector3.zero;GeoPosition point=OpenCpnGeodesy.TravelWorld(origin,Math.Sqrt(centre.x*centre.x+centre.z*centre.z),Math.Atan2(centre.x,centre.z)*180/Math.PI);StartCoroutine(Fetch(Math.Round(point.Latitude,2),Math.Round(point.Longitude,2)));}
 /// <summary>
 /// The new point is built apart from Forecast, so the old forecast stays in use until this one has
 /// data. The query covers now to two days ahead in hourly steps. Invariant culture keeps dots as
 /// decimal separators.
 /// </summary>
 IEnumerator Fetch(double lat,double lon){Loading=true;Status="Ladataan tuuli, pilvet, aallokko ja virtaus…";var point=new ForecastPoint{lat=lat,lon=lon,fetched=DateTime.UtcNow.Ticks};string latLon=lat.ToString("F2",CultureInfo.InvariantCulture)+","+lon.ToString("F2",CultureInfo.InvariantCulture);string start=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture),end=DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture);string url="https://opendata.fmi.fi/wfs?service=WFS&version=2.0.0&request=getFeature&storedquery_id=fmi::forecast::harmonie::surface::point::simple&latlon="+latLon+"&parameters=WindSpeedMS,WindDirection,TotalCloudCover,Temperature,Visibility,Humidity,Precipitation1h&starttime="+start+"&endtime="+end+"&timestep=60";
  // A 25 s timeout applies. A network or parse failure only sets Status, and the ocean request
  // still runs.
  using(var req=UnityEngine.Networking.UnityWebRequest.Get(url)){req.timeout=25;yield return req.SendWebRequest();if(req.result==UnityEngine.Networking.UnityWebRequest.Result.Success)try{ParseFmi(req.downloadHandler.text,point);}catch(Exception ex){Status="Sääaineisto: "+ex.Message;}else Status="Sääpalvelu: "+req.error;}
  url="https://api.met.no/weatherapi/oceanforecast/2.0/complete?lat="+lat.ToString("F2",CultureInfo.InvariantCulture)+"&lon="+lon.ToString("F2",CultureInfo.InvariantCulture);
  // Sends an identifying User-Agent header. Results merge into the same point, so ocean values can
  // join frames FMI already created.
  using(var req=UnityEngine.Networking.UnityWebRequest.Get(url)){req.timeout=25;req.SetRequestHeader("User-Agent","Selronor/0.1 (+https://manage.vendor.example/selronor/)");yield return req.SendWebRequest();if(req.result==UnityEngine.Networking.UnityWebRequest.Result.Success)try{ParseOcean(req.downloadHandler.text,point);}catch(Exception ex){Status="Meriennuste: "+ex.Message;}else Status="Meriennustetta ei saatu tälle pisteelle: "+req.error;}
  // Forecast is replaced and the cache written only when at least one frame came back, and a
  // failed write is ignored. On total failure the old forecast stays and Status keeps the last
  // error. Loading is cleared and the next automatic refresh is set one hour ahead in both cases.
  if(point.frames.Count>0){Forecast=point;try{File.WriteAllText(cache,JsonUtility.ToJson(point));}catch{}Status="Ennuste ladattu • "+(point.frames.Any(f=>f.weather)?"FMI ":"")+(point.frames.Any(f=>f.current)?"MET Norway":"")+" • "+point.frames.Count+" aikaleimaa. "+(!point.frames.Any(f=>f.weather)?"Tuuliennuste puuttuu. ":"")+(!point.frames.Any(f=>f.current)?"Virtausennuste puuttuu. ":"")+"Merivirta on malliarvio, ei satama- tai salmivirran mittaus.";}Loading=false;nextAutomatic=Time.unscaledTime+3600;}
 /// <summary>
 /// DTD processing is prohibited and no resolver is used. Each BsWfsElement carries one time,
 /// parameter and value. Frames are keyed by exact tick and created on first sight, even for an
 /// unrecognised parameter name. weather turns true only when both speed (0 to under 100) and
 /// direction (0–360) of that frame are valid, in whichever order they arrive. Cloud cover is
 /// scaled from percent, so 75 becomes 0.75. Temperature has no validity flag.
 /// </summary>
 public static void ParseFmi(string text,ForecastPoint point){if(text.Length>2097152)throw new InvalidDataException("Ennuste liian suuri.");using(var r=XmlReader.Create(new StringReader(text),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})){foreach(var e in XDocument.Load(r).Descendants().Where(e=>e.Name.LocalName=="BsWfsElement").ToArray()){string Field(string key)=>e.Elements().FirstOrDefault(x=>x.Name.LocalName==key)?.Value;if(!DateTime.TryParse(Field("Time"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var date))continue;string name=Field("ParameterName");float value;if(!float.TryParse(Field("ParameterValue"),NumberStyles.Float,CultureInfo.InvariantCulture,out value)||float.IsNaN(value)||float.IsInfinity(value))continue;var frame=point.frames.FirstOrDefault(f=>f.utc==date.Ticks)??new ForecastFrame{utc=date.Ticks};if(!point.frames.Contains(frame))point.frames.Add(frame);if(name=="WindSpeedMS"){frame.windSpeed=value;frame.windSpeedKnown=value>=0&&value<100;frame.weather=frame.windSpeedKnown&&frame.windDirectionKnown;}else if(name=="WindDirection"){frame.windFrom=value;frame.windDirectionKnown=value>=0&&value<=360;frame.weather=frame.windSpeedKnown&&frame.windDirectionKnown;}else if(name=="TotalCloudCover"){frame.cloud=Mathf.Clamp01(value/100);frame.cloudKnown=true;}else if(name=="Temperature"){frame.temperature=value;}else if(name=="Visibility"){frame.visibility=value;frame.visibilityKnown=value>=0&&value<1000000;}else if(name=="Humidity"){frame.humidity=value;frame.humidityKnown=value>=0&&value<=100;}else if(name=="Precipitation1h"){frame.rain=value;frame.rainKnown=value>=0&&value<200;}}}}
 /// <summary>
 /// The JSON is read through the JSON-to-XML reader, so object properties become elements by name,
 /// and the quotas bound depth and sizes. Coordinates are in [lon, lat] order and are kept as the
 /// model point for the current arrow. Each timeseries entry attaches to the nearest existing frame
 /// within 3 hours, or starts a new one. A later entry on the same frame overwrites its current and
 /// wave values. A current needs both values finite, speed under 20 and direction 0–360.
 /// </summary>
 public static void ParseOcean(string text,ForecastPoint point){if(text.Length>2097152)throw new InvalidDataException("Meriennuste liian suuri.");var quotas=new XmlDictionaryReaderQuotas{MaxDepth=32,MaxArrayLength=10000,MaxStringContentLength=2000000};using(var reader=System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(text),quotas)){var root=XDocument.Load(reader).Root;var coords=root.Element("geometry")?.Element("coordinates")?.Elements().ToArray();if(coords!=null&&coords.Length>=2){double.TryParse(coords[0].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out point.modelLon);double.TryParse(coords[1].Value,NumberStyles.Float,CultureInfo.InvariantCulture,out point.modelLat);}foreach(var item in root.Element("properties")?.Element("timeseries")?.Elements()??Enumerable.Empty<XElement>()){if(!DateTime.TryParse(item.Element("time")?.Value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var date))continue;var d=item.Element("data")?.Element("instant")?.Element("details");if(d==null)continue;var f=point.frames.OrderBy(x=>Math.Abs(x.utc-date.Ticks)).FirstOrDefault(x=>Math.Abs(x.utc-date.Ticks)<3*3600*10000000L)??new ForecastFrame{utc=date.Ticks};if(!point.frames.Contains(f))point.frames.Add(f);bool TryReadFinite(string key,out float v)=>float.TryParse(d.Element(key)?.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out v)&&!float.IsNaN(v)&&!float.IsInfinity(v);f.current=TryReadFinite("sea_water_speed",out f.currentSpeed)&&TryReadFinite("sea_water_to_direction",out f.currentTo);f.current&=f.currentSpeed>=0&&f.currentSpeed<20&&f.currentTo>=0&&f.currentTo<=360;f.waves=TryReadFinite("sea_surface_wave_height",out f.waveHeight)&&f.waveHeight>=0&&f.waveHeight<100;}}}
 /// <summary>
 /// Low-precision sun position from days since 2000-01-01 12:00 UTC. Mean longitude and anomaly
 /// give ecliptic longitude, which with obliquity gives right ascension and declination. The hour
 /// angle is sidereal time plus east longitude minus right ascension. Returns (azimuth from north,
 /// wrapped to 0–360, altitude), both in degrees.
 /// </summary>
 public static Vector2 Solar(DateTime utc,double lat,double lon){double d=(utc.ToUniversalTime()-new DateTime(2000,1,1,12,0,0,DateTimeKind.Utc)).TotalDays;double mean=(280.46+0.9856474*d)%360,m=(357.528+0.9856003*d)*Math.PI/180,ecliptic=(mean+1.915*Math.Sin(m)+0.02*Math.Sin(2*m))*Math.PI/180;double ex=(23.439-0.0000004*d)*Math.PI/180,ra=Math.Atan2(Math.Cos(ex)*Math.Sin(ecliptic),Math.Cos(ecliptic)),dec=Math.Asin(Math.Sin(ex)*Math.Sin(ecliptic));double gmst=(280.46061837+360.98564736629*d+lon)*Math.PI/180-ra;double la=lat*Math.PI/180;double alt=Math.Asin(Math.Sin(la)*Math.Sin(dec)+Math.Cos(la)*Math.Cos(dec)*Math.Cos(gmst));double azimuth=Math.Atan2(-Math.Sin(gmst),Math.Tan(dec)*Math.Cos(la)-Math.Sin(la)*Math.Cos(gmst));return new Vector2(Mathf.Repeat((float)(azimuth*180/Math.PI),360),(float)(alt*180/Math.PI));}
 /// <summary>
 /// A tick value of 0, which Select uses for a missing group, shows as "—". With WeatherEffects
 /// off, visibility is set to 1000000 and halo and rain to 0, as neutral values.
 /// </summary>
 static string ForecastTime(long utc)=>utc<=0?"—":new DateTime(utc,DateTimeKind.Utc).ToLocalTime().ToString("dd.MM. HH:mm");void Update(){BoatObservation observation=GetComponent<AisGulfDemo>()?.Observation;AtmosphereState state=Atmosphere;Shader.SetGlobalFloat("_NavVisibility",WeatherEffects?state.Visibility:1000000);Shader.SetGlobalFloat("_NavHalo",WeatherEffects?AtmosphereModel.Halo(state.Visibility):0);Shader.SetGlobalFloat("_NavRain",WeatherEffects?state.Rain:0);Shader.SetGlobalFloat("_NavNightMap",NightView?1:0);
  // The boat-view cloud component is added once and starts disabled. Configure enables it only
  // while the observation is active and clouds or weather effects are on.
  if(observation?.View!=null){if(clouds==null){clouds=observation.View.gameObject.AddComponent<NavigationClouds>();clouds.enabled=false;}Configure(clouds,observation.Active&&(ShowClouds||WeatherEffects),observation.Night,state);}
  // Map clouds stay off while the boat view is active, so the two views never run the effect at
  // the same time.
  foreach(Camera map in MapViewportRig.Cameras(primary)){if(!mapAtmospheres.TryGetValue(map,out var effect)){effect=map.gameObject.AddComponent<NavigationClouds>();effect.enabled=false;mapAtmospheres[map]=effect;}Configure(effect,(NightView||ShowClouds||(WeatherEffects&&state.Rain>0))&&observation?.Active!=true,NightView,state);}
  // The refresh needs an overlay on, a loaded forecast, no fetch running, the hourly gate passed,
  // and data older than one hour. It refetches the stored point, not the map centre. nextAutomatic
  // starts at 0, so a cached forecast over an hour old refreshes on the first Update.
  if(ShowWind||ShowCurrent||ShowClouds||WeatherEffects)if(Forecast!=null&&!Loading&&Time.unscaledTime>nextAutomatic&&DateTime.UtcNow.Ticks-Forecast.fetched>3600*10000000L)StartCoroutine(Fetch(Forecast.lat,Forecast.lon));
  // Euler(altitude, azimuth + 180) points the light away from the sun, and _NavSunDirection (minus
  // forward) points back toward it. Intensity is max(0.07, sin altitude), reduced by 65 % of cloud
  // when ShowClouds is on. For example, 30° altitude and 0.5 cloud give 0.5 × 0.675 = 0.3375. The
  // early return skips the restore branch, which runs once after both toggles go off.
  if(ShowSun||NightView)if(sun!=null){Vector2 s=Solar(PreviewUtc,Forecast?.lat??origin.Latitude,Forecast?.lon??origin.Longitude);sun.transform.rotation=ShowSun?Quaternion.Euler(s.y,s.x+180,0):sunOriginal;sun.intensity=NightView?.025f:Mathf.Max(.07f,Mathf.Sin(s.y*Mathf.Deg2Rad))*(1-(ShowClouds?state.Cloud*.65f:0));RenderSettings.ambientLight=NightView?new Color(.015f,.02f,.035f):ambientOriginal;Shader.SetGlobalVector("_NavSunDirection",-sun.transform.forward);Shader.SetGlobalFloat("_NavUseForecastSun",ShowSun?1:0);applied=true;return;}Shader.SetGlobalFloat("_NavUseForecastSun",0);if(applied&&sun!=null){sun.transform.rotation=sunOriginal;sun.intensity=sunIntensity;RenderSettings.ambientLight=ambientOriginal;applied=false;}}
 /// <summary>
 /// Coverage uses the model cloud only with ShowClouds, or with weather effects at night or under a
 /// simulated preset; otherwise it is 0.
 /// </summary>
 NavigationClouds clouds;void Configure(NavigationClouds effect,bool enabled,bool night,AtmosphereState state){effect.enabled=enabled;effect.Coverage=ShowClouds||(WeatherEffects&&(night||WeatherPreset>0))?state.Cloud:0;effect.WindFrom=Selected?.windFrom??0;effect.WindSpeed=Selected?.windSpeed??0;effect.Night=night;effect.Rain=WeatherEffects?state.Rain:0;}
 /// <summary>
 /// Both methods use GUILayout, so they must be called during an OnGUI pass.
 /// </summary>
 public void DrawPanel(){DrawWeatherSettings();DrawForecast();}public void DrawWeatherSettings(){
  // Preset 0 uses the forecast, and higher presets are simulated weather, flagged by the warning
  // label.
  NightView=GUILayout.Toggle(NightView,"Yövalaistus • valaistut tiet myös kartalla");WeatherEffects=GUILayout.Toggle(WeatherEffects,"Säävaikutukset: usva, sade ja valojen hohde");WeatherPreset=GUILayout.SelectionGrid(WeatherPreset,new[]{"Ennuste","Selkeä","Usva","Sumu","Sade"},3);if(WeatherPreset>0)GUILayout.Label("SIMULOITU SÄÄ • esikatselu, ei sääennuste");
  // ShowWind and ShowCurrent are also toggled in DrawForecast. Both toggles bind the same fields.
  ShowWind=GUILayout.Toggle(ShowWind,"Tuulinuoli ja ennustetiedot");ShowCurrent=GUILayout.Toggle(ShowCurrent,"Merivirran nuoli");ShowSun=GUILayout.Toggle(ShowSun,"Auringon suunta ja valaistus");ShowClouds=GUILayout.Toggle(ShowClouds,"Pilvipeite ja havainnolliset pilvet veneilijän näkymään");}
 /// <summary>
 /// The slider value is rounded to whole hours. Visibility is shown in km, so 2500 m reads 2.5, and
 /// visibility and rain are shown only when the forecast has them or a preset simulates them.
 /// </summary>
 public void DrawForecast(){GUILayout.Label("SÄÄ JA MERI • FMI / MET NORWAY");ShowWind=GUILayout.Toggle(ShowWind,"Tuuli kartalle");ShowCurrent=GUILayout.Toggle(ShowCurrent,"Merivirta kartalle");GUILayout.Label("Ennustehetki +"+hour.ToString("F0")+" h • "+PreviewUtc.ToLocalTime().ToString("dd.MM. HH:mm"));hour=Mathf.Round(GUILayout.HorizontalSlider(hour,0,45));if(GUILayout.Button(Loading?"Ladataan…":"Lataa ennuste kartan keskipisteeseen"))FetchAtCentre();var frame=Selected;if(frame!=null){GUILayout.Label("Tuuli "+(frame.weather?frame.windSpeed.ToString("F1")+" m/s suunnasta "+frame.windFrom.ToString("000")+"° • "+ForecastTime(frame.windUtc):"ei tietoa"));GUILayout.Label("Virta "+(frame.current?frame.currentSpeed.ToString("F2")+" m/s suuntaan "+frame.currentTo.ToString("000")+"° • "+ForecastTime(frame.currentUtc):"ei tietoa"));GUILayout.Label("Aallokko "+(frame.waves?frame.waveHeight.ToString("F1")+" m":"ei tietoa")+" • pilvet "+(frame.cloudKnown?(frame.cloud*100).ToString("F0")+" % • "+ForecastTime(frame.cloudUtc):"ei tietoa"));GUILayout.Label("Ennusteaika "+new DateTime(frame.utc,DateTimeKind.Utc).ToLocalTime().ToString("dd.MM. HH:mm")+" • ladattu "+new DateTime(Forecast.fetched,DateTimeKind.Utc).ToLocalTime().ToString("dd.MM. HH:mm"));}var state=Atmosphere;GUILayout.Label("Näkyvyys "+((state.VisibilityKnown||WeatherPreset>0)?(state.Visibility/1000).ToString("F1")+" km":"ei ennustetietoa")+" • sade "+((state.RainKnown||(WeatherPreset>0))?state.Rain.ToString("F1")+" mm / h":"ei ennustetietoa"));GUILayout.Label(Status);GUILayout.Label("Ilmatieteen laitos • CC BY 4.0\nMET Norway • CC BY 4.0 / NLOD 2.0.\nPilvien sijainnit ovat havainnollisia.\nPiste-ennuste: ei paikallista virtausmittausta tai vedenkorkeuden datumkorjausta.");}
 /// <summary>
 /// Draws on the boat view while it is active, otherwise on each map camera. The wind arrow uses
 /// windFrom + 180 to point downwind, so wind from 270 draws toward 90. The current arrow sits at
 /// the model point and is offset 40 px so the labels don't overlap.
 /// </summary>
 void OnGUI(){var frame=Selected;if(frame==null||Forecast==null||primary==null)return;BoatObservation observation=GetComponent<AisGulfDemo>()?.Observation;foreach(var map in observation?.Active==true?new[]{observation.View}:MapViewportRig.Cameras(primary)){if(ShowWind&&frame.weather)At(map,Forecast.lat,Forecast.lon,frame.windFrom+180,new Color(.1f,.55f,.95f),"Tuuli "+frame.windSpeed.ToString("F1")+" m/s",0);if(ShowCurrent&&frame.current)At(map,Forecast.modelLat,Forecast.modelLon,frame.currentTo,new Color(.1f,.75f,.5f),"Virta "+frame.currentSpeed.ToString("F2")+" m/s • mallipiste",40);}
  // The banner alpha rises with cover, so 60 % gives 0.4 + 0.3 = 0.7. The previous GUI.color is
  // put back afterwards.
  if(ShowClouds&&frame.cloudKnown&&(GetComponent<AisGulfDemo>()?.Observation?.Active??false)){var area=new Rect(Screen.width*.25f,14,Screen.width*.5f,34);var old=GUI.color;GUI.color=new Color(.75f,.8f,.85f,.4f+frame.cloud*.5f);GUI.Label(area,"Pilvipeite "+(frame.cloud*100).ToString("F0")+" % • säämallin arvio");GUI.color=old;}}
 /// <summary>
 /// The point is projected relative to the map origin and lifted 5 units. It is drawn only in front
 /// of the near plane and inside the camera's pixel rect. Screen y is flipped to GUI coordinates,
 /// which start at the top.
 /// </summary>
 void At(Camera camera,double lat,double lon,float bearing,Color colour,string text,float offset){Point projected=AisTraffic.Project(origin,new GeoPosition(lat,lon));Vector3 anchor=new Vector3((float)projected.X,5,(float)projected.Z),screen=camera.WorldToScreenPoint(anchor);if(screen.z>camera.nearClipPlane&&camera.pixelRect.Contains(screen))Vector(camera,new Vector2(screen.x,Screen.height-screen.y+offset),bearing,colour,text);}
 /// <summary>
 /// A bearing becomes a world direction with x = sin and z = cos, is projected onto the camera's
 /// right and up axes, has y negated for GUI, and is scaled to 60 px. The arrow starts 30 % behind
 /// the anchor.
 /// </summary>
 static void Vector(Camera camera,Vector2 at,float bearing,Color colour,string text){Vector3 p=new Vector3(Mathf.Sin(bearing*Mathf.Deg2Rad),0,Mathf.Cos(bearing*Mathf.Deg2Rad));Vector3 right=camera.transform.right,up=camera.transform.up;Vector2 vector=new Vector2(Vector3.Dot(p,right),-Vector3.Dot(p,up)).normalized*60;RouteNavigationOverlay.Stroke(at,at+vector,colour,3);RouteNavigationOverlay.Arrow(at-vector*.3f,at+vector,colour,.9f);GUI.Label(new Rect(at.x+65,at.y-12,190,28),text);}
 /// <summary>
 /// Resets the shader globals to the same neutral values Update uses, and puts back the light's
 /// rotation and intensity if they were changed. Current is cleared only if it still refers to this
 /// instance.
 /// </summary>
 void OnDestroy(){Shader.SetGlobalFloat("_NavNightMap",0);Shader.SetGlobalFloat("_NavVisibility",1000000);Shader.SetGlobalFloat("_NavHalo",0);Shader.SetGlobalFloat("_NavUseForecastSun",0);if(applied&&sun!=null){sun.transform.rotation=sunOriginal;sun.intensity=sunIntensity;}if(Current==this)Current=null;}}
}
