/*
 * Runs as a one-shot helper that reads a single JSON command from standard input, performs a
 * licensing action for an install folder, and writes a JSON result with ok and message. Online
 * actions sign requests with a per-install RSA key, check server-signed permits against an
 * embedded public key, and save package keys, a clock record and the permit under double DPAPI
 * protection. Offline actions write a signed request token as files and a QR code, then import a
 * permit or ZIP brought back from the portal. An exclusive lock file in the folder is held while
 * the folder is being changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Selronor.Core;
namespace Selronor.Distribution {
  /// <summary>
  /// The static fields are set in Main before any action runs. folder is the full install path,
  /// code is the license key (left null for offline actions), device is the install's signing key,
  /// and installationLock is the open lock file or null when released.
  /// </summary>
  internal static class LicenseClient { private static string folder, code; private static RSACryptoServiceProvider device; private static FileStream installationLock;
    /// <summary>
    /// The JSON length limit matches the 16 MiB cap used when reading responses and permit files.
    /// </summary>
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16777216,RecursionLimit=80};
    /// <summary>
    /// These casts throw on a missing key or a value of the wrong JSON type, so malformed documents
    /// end as errors rather than defaults.
    /// </summary>
    private static Dictionary<string,object> Map(object value){return (Dictionary<string,object>)value;} private static string Text(Dictionary<string,object> m,string key){return (string)m[key];} private static long Number(Dictionary<string,object> m,string key){return Convert.ToInt64(m[key]);}
    /// <summary>
    /// Hash returns 64 lowercase hex characters. Permit hashes, device ids and chunk checksums are
    /// all compared in this form.
    /// </summary>
    private static string Hash(byte[] value){using(SHA256 h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(value)).Replace("-","").ToLowerInvariant();}} private static byte[] Utf(string value){return Encoding.UTF8.GetBytes(value);}
    /// <summary>
    /// Data is wrapped for the current user first and the machine second, and Unprotect removes the
    /// layers in reverse. Reading it back therefore needs the same user on the same machine. The
    /// intermediate buffer is zeroed in both directions.
    /// </summary>
    private static byte[] Protect(byte[] value){byte[] inner=ProtectedData.Protect(value,null,DataProtectionScope.CurrentUser);try{return ProtectedData.Protect(inner,null,DataProtectionScope.LocalMachine);}finally{Array.Clear(inner,0,inner.Length);}} private static byte[] Unprotect(byte[] value){byte[] outer=ProtectedData.Unprotect(value,null,DataProtectionScope.LocalMachine);try{return ProtectedData.Unprotect(outer,null,DataProtectionScope.CurrentUser);}finally{Array.Clear(outer,0,outer.Length);}}
    /// <summary>
    /// Writes to a uniquely named sibling file first, then swaps it in with File.Replace or
    /// File.Move, so readers see either the old content or the full new content.
    /// </summary>
    private static void Atomic(string path,byte[] value){string next=path+"."+Guid.NewGuid().ToString("N")+".new";File.WriteAllBytes(next,value);if(File.Exists(path))File.Replace(next,path,null);else File.Move(next,path);}
    /// <summary>
    /// Copies in 64 KiB reads and throws as soon as the total would exceed max. Input of exactly
    /// max bytes is accepted. With max 32768, a 40000-byte stream fails on the read that crosses
    /// the limit.
    /// </summary>
    private static byte[] ReadLimited(Stream input,int max){using(MemoryStream output=new MemoryStream()){byte[] b=new byte[65536];int n;while((n=input.Read(b,0,b.Length))>0){if(output.Length+n>max)throw new InvalidDataException("Palvelun vastaus ylittää kokorajan.");output.Write(b,0,n);}return output.ToArray();}}
    /// <summary>
    /// Every call is a JSON POST with redirects disabled and 30-second timeouts. Binary chunk
    /// replies may be up to 16777301 bytes, which is 85 above the 16 MiB JSON cap.
    /// </summary>
    private static object Request(string name,object value,bool binary){var r=(HttpWebRequest)WebRequest.Create("https://manage.mapshop.example/selronor/shop/api/"+name);r.Method="POST";r.ContentType="application/json";r.AllowAutoRedirect=false;r.Timeout=30000;r.ReadWriteTimeout=30000;byte[] body=Utf(Json.Serialize(value));r.ContentLength=body.Length;using(Stream s=r.GetRequestStream())s.Write(body,0,body.Length);
      // The binary flag picks the result type: raw bytes for chunks, or the deserialized JSON
      // object otherwise.
      try{using(WebResponse response=r.GetResponse())using(Stream s=response.GetResponseStream()){byte[] data=ReadLimited(s,binary?16777301:16777216);return binary?(object)data:Json.DeserializeObject(Encoding.UTF8.GetString(data));}}
      catch(WebException e){if(e.Response!=null)using(Stream s=e.Response.GetResponseStream()){var m=Map(Json.DeserializeObject(Encoding.UTF8.GetString(ReadLimited(s,32768))));throw new InvalidOperationException(Text(m,"error"));}throw;}
    }
    /// <summary>
    /// Sends the public half of the device key as base64 fields. The server uses these to check
    /// Proof signatures.
    /// </summary>
    private static Dictionary<string,object> DevicePublic(){var p=device.ExportParameters(false);return new Dictionary<string,object>{{"modulus",Convert.ToBase64String(p.Modulus)},{"exponent",Convert.ToBase64String(p.Exponent)}};}
    /// <summary>
    /// The device id is the SHA-256 hex of the modulus bytes followed by the exponent bytes. Verify
    /// compares it with the permit's deviceId, which ties a permit to this key.
    /// </summary>
    private static string DeviceId(){var p=device.ExportParameters(false);byte[] all=new byte[p.Modulus.Length+p.Exponent.Length];Buffer.BlockCopy(p.Modulus,0,all,0,p.Modulus.Length);Buffer.BlockCopy(p.Exponent,0,all,p.Modulus.Length,p.Exponent.Length);return Hash(all);}
    /// <summary>
    /// Each call fetches a new nonce from the challenge endpoint, so every signed request costs two
    /// round trips. Extra keys are merged in with Add, which throws if one repeats a built-in
    /// field. The exact signed bytes are sent as base64, so the server checks the same bytes that
    /// were signed.
    /// </summary>
    private static object Proof(string purpose,Dictionary<string,object> extra){var ch=Map(Request("challenge",new Dictionary<string,object>(),false));var m=new Dictionary<string,object>{{"purpose",purpose},{"nonce",ch["nonce"]},{"licenseKey",code},{"device",DevicePublic()}};if(extra!=null)foreach(var x in extra)m.Add(x.Key,x.Value);byte[] payload=Utf(Json.Serialize(m));return new Dictionary<string,object>{{"payload",Convert.ToBase64String(payload)},{"signature",Convert.ToBase64String(device.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))}};}
    /// <summary>
    /// Returns the parsed payload only after the signature and the binding checks pass. Every
    /// permit read, whether fresh, stored or imported, goes through here.
    /// </summary>
    private static Dictionary<string,object> Verify(Dictionary<string,object> envelope){
      byte[] payload=Convert.FromBase64String(Text(envelope,"payload"));
      // The signature is checked against a fixed embedded public key with exponent 65537, before
      // any payload field is read.
      using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(){PersistKeyInCsp=false}){rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String("4JipRPpN8EuSL+XmTaw5s6kvKCJ1eDsoajVQH4NgnoSCHitDMSpDzQQGLK+p419KIpBV/aivie2pe3kpxGTkMNJfl+ovcTQmVNKFHKYjINg/bp0OF9hXr0NaPMNoCa1yhxamFgHhAzydxwHoksGVvooQt68qXNDMN5p+NOg96Y9JOk0aY1pXLPan17ToNqBTh1OY/2NvgS54M+zj7dZexCTOQZUvF67+aIQ7TsRgeBCdGAE3zKLgNMGKUTiJmO/7Vkx5AfXgi2J72w4syUvngW8D9DzW7M2jNgKGNF2DZ96PrB/pFoQ5MiHO3xNobm4hAoJz+JCu9UsI9WuhWe8L0ixhizol/NBPKrh10FBGuO3d6FFTHLgyLCgSufyfTnd13FmvifbjzSa7rUdpPf4ytFoxp6YLpMLGvDjFwE35J1H73Q7RfNWaby5d1W4iOmInLo4iyG985gp/D/KoCxZ8uG3bSklZEpSmAxdVM4y6Mj5ULNeXZDSmmNDexcpRwzeL"),Exponent=new byte[]{1,0,1}});if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(Text(envelope,"signature"))))throw new CryptographicException("Käyttöoikeuden allekirjoitus ei kelpaa.");}
      // The fixed issuer, mode and keyId values and the device id must all match. The time limits
      // are then passed to RetailLicenseTime.Validate together with the current Unix time.
      var p=Map(Json.DeserializeObject(Encoding.UTF8.GetString(payload)));long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();if(Text(p,"issuer")!="SelroNor"||Text(p,"mode")!="demo"||Text(p,"keyId")!="demo-70633948d5b79ace"||Text(p,"deviceId")!=DeviceId())throw new CryptographicException("Käyttöoikeus ei kelpaa tälle asennukselle.");RetailLicenseTime.Validate(Number(p,"issuedUtc"),Number(p,"appUntil"),Number(p,"dataUseUntil"),Number(p,"offlineUntil"),now);
      return p;
    }
    /// <summary>
    /// The license key is saved only after StorePermit succeeds, so a rejected activation leaves no
    /// stored key.
    /// </summary>
    private static void Activate(){StorePermit(Map(Request("activate",Proof("activate",null),false)));Atomic(Path.Combine(folder,"license.dpapi"),Protect(Utf(code)));}
    /// <summary>
    /// Writes keys.dpapi, then clock.dpapi, then activation.json. The permit file is replaced last,
    /// after its keys and clock record exist.
    /// </summary>
    private static void StorePermit(Dictionary<string,object> envelope){
      // Each package's wrappedKey is decrypted with the device private key using OAEP-SHA256,
      // which is copied into RSACng for this purpose. The resulting secret is kept as an ASCII
      // string.
      var p=Verify(envelope);List<object> keys=new List<object>();using(RSACng rsa=new RSACng()){rsa.ImportParameters(device.ExportParameters(true));foreach(object value in(object[])p["packages"]){var k=Map(value);string secret=Encoding.ASCII.GetString(rsa.Decrypt(Convert.FromBase64String(Text(k,"wrappedKey")),RSAEncryptionPadding.OaepSHA256));keys.Add(new Dictionary<string,object>{{"id",Text(k,"id")},{"secret",secret}});}}
      // The stored keys carry the permit hash and device id alongside the secrets.
      var licenseKeys=new Dictionary<string,object>{{"permitSha256",Hash(Utf(Json.Serialize(envelope)))},{"deviceId",DeviceId()},{"keys",keys}}; Atomic(Path.Combine(folder,"keys.dpapi"),Protect(Utf(Json.Serialize(licenseKeys))));
      // The clock record keeps the largest of the permit's issuedUtc, the current time and any
      // earlier stored value, so it never moves backwards. For example, issuedUtc 1000, now 900
      // and stored 1200 give 1200. The 40-byte layout is an 8-byte time followed by a 32-byte
      // SHA-256 of the serialized permit. A stored record of any other length is ignored here.
      long issued=Math.Max(Number(p,"issuedUtc"),DateTimeOffset.UtcNow.ToUnixTimeSeconds());string clockFile=Path.Combine(folder,"clock.dpapi");if(File.Exists(clockFile)){byte[] old=Unprotect(File.ReadAllBytes(clockFile));try{if(old.Length==40)issued=Math.Max(issued,BitConverter.ToInt64(old,0));}finally{Array.Clear(old,0,old.Length);}}byte[] clock=new byte[40];Buffer.BlockCopy(BitConverter.GetBytes(issued),0,clock,0,8);using(var sha=SHA256.Create())Buffer.BlockCopy(sha.ComputeHash(Utf(Json.Serialize(envelope))),0,clock,8,32);Atomic(clockFile,Protect(clock));Array.Clear(clock,0,clock.Length);Atomic(Path.Combine(folder,"activation.json"),Utf(Json.Serialize(envelope)));}
    /// <summary>
    /// Produces base64url without padding, so the token can be placed in a URL fragment.
    /// </summary>
    private static string Url64(byte[] data){return Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');}
    private static string OfflineFolder{get{return Path.Combine(folder,"offline");}}
    /// <summary>
    /// A pending token is reused when its createdUtc falls within the last 604800 seconds (seven
    /// days) and is not in the future. Otherwise a new token is built as NL1.time.id.modulus and
    /// signed with the device key, which keeps the id that ReadPermit later matches. The link text,
    /// .nlrequest file and QR PNG (low error correction, scale 6) are rewritten on every call.
    /// Inside the QR block, the local code shadows the static field.
    /// </summary>
    private static string CreateOffline(){Directory.CreateDirectory(OfflineFolder);string requestFile=Path.Combine(OfflineFolder,"pending.json");string token=null;if(File.Exists(requestFile)){var saved=Map(Json.DeserializeObject(File.ReadAllText(requestFile,Encoding.UTF8)));if(Number(saved,"createdUtc")>DateTimeOffset.UtcNow.ToUnixTimeSeconds()-604800&&Number(saved,"createdUtc")<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())token=Text(saved,"token");}if(token==null){string id=Guid.NewGuid().ToString("N");long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();string signed="NL1."+now+"."+id+"."+Url64(device.ExportParameters(false).Modulus);token=signed+"."+Url64(device.SignData(Utf(signed),CryptoConfig.MapNameToOID("SHA256")));Atomic(requestFile,Utf(Json.Serialize(new{createdUtc=now,requestId=id,token=token})));}string url="https://www.mapshop.example/selronor/portal/#activate="+token;Atomic(Path.Combine(OfflineFolder,"Selronor-PC.nlrequest"),Utf(Json.Serialize(new{v=1,token=token})));Atomic(Path.Combine(OfflineFolder,"Aktivointilinkki.txt"),Utf(url));using(var generator=new QRCoder.QRCodeGenerator())using(var data=generator.CreateQrCode(url,QRCoder.QRCodeGenerator.ECCLevel.L))using(var code=new QRCoder.PngByteQRCode(data))Atomic(Path.Combine(OfflineFolder,"Aktivointi-QR.png"),code.GetGraphic(6));return url;}
    /// <summary>
    /// Returns the raw envelope, not the payload. The permit must carry an offlineRequestId equal
    /// to the requestId in pending.json, so only an answer to this machine's open request is
    /// accepted.
    /// </summary>
    private static Dictionary<string,object> ReadPermit(byte[] data){if(data.Length>16777216)throw new InvalidDataException("Lisenssitiedosto on liian suuri.");var m=Map(Json.DeserializeObject(Encoding.UTF8.GetString(data)));var p=Verify(m);var pendingFile=Path.Combine(OfflineFolder,"pending.json");if(!File.Exists(pendingFile))throw new InvalidDataException("Luo tällä PC:llä ensin puhelinaktivoinnin pyyntö.");var pending=Map(Json.DeserializeObject(File.ReadAllText(pendingFile,Encoding.UTF8)));if(!p.ContainsKey("offlineRequestId")||Text(p,"offlineRequestId")!=Text(pending,"requestId"))throw new CryptographicException("Lisenssi ei vastaa tämän tietokoneen odottavaa pyyntöä.");
      // When a clock record exists it must be exactly 40 bytes. CheckClock then receives the
      // smaller of issuedUtc and the stored time, the stored time, the current time, and zero.
      string clockFile=Path.Combine(folder,"clock.dpapi");if(File.Exists(clockFile)){byte[] c=Unprotect(File.ReadAllBytes(clockFile));try{if(c.Length!=40)throw new CryptographicException("Aikasuojaus ei kelpaa.");RetailLicenseTime.CheckClock(Math.Min(Number(p,"issuedUtc"),BitConverter.ToInt64(c,0)),BitConverter.ToInt64(c,0),DateTimeOffset.UtcNow.ToUnixTimeSeconds(),0);}finally{Array.Clear(c,0,c.Length);}}
      return m;}
    /// <summary>
    /// Takes the lock only when no lock is held, as on the window and dialog paths where Main has
    /// released it. Only a lock taken here is released here.
    /// </summary>
    private static void ImportOffline(string path){bool onlyWhileShowingQr=installationLock==null;if(onlyWhileShowingQr)installationLock=new FileStream(Path.Combine(folder,"licensing.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);try{ImportOfflineLocked(path);}finally{if(onlyWhileShowingQr){installationLock.Dispose();installationLock=null;}}}
    /// <summary>
    /// For a ZIP, the permit entry is read and checked first. The package manifests from its
    /// verified payload then decide which other entries may exist.
    /// </summary>
    private static void ImportOfflineLocked(string path){Dictionary<string,object> m;if(Path.GetExtension(path).Equals(".zip",StringComparison.OrdinalIgnoreCase)){using(ZipArchive archive=ZipFile.OpenRead(path)){ZipArchiveEntry licenseEntry=archive.GetEntry("activation.nllicense");if(licenseEntry==null)throw new InvalidDataException("ZIP-paketista puuttuu activation.nllicense.");using(Stream s=licenseEntry.Open())m=ReadPermit(ReadLimited(s,16777216));var p=Verify(m);var expected=new HashSet<string>(StringComparer.Ordinal){"activation.nllicense"};long total=0;
      // Package ids must be 32 lowercase hex characters. Each chunk must be named index.nlchunk,
      // be between 85 and 16777301 bytes, have a matching entry length and SHA-256, and keep the
      // running total at or below 512 MiB.
      foreach(object item in(object[])p["packages"]){var pkg=Map(item);string id=Text(pkg,"id");if(!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidDataException("Virheellinen paketti.");var manifest=Map(pkg["manifest"]);object[] chunks=(object[])manifest["chunks"];if(chunks.Length<1||chunks.Length>32||Text(manifest,"id")!=id)throw new InvalidDataException("Virheellinen aineistoluettelo.");for(int i=0;i<chunks.Length;i++){var chunk=Map(chunks[i]);string name=i+".nlchunk",entryName="packages/"+id+"/"+name;if(Text(chunk,"file")!=name||Number(chunk,"bytes")<85||Number(chunk,"bytes")>16777301)throw new InvalidDataException("Virheellinen aineistolohko.");var chunkEntry=archive.GetEntry(entryName);if(chunkEntry==null||chunkEntry.Length!=Number(chunk,"bytes"))throw new InvalidDataException("Karttapaketti jäi kesken.");total+=chunkEntry.Length;if(total>536870912L)throw new InvalidDataException("Karttapaketti on liian suuri.");expected.Add(entryName);using(Stream s=chunkEntry.Open()){byte[] data=ReadLimited(s,16777301);if(Hash(data)!=Text(chunk,"sha256"))throw new CryptographicException("Karttapaketin tarkiste ei täsmää.");}}}
      // A duplicate entry name counts twice in Entries but once in the set, so this check rejects
      // duplicates as well as extras.
      if(archive.Entries.Count!=expected.Count)throw new InvalidDataException("ZIP-paketissa on ylimääräisiä tai toistuvia tiedostoja.");
      // Only names from the expected set are written, and all of them are built from checked ids
      // and indices, under folder/packages/id. Chunk data is read a second time here to be copied.
      foreach(ZipArchiveEntry entry in archive.Entries){if(!expected.Contains(entry.FullName))throw new InvalidDataException("ZIP-paketin polku ei kelpaa.");if(entry.FullName=="activation.nllicense")continue;string destination=Path.Combine(folder,entry.FullName.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(destination));using(Stream s=entry.Open())Atomic(destination,ReadLimited(s,16777301));}}}else{using(var file=File.OpenRead(path))m=ReadPermit(ReadLimited(file,16777216));}
      // StorePermit runs only after every chunk has been checked, so a bad package leaves the
      // stored permit unchanged.
      StorePermit(m);
      // The receipt is signed with the device key so the portal can link it to the request.
      // Deleting pending.json means a second import fails in ReadPermit until a new request is
      // created.
      var received=Verify(m);byte[] receipt=Utf(Json.Serialize(new{type="offline-installed",requestId=Text(received,"offlineRequestId"),permitSha256=Hash(Utf(Json.Serialize(m)))}));Atomic(Path.Combine(OfflineFolder,"Asennuskuittaus.nlreceipt"),Utf(Json.Serialize(new{receipt=Convert.ToBase64String(receipt),signature=Convert.ToBase64String(device.SignData(receipt,CryptoConfig.MapNameToOID("SHA256")))})));File.Delete(Path.Combine(OfflineFolder,"pending.json"));}
    /// <summary>
    /// Import errors propagate to the caller. The success message is shown only after ImportOffline
    /// returns.
    /// </summary>
    private static void ChooseOffline(){using(OpenFileDialog dialog=new OpenFileDialog(){Title="Tuo puhelimella ladattu lisenssi tai karttapaketti",Filter="SelroNor offline-paketti|*.nllicense;*.zip",CheckFileExists=true})if(dialog.ShowDialog()==DialogResult.OK){ImportOffline(dialog.FileName);MessageBox.Show("Lisenssi asennettu. Asennuskuittaus.nlreceipt-tiedoston voit palauttaa portaaliin USB:n kautta.","SelroNor");}}
    /// <summary>
    /// Loads the QR PNG that CreateOffline wrote, so CreateOffline must run first. Image.FromFile
    /// holds the file open until the image is disposed after the dialog closes. Errors from the
    /// import button are shown in a message box, leaving the window open.
    /// </summary>
    private static void ShowOffline(string url){Application.EnableVisualStyles();using(Form form=new Form(){Text="SelroNor · aktivoi puhelimella",Width=660,Height=850,StartPosition=FormStartPosition.CenterScreen,BackColor=System.Drawing.Color.White,AutoScroll=true}){var steps=new Label{Left=24,Top=18,Width=600,Height=75,Text="1. Skannaa QR puhelimella ja kirjaudu portaaliin.\n2. Valitse lisenssi ja lataa aktivointitiedosto.\n3. Siirrä tiedosto USB:llä tälle PC:lle ja tuo se alla.",Font=new System.Drawing.Font("Segoe UI",11)};var image=new PictureBox{Left=24,Top=100,Width=590,Height=590,SizeMode=PictureBoxSizeMode.Zoom};image.Image=System.Drawing.Image.FromFile(Path.Combine(OfflineFolder,"Aktivointi-QR.png"));var import=new Button{Left=24,Top=705,Width=285,Height=42,Text="Tuo lisenssi / karttapaketti USB:ltä"};import.Click+=delegate{try{ChooseOffline();}catch(Exception e){MessageBox.Show(e.Message,"SelroNor");}};var open=new Button{Left=325,Top=705,Width=285,Height=42,Text="Avaa siirrettävät tiedostot"};open.Click+=delegate{Process.Start("explorer.exe",OfflineFolder);};var hint=new Label{Left=24,Top=760,Width=590,Height=55,Text="QR ja .nlrequest sisältävät vain julkisen pyynnön. Lisenssi toimii vain tällä PC:llä. Jos et voi skannata, siirrä .nlrequest portaaliin USB:llä."};form.Controls.AddRange(new Control[]{steps,image,import,open,hint});try{form.ShowDialog();}finally{image.Image.Dispose();}
    }}
    /// <summary>
    /// Activates first, so each download starts from a newly stored permit. A chunk already on disk
    /// with the right length and hash is skipped, which lets an interrupted download resume. Each
    /// remaining chunk is requested with a proof naming the package and index, then checked for
    /// size and hash before the atomic write.
    /// </summary>
    private static void Download(){Activate();var envelope=Map(Json.DeserializeObject(File.ReadAllText(Path.Combine(folder,"activation.json"))));var p=Verify(envelope);foreach(object value in (object[])p["packages"]){var pkg=Map(value);string id=Text(pkg,"id");if(!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidDataException("Virheellinen karttapaketti.");var manifest=Map(pkg["manifest"]);object[] chunks=(object[])manifest["chunks"];if(chunks.Length<1||chunks.Length>32||Text(manifest,"id")!=id)throw new InvalidDataException("Virheellinen aineistoluettelo.");string dir=Path.Combine(folder,"packages",id);Directory.CreateDirectory(dir);for(int index=0;index<chunks.Length;index++){var chunk=Map(chunks[index]);string name=index+".nlchunk";if(Text(chunk,"file")!=name||Number(chunk,"bytes")<85||Number(chunk,"bytes")>16777301)throw new InvalidDataException("Virheellinen aineistolohko.");string destination=Path.Combine(dir,name);string hash=Text(chunk,"sha256");if(File.Exists(destination)&&new FileInfo(destination).Length==Number(chunk,"bytes")&&Hash(File.ReadAllBytes(destination))==hash)continue;byte[] data=(byte[])Request("chunk",Proof("download",new Dictionary<string,object>{{"packageId",id},{"chunk",index}}),true);if(data.Length!=Number(chunk,"bytes")||Hash(data)!=hash)throw new CryptographicException("Aineistolohkon tarkiste ei täsmää.");Atomic(destination,data);}}}
    /// <summary>
    /// Input is one line of at most 32768 characters. The FileShare.None lock makes a second
    /// process on the same folder fail to start an action. The device key is created and stored on
    /// first use, and loaded from device.dpapi afterwards. The offline actions without a path
    /// release the lock before opening UI, so ImportOffline can take it again. The exit code is 0
    /// on success and 1 on any exception, whose message is written as the JSON result.
    /// </summary>
    [STAThread]static int Main(){try{Console.InputEncoding=new UTF8Encoding(false);Console.OutputEncoding=new UTF8Encoding(false);ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var input=Console.ReadLine();if(input==null||input.Length>32768)throw new ArgumentException("Virheellinen lisenssipyyntö.");var request=Map(Json.DeserializeObject(input));folder=Path.GetFullPath(Text(request,"folder"));Directory.CreateDirectory(folder);installationLock=new FileStream(Path.Combine(folder,"licensing.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);device=new RSACryptoServiceProvider(3072);device.PersistKeyInCsp=false;string key=Path.Combine(folder,"device.dpapi");if(File.Exists(key))device.ImportCspBlob(Unprotect(File.ReadAllBytes(key)));else Atomic(key,Protect(device.ExportCspBlob(true)));string action=Text(request,"action");if(!action.StartsWith("offline-",StringComparison.Ordinal))code=request.ContainsKey("licenseKey")?Text(request,"licenseKey"):Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(Path.Combine(folder,"license.dpapi"))));if(action=="offline-request"){string offlineUrl=CreateOffline();installationLock.Dispose();installationLock=null;if(!request.ContainsKey("quiet")||!(bool)request["quiet"])ShowOffline(offlineUrl);}else if(action=="offline-import"){if(request.ContainsKey("path"))ImportOffline(Text(request,"path"));else{installationLock.Dispose();installationLock=null;ChooseOffline();}}else if(action=="activate")Activate();else if(action=="download")Download();else if(action=="deactivate"){Request("deactivate",Proof("deactivate",null),false);File.Delete(Path.Combine(folder,"activation.json"));File.Delete(Path.Combine(folder,"keys.dpapi"));}else throw new ArgumentException("Tuntematon toiminto.");Console.WriteLine(Json.Serialize(new{ok=true,message=action.StartsWith("offline-",StringComparison.Ordinal)?"Puhelinaktivointi: tiedostot käsitelty. QR-pyyntö ja asennuskuittaus ovat offline-hakemistossa.":action=="download"?"Lisenssin saatavilla olevat karttapaketit ladattu.":action=="deactivate"?"Asennus vapautettu.":"Demolisenssi aktivoitu."}));return 0;}catch(Exception e){Console.WriteLine(Json.Serialize(new{ok=false,message=e.Message}));return 1;}finally{if(device!=null)device.Dispose();if(installationLock!=null)installationLock.Dispose();}}}
}
