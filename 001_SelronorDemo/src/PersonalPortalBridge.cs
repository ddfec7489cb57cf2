/*
 * Pairs this device with a web portal through a one-time code, then lists, pulls, pushes and
 * creates collections of personal routes and items over JSON POST requests, and exports or imports
 * them as local files. The bearer token, selected collection, its revision, the tracked route and
 * item ids and a hash of the last imported data all live in one PortalLocal object, which Persist
 * writes encrypted after each change. Pull maps remote ids to local ones by hashing, and
 * PushSelected maps them back. Both refuse to run while the store or editor holds local changes.
 * DrawPanel starts every action, and Update repeats Pull once a minute while auto-fetch is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Selronor.Demo
  {
    /// <summary>Pair one boat and move only personal routes/items through the customer portal.</summary>
    public sealed class PersonalPortalBridge : MonoBehaviour
      {
        const string Endpoint = "https://manage.example/selronor/portal/";
        VoyageController controller;
        VoyageWorkspace workspace;
        string path;
        /// <summary>
        /// Single source of truth for pairing and sync, reloaded from disk in Initialize and
        /// rewritten by Persist.
        /// </summary>
        PortalLocal state = new();
        PortalCollection[] collections = Array.Empty<PortalCollection>();
        /// <summary>
        /// busy is true while a Call coroutine is in flight, which disables the panel and pauses
        /// auto-fetch.
        /// </summary>
        bool busy,auto;string code="",boat="Oma vene";
        string status="Yhdistä sovellus asiakasportaalin Veneet ja sovellukset -näkymästä.";
        string file="";
        string password="";
        /// <summary>
        /// Next unscaled time at which Update may auto-pull; setting it to 0 makes the next frame
        /// pull.
        /// </summary>
        float next;
        public void Initialize(VoyageController owner,VoyageWorkspace editor)
          {
            controller=owner;workspace=editor;path=Path.Combine(Application.persistentDataPath,"personal-portal.dpapi");file=Path.Combine(Application.persistentDataPath,"Selronor-omat-aineistot.nldata");
            // With the --uxv-smoke argument, stored state is never loaded, so the bridge starts
            // unpaired.
            if(!Environment.GetCommandLineArgs().Contains("--uxv-smoke") && File.Exists(path))
              {
                try{
                  // Files over 25 MiB are rejected before reading; any failure leaves the default
                  // empty state and shows the message.
                  if(new FileInfo(path).Length>25*1024*1024)throw new IOException("Portaalin paikallinen tila on liian suuri.");
                  // The false flag reverses the machine-local encryption that PrivateWrite applies
                  // with true.
                  byte[] stored=ChartEncryption.MachineLocal(File.ReadAllBytes(path),false);
                  try{state=JsonUtility.FromJson<PortalLocal>(Encoding.UTF8.GetString(stored))??new();auto=state.autoFetch;}
                  finally{Array.Clear(stored,0,stored.Length);}
                }catch(Exception e){status=e.Message;}
              }
          }
        /// <summary>
        /// Serializes value to JSON, encrypts it and writes it to a sibling .new file, which then
        /// replaces or becomes target, so a failed write leaves the previous file in place.
        /// </summary>
        static void PrivateWrite(string target,object value)
          {
            byte[] bytes=Encoding.UTF8.GetBytes(JsonUtility.ToJson(value));
            try{string temp=target+".new";File.WriteAllBytes(temp,ChartEncryption.MachineLocal(bytes,true));
                if(File.Exists(target))File.Replace(temp,target,null);
                else File.Move(temp,target);}
            finally{Array.Clear(bytes,0,bytes.Length);}
          }
        void Persist()=>PrivateWrite(path,state);
        /// <summary>
        /// Each collection keeps its own snapshot file named by the first 32 of the 64 hex
        /// characters of the SHA-256 of its id.
        /// </summary>
        string SnapshotPath(string id)=>Path.Combine(Application.persistentDataPath,"personal-portal-"+Hash(id)[..32]+".dpapi");
        bool SelectCollection(string id)
          {
            try{
              // Before switching, the current collection's sync data is saved to its snapshot so
              // switching back restores its revision and tracked ids.
              if(!string.IsNullOrEmpty(state.collectionId)&&!string.IsNullOrEmpty(state.sourceJson))
                PrivateWrite(SnapshotPath(state.collectionId),new PortalSync(){id=state.collectionId,localHash=state.localHash,sourceJson=state.sourceJson,revision=state.revision,comments=state.comments,routeIds=state.routeIds,itemIds=state.itemIds});
              PortalSync next=null; string retainedPath=SnapshotPath(id);
              if(File.Exists(retainedPath))
                {if(new FileInfo(retainedPath).Length>25*1024*1024)throw new IOException("Kokoelman paikallinen tila ylittää kokorajan.");
                 byte[] stored=ChartEncryption.MachineLocal(File.ReadAllBytes(retainedPath),false);
                 try{next=JsonUtility.FromJson<PortalSync>(Encoding.UTF8.GetString(stored));}finally{Array.Clear(stored,0,stored.Length);}
                 // A snapshot whose stored id differs from the requested one is refused, and state
                 // stays unchanged because the throw comes before any assignment.
                 if(next==null||next.id!=id)throw new IOException("Kokoelman paikallinen tunniste ei täsmää.");}
              // Switching always turns auto-fetch off; with no snapshot the collection starts at
              // revision 0 with no tracked ids, so the next Pull imports it.
              auto=false;state.autoFetch=false;state.collectionId=id;
              state.revision=next!=null?next.revision:0;
              state.localHash=next?.localHash;
              state.sourceJson=next?.sourceJson;
              state.comments=next?.comments??Array.Empty<PortalComment>();
              state.routeIds=next?.routeIds??Array.Empty<string>();
              state.itemIds=next?.itemIds??Array.Empty<string>();Persist();return true;
            }
            catch(Exception error){status=error.Message;return false;}
          }
        /// <summary>
        /// Returns 64 lowercase hex characters; callers take the first 32 for ids and file names.
        /// </summary>
        static string Hash(string s){using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Every saved plan of kind "route" plus all items, checked by Validate; used for export
        /// and for creating a new collection.
        /// </summary>
        PersonalNavigationDocument All()
          {
            var document=new PersonalNavigationDocument{
              routes=controller.Store.Load().Where(p=>p.kind=="route").ToList(),
              items=controller.Store.LoadItems()
            };
            return PersonalDataTransfer.Validate(document);
          }
        /// <summary>
        /// Only the routes and items imported from the selected collection, sorted by id so the
        /// JSON hashed against localHash is independent of store order.
        /// </summary>
        PersonalNavigationDocument LocalSynced()
          {
            var tracked=state.routeIds??Array.Empty<string>();
            var routes=controller.Store.ListMetadata().Where(r=>tracked.Contains(r.id)).Select(r=>controller.Store.Get(r.id)).OrderBy(r=>r.id).ToList();
            var itemIds=state.itemIds??Array.Empty<string>();
            var items=controller.Store.LoadItems().Where(i=>itemIds.Contains(i.id)).OrderBy(i=>i.id).ToList();
            return new PersonalNavigationDocument{routes=routes,items=items};
          }
        /// <summary>
        /// True when the open plan is a tracked route whose JSON differs from its stored copy, or
        /// when the tracked items in the workspace serialize differently from the stored ones.
        /// </summary>
        bool Unsaved(PersonalNavigationDocument stored)
          {
            var editing=controller.Plan;
            if(editing!=null && (state.routeIds??Array.Empty<string>()).Contains(editing.id))
              {var old=stored.routes.FirstOrDefault(p=>p.id==editing.id); if(old==null || JsonUtility.ToJson(old)!=JsonUtility.ToJson(editing))return true;}
            var currentItems=workspace.Items.Where(i=>(state.itemIds??Array.Empty<string>()).Contains(i.id)).OrderBy(i=>i.id).ToList();
            string current=JsonUtility.ToJson(new PersonalNavigationDocument{items=currentItems});
            string saved=JsonUtility.ToJson(new PersonalNavigationDocument{items=stored.items});
            return current!=saved;
          }
        /// <summary>
        /// Coroutine that posts body as JSON to the portal action and calls done with the parsed
        /// reply; every error, including one thrown inside done, ends up in status.
        /// </summary>
        IEnumerator Call(string action,PortalRequest body,Action<PortalReply> done)
          {
            busy=true;
            using var r=new UnityWebRequest(Endpoint+"api/"+action,"POST");
            r.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            r.downloadHandler=new DownloadHandlerBuffer();
            r.SetRequestHeader("Content-Type","application/json");
            if(!string.IsNullOrEmpty(state.token))r.SetRequestHeader("Authorization","Bearer "+state.token);
            // No redirects are followed, so the bearer token is only sent to the endpoint itself.
            r.timeout=30;r.redirectLimit=0;yield return r.SendWebRequest();
            try{
              // The 10 MiB cap is checked after the download has completed.
              if(r.downloadedBytes>10*1024*1024)throw new InvalidDataException("Palvelun vastaus ylittää kokorajan.");
              if(r.result!=UnityWebRequest.Result.Success){
                string reason="Ei yhteyttä portaaliin. Paikalliset omat aineistot ovat edelleen käytettävissä.";
                // A JSON error body supplies its error text; a body JsonUtility cannot parse keeps
                // the generic message.
                if(!string.IsNullOrEmpty(r.downloadHandler.text))
                  { try{reason=JsonUtility.FromJson<PortalReply>(r.downloadHandler.text)?.error ?? reason;}catch(System.ArgumentException){} }
                throw new IOException(reason);
              }
              var v=JsonUtility.FromJson<PortalReply>(r.downloadHandler.text); if(v==null)throw new InvalidDataException("Virheellinen vastaus.");done(v);
            }
            catch(Exception e){status=e.Message;}finally{busy=false;}
          }
        void List() => StartCoroutine(Call("list",new PortalRequest(),r=>{collections=r.collections??Array.Empty<PortalCollection>();status=collections.Length+" käytettävissä olevaa kokoelmaa.";}));
        void Pull()
          {if(string.IsNullOrEmpty(state.collectionId)){status="Valitse kokoelma.";return;}
           StartCoroutine(Call("get",new(){id=state.collectionId},r=>{
              // Comments are stored even when nothing else changes, capped at 20.
              state.comments=(r.comments??Array.Empty<PortalComment>()).Take(20).ToArray();
              if(r.revision==state.revision){Persist();return;}
              var existing=LocalSynced();
              // With a recorded hash, a store that no longer matches it or an editor with unsaved
              // changes blocks the import; the throw is caught by Call and shown as status.
              if(!string.IsNullOrEmpty(state.localHash))
                {if(Hash(JsonUtility.ToJson(existing))!=state.localHash || Unsaved(existing))
                   {auto=false;state.autoFetch=false;Persist();
                    throw new IOException("Veneessä on paikallisia muutoksia. Tallenna ja lähetä ne tai vie tiedostoksi ennen hakua. Automaattihaku pysäytettiin.");}}
              // Each remote id becomes the first 32 hex characters of a hash over the collection
              // id and that id, so repeated pulls yield the same local ids and different
              // collections never share them.
              var mapped=PersonalDataTransfer.Remap(r.document,old=>Hash("portal:"+state.collectionId+":"+old)[..32]);
              controller.Store.Import(mapped,state.routeIds,state.itemIds);
              state.routeIds=mapped.routes.Select(v=>v.id).ToArray();state.itemIds=mapped.items.Select(v=>v.id).ToArray();
              // sourceJson keeps the remote document with its original ids, which PushSelected
              // later validates and uses to map ids back.
              state.revision=r.revision;state.sourceJson=JsonUtility.ToJson(r.document);workspace.ReloadPersonalItems();controller.ReloadSaved();
              // The hash is taken from what the store holds after the reload, so later edits to
              // those routes or items change it.
              state.localHash=Hash(JsonUtility.ToJson(LocalSynced()));Persist();
              status="Kokoelman versio "+r.revision+" tuotu. Reitit on tarkistettava ennen nuotitusta.";}));}
        /// <summary>
        /// Sends the tracked local copies back under their remote ids, using the revision of the
        /// last pull.
        /// </summary>
        void PushSelected()
          {try{if(string.IsNullOrEmpty(state.sourceJson)||state.revision<=0)throw new IOException("Hae kokoelma ensin tähän veneeseen.");
               var remote=PersonalDataTransfer.Validate(JsonUtility.FromJson<PersonalNavigationDocument>(state.sourceJson));
               var local=LocalSynced();
               if(Unsaved(local))throw new IOException("Tallenna ensin avoimen reitin ja omien kohteiden muutokset.");
               var reverse=new Dictionary<string,string>();
               // Rebuilds the local ids from the remote ones; a duplicate key or a local id
               // missing from this map throws and is reported as status.
               foreach(var route in remote.routes)reverse.Add(Hash("portal:"+state.collectionId+":route:"+route.id)[..32],route.id);
               foreach(var item in remote.items)reverse.Add(Hash("portal:"+state.collectionId+":item:"+item.id)[..32],item.id);
               foreach(var route in local.routes)route.id=reverse[route.id];
               // An item whose route id has no remote counterpart, or has none, is sent with an
               // empty route id.
               foreach(var item in local.items){item.id=reverse[item.id];item.routeId=item.routeId!=null&&reverse.TryGetValue(item.routeId,out var routeId)?routeId:"";}
               PersonalDataTransfer.Validate(local);
               // After a successful save, revision 0 and an empty hash make the next Pull skip the
               // local-change check and re-import the portal's version.
               StartCoroutine(Call("save",new(){id=state.collectionId,revision=state.revision,document=local},r=>{state.revision=0;state.localHash=null;Persist();
                  status="Valitun kokoelman paikalliset muutokset tallennettu portaaliin. Hae uusin versio tähän veneeseen.";}));}
           catch(Exception e){status=e.Message;}}
        /// <summary>
        /// Pulls at most once per 60 seconds of unscaled time, only when no request is running and
        /// both store and items have loaded.
        /// </summary>
        void Update(){if(auto&&!busy&&controller.StoreReady&&workspace.PersonalItemsReady&&Time.unscaledTime>=next){next=Time.unscaledTime+60;Pull();}}
        public void DrawPanel()
          {
            GUILayout.Space(12); GUILayout.Label("ASIAKASPORTAALI • OMAT REITIT JA KOHTEET");
            GUILayout.Label(status);
            if(GUILayout.Button("Avaa asiakasportaali")) Application.OpenURL("https://www.product.example/");
            // The previous GUI.enabled is restored at the end, so this panel does not disable
            // controls drawn after it.
            bool enabledBefore=GUI.enabled;GUI.enabled=enabledBefore&&!busy&&controller.StoreReady;
            if(string.IsNullOrEmpty(state.token))
              {
                GUILayout.Label("Portaalin kertakäyttöinen yhdistämiskoodi");
                code=GUILayout.PasswordField(code,'•');
                GUILayout.Label("Veneen nimi");boat=GUILayout.TextField(boat);
                // The code is cleared before the request, so it is not kept even when pairing
                // fails.
                if(GUILayout.Button("Yhdistä tämä vene portaaliin"))
                  {var one=code;code="";StartCoroutine(Call("pair",new(){code=one,label=boat},r=>{state.token=r.token;Persist();status="Vene yhdistetty. Hae kokoelmaluettelo.";}));}
              }
            else
              {
                if(GUILayout.Button("Hae kokoelmaluettelo")) List();
                foreach(var collection in collections)
                  {bool selected=state.collectionId==collection.id;
                   string kind=collection.role=="owner"?"Oma kokoelma":collection.role=="editor"?"Muokkaus":"Katselu";
                   // Clicking the selected collection just pulls; another collection pulls only if
                   // SelectCollection succeeded.
                   if(GUILayout.Button((selected?"✓ ":"")+collection.name+" • "+kind)) {if(selected || SelectCollection(collection.id))Pull();}}
                if(GUILayout.Button("Hae valitun kokoelman uusin versio")) Pull();
                bool nextAuto=GUILayout.Toggle(auto,"Hae valittu kokoelma automaattisesti verkossa (60 s)");
                if(nextAuto!=auto){auto=nextAuto;state.autoFetch=auto;Persist();next=0;}
                // Pushing needs the selected collection in the fetched list with owner or editor
                // role, so after a restart it stays disabled until the list is fetched again.
                bool canEdit=collections.Any(c=>c.id==state.collectionId&&(c.role=="owner"||c.role=="editor"));bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&canEdit;
                if(GUILayout.Button("Lähetä valitun kokoelman tallennetut muutokset portaaliin")) PushSelected();
                GUI.enabled=wasEnabled;
                if(GUILayout.Button("Lähetä tallennetut omat reitit ja kohteet uutena kokoelmana"))
                  {try{var document=All();StartCoroutine(Call("create",new(){name=boat+" • "+DateTime.Now.ToString("d.M.yyyy HH:mm"),document=document},
                      r=>{status="Omat aineistot lähetetty uutena yksityisenä kokoelmana. Jaa käyttöoikeudet portaalissa. Hae sitten kokoelmaluettelo.";}));}
                   catch(Exception e){status=e.Message;}}
                if(GUILayout.Button("Katkaise tämän veneen portaaliyhteys"))
                  {auto=false;state.autoFetch=false;
                   // The token is cleared only after the portal confirms logout; imported copies
                   // stay in the store.
                   StartCoroutine(Call("logout",new(),r=>{state.token="";Persist();status="Portaaliyhteys katkaistu. Ladatut omat kopiot säilyvät.";}));}
              }
            if(state.comments!=null&&state.comments.Length>0)
              {GUILayout.Label("PORTAALIN VIIMEISIMMÄT KOMMENTIT");
               foreach(var comment in state.comments.Take(4))GUILayout.Label(comment.name+": "+comment.text);}

            GUILayout.Label("OMAN AINEISTON SIIRTOPAKETTI • USB / MUUT SOVELLUKSET");
            file=GUILayout.TextField(file);
            GUILayout.Label("Paketin salasana (vähintään 12 merkkiä)");
            password=GUILayout.PasswordField(password,'•');
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("Vie salattu .nldata")) Export(true,false);
            if(GUILayout.Button("Vie avoin JSON")) Export(false,false);
            if(GUILayout.Button("Vie GPX")) Export(false,true);
            GUILayout.EndHorizontal();
            if(GUILayout.Button("Tuo .nldata tai JSON uusina kopioina"))
              {try{if(new FileInfo(file).Length>20*1024*1024)throw new IOException("Tiedosto ylittää kokorajan.");
                   // The file is decrypted with the password only when its extension is .nldata,
                   // ignoring case; otherwise it is read as plain JSON.
                   var imported=PersonalDataTransfer.Decode(File.ReadAllBytes(file),password,Path.GetExtension(file).Equals(".nldata",StringComparison.OrdinalIgnoreCase));
                   // Fresh GUID ids keep imported data from overwriting existing routes or items
                   // or from joining portal tracking.
                   password="";controller.Store.Import(PersonalDataTransfer.Remap(imported,_=>Guid.NewGuid().ToString("N")),null,null);
                   workspace.ReloadPersonalItems();controller.ReloadSaved();status="Omat aineistot tuotu uusina luonnoskopioina.";}
               catch(Exception e){status=e.Message;}}
            GUI.enabled=enabledBefore;
            GUILayout.Label("Portaali ei sisällä myytäviä kartta-aineistoja. Katseluoikeudella ladatut omat kopiot säilyvät myös käyttöoikeuden perumisen jälkeen.");
          }
        /// <summary>
        /// Writes every saved route and item to the entered path with its extension swapped to
        /// .gpx, .nldata or .json.
        /// </summary>
        void Export(bool encrypted,bool gpx)
          {
            try{var path=Path.ChangeExtension(file,gpx?".gpx":encrypted?".nldata":".json");
               if(File.Exists(path))throw new IOException("Tiedosto on jo olemassa. Valitse uusi nimi.");
               var document=All();
               var bytes=gpx?Encoding.UTF8.GetBytes(PersonalDataTransfer.Gpx(document)):PersonalDataTransfer.Encode(document,password,encrypted);
               // CreateNew fails if the file appeared after the existence check, so an existing
               // file is never overwritten.
               using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write))output.Write(bytes,0,bytes.Length);
               // The password is cleared only on success, and the field switches to the written
               // path.
               password="";file=path;status="Oma siirtopaketti tallennettu: "+path;
            }catch(Exception e){status=e.Message;}
          }
      }
  }
