/*
 * Handles the local retail chart licence. A signed activation file is checked against an embedded
 * RSA public key. A machine-protected key file must be bound to that exact file and device, and a
 * machine-protected clock state is advanced on each check. Catalogue lists licensed packages whose
 * chunk files are present, and Load verifies, decrypts and joins one package's chunks before
 * parsing them with PreparedChartTile.Read. Activation, download and release run in an external
 * helper process on a background task; Poll collects the result and DrawPanel shows the controls
 * and status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Selronor.Core;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Licensing
{
    /// <summary>
    /// JsonUtility maps JSON keys onto these public field names, so renaming a field changes what
    /// is read from the licence files and what is sent to the helper.
    /// </summary>
    [Serializable] sealed class Issuer { public int schema; public string mode, keyId, modulus, exponent; }
    [Serializable] sealed class SignedLicense { public string payload, signature; }
    [Serializable] sealed class LocalPackageKey { public string id, secret; }
    [Serializable] sealed class LocalPackageKeys { public string permitSha256, deviceId; public LocalPackageKey[] keys; }
    [Serializable] sealed class RetailFrame { public string horizontalDatum, projection, verticalDatum, depthUnits; public int sourceHDAT, maxRadiusMetres; public double originLat, originLon; }
    [Serializable] sealed class RetailBounds { public float minX, maxX, minZ, maxZ; }
    [Serializable] sealed class RetailChunk { public string file, sha256; public int bytes; }
    [Serializable] sealed class RetailManifest { public int schema, payloadBytes; public string id, region, version, format, payloadSha256, title; public RetailFrame frame; public RetailBounds bounds; public EncCell[] cells; public RetailChunk[] chunks; }
    [Serializable] sealed class RetailPermitPackage { public string id, region, version; public RetailManifest manifest; }
    [Serializable] sealed class RetailPermit { public int schema; public string issuer, mode, keyId, licenseId, deviceId, customer; public long issuedUtc, appUntil, updatesUntil, dataUntil, dataUseUntil, offlineUntil; public bool allFuture; public string[] regions; public RetailPermitPackage[] packages; }
    [Serializable] sealed class LicenseAction { public string action, folder, licenseKey; }
    [Serializable] sealed class LicenseResult { public bool ok; public string message; }

    public sealed class RetailChartsBridge : IDisposable
    {
        private readonly string folder, helper;
        private readonly Issuer issuer;
        /// <summary>
        /// Non-null while a helper run is pending; Start ignores new actions and DrawPanel disables
        /// the buttons until Poll clears it.
        /// </summary>
        private Task<string> request;
        /// <summary>
        /// Set inside the background task so Dispose can kill a running helper.
        /// </summary>
        private Process process;
        private bool disposed;
        private long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        /// <summary>
        /// Together with startedUtc this gives a time that advances only with the Stopwatch, so
        /// changing the wall clock after start does not move it.
        /// </summary>
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly long startedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Text of the password field; Start clears it as soon as the request JSON is built.
        /// </summary>
        private string input = "";
        private string status = "Demokäyttö: sovelluksen esittelykartta toimii ilman lisenssiä.";
        public RetailChartsBridge(string storageFolder = null)
        {
            folder = storageFolder ?? Path.Combine(Application.persistentDataPath, "RetailCharts");
            helper = Path.Combine(Application.streamingAssetsPath, "Licensing/selronor-license.exe");
            // The embedded issuer key; Permit checks its schema and mode and compares keyId with
            // the one in the permit.
            issuer = new Issuer { schema = 1, mode = "demo", keyId = "demo-70633948d5b79ace", modulus = "4JipRPpN8EuSL+XmTaw5s6kvKCJ1eDsoajVQH4NgnoSCHitDMSpDzQQGLK+p419KIpBV/aivie2pe3kpxGTkMNJfl+ovcTQmVNKFHKYjINg/bp0OF9hXr0NaPMNoCa1yhxamFgHhAzydxwHoksGVvooQt68qXNDMN5p+NOg96Y9JOk0aY1pXLPan17ToNqBTh1OY/2NvgS54M+zj7dZexCTOQZUvF67+aIQ7TsRgeBCdGAE3zKLgNMGKUTiJmO/7Vkx5AfXgi2J72w4syUvngW8D9DzW7M2jNgKGNF2DZ96PrB/pFoQ5MiHO3xNobm4hAoJz+JCu9UsI9WuhWe8L0ixhizol/NBPKrh10FBGuO3d6FFTHLgyLCgSufyfTnd13FmvifbjzSa7rUdpPf4ytFoxp6YLpMLGvDjFwE35J1H73Q7RfNWaby5d1W4iOmInLo4iyG985gp/D/KoCxZ8uG3bSklZEpSmAxdVM4y6Mj5ULNeXZDSmmNDexcpRwzeL", exponent = "AQAB" };
            Directory.CreateDirectory(folder);
        }
        private static string Hash(byte[] bytes)
        {
            // Lowercase hex with no separators, 64 characters, the same form Valid expects in
            // manifest hashes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        private static byte[] LimitedFile(string path, int max)
        {
            // Checks the size on disk before reading, so an oversized file is rejected without
            // being loaded into memory.
            if (new FileInfo(path).Length > max) throw new InvalidDataException("Lisenssitiedosto on liian suuri.");
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// Rebuilds and checks the licence from disk on every call: signature, permit fields, clock
        /// state, then the device key file. It throws CryptographicException or
        /// InvalidDataException on any mismatch and returns the permit only when all steps pass.
        /// </summary>
        private RetailPermit Permit(out LocalPackageKeys keys)
        {
            if (issuer == null || issuer.schema != 1 || issuer.mode != "demo") throw new InvalidDataException("Lisenssipalvelun luottamusavain puuttuu.");
            byte[] envelopeBytes = LimitedFile(Path.Combine(folder, "activation.json"), 16777216);
            SignedLicense envelope = JsonUtility.FromJson<SignedLicense>(Encoding.UTF8.GetString(envelopeBytes));
            byte[] payload = Convert.FromBase64String(envelope.payload);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(issuer.modulus), Exponent = Convert.FromBase64String(issuer.exponent) });
                // VerifyData with a SHA-256 OID on RSACryptoServiceProvider checks a PKCS#1 v1.5
                // signature over the raw payload bytes, before they are parsed as JSON.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new CryptographicException("Lisenssin allekirjoitus ei kelpaa.");
            }
            RetailPermit permit = JsonUtility.FromJson<RetailPermit>(Encoding.UTF8.GetString(payload));
            if (permit == null || permit.schema != 1 || permit.issuer != "SelroNor" || permit.mode != "demo" || permit.keyId != issuer.keyId
                || permit.packages == null || permit.regions == null) throw new CryptographicException("Lisenssi ei kelpaa. Uudista aktivointi.");
            // The clock check runs before the key file is opened, so an expired or mismatched
            // clock state stops the keys being decrypted.
            CheckTime(permit, envelopeBytes);
            byte[] protectedKeys = ChartEncryption.MachineLocal(LimitedFile(Path.Combine(folder, "keys.dpapi"), 16777216), false);
            try { keys = JsonUtility.FromJson<LocalPackageKeys>(Encoding.UTF8.GetString(protectedKeys)); }
            finally { Array.Clear(protectedKeys, 0, protectedKeys.Length); }
            // Binds the keys to this device and to the hash of this exact activation file, so
            // swapping in another signed activation without its matching key file fails.
            if (keys == null || keys.deviceId != permit.deviceId || keys.permitSha256 != Hash(envelopeBytes) || keys.keys == null) throw new CryptographicException("Lisenssi kuuluu eri asennukselle. Uudista aktivointi.");
            return permit;
        }
        private void CheckTime(RetailPermit permit, byte[] envelopeBytes)
        {
            // FileShare.None makes the lock file exclusive, so another opener gets an IOException
            // while this check reads and rewrites the clock state.
            using (FileStream guard = new FileStream(Path.Combine(folder, "licensing.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string path = Path.Combine(folder, "clock.dpapi");
                if (!File.Exists(path)) throw new CryptographicException("Aineiston aikasuojaus puuttuu. Uudista aktivointi verkossa.");
                byte[] state = ChartEncryption.MachineLocal(LimitedFile(path, 4096), false);
                try
                {
                    byte[] envelopeHash;
                    using (SHA256 sha = SHA256.Create()) envelopeHash = sha.ComputeHash(envelopeBytes);
                    // Expected layout is 40 bytes: an Int64 last-observed time in the first 8,
                    // then the 32-byte SHA-256 of the activation file.
                    if (state.Length != 40 || !state.Skip(8).SequenceEqual(envelopeHash)) throw new CryptographicException("Aineiston aikasuojaus on muuttunut. Uudista aktivointi verkossa.");
                    // Wall time at start plus whole elapsed seconds; for example 90,500 ms elapsed
                    // adds 90 to startedUtc.
                    long monotonicUtc = startedUtc + elapsed.ElapsedMilliseconds / 1000;
                    long observed = RetailLicenseTime.CheckClock(permit.issuedUtc, BitConverter.ToInt64(state, 0), Now(), monotonicUtc);
                    Buffer.BlockCopy(BitConverter.GetBytes(observed), 0, state, 0, 8);
                    // Writing to a uniquely named temporary file and then calling File.Replace
                    // swaps the protected state in one step, so an interrupted write leaves the
                    // old file intact.
                    string temp = path + "." + Guid.NewGuid().ToString("N") + ".new";
                    File.WriteAllBytes(temp, ChartEncryption.MachineLocal(state, true));
                    File.Replace(temp, path, null);
                    // The new observed time is saved before the date limits are checked, so it
                    // persists even when validation then throws.
                    RetailLicenseTime.Validate(permit.issuedUtc, permit.appUntil, permit.dataUseUntil, permit.offlineUntil, observed);
                }
                finally { Array.Clear(state, 0, state.Length); }
            }
        }
        public IEnumerable<ChartCatalogue> Catalogue()
        {
            // With no activation file the list is empty and the demo status stays unchanged; any
            // other failure becomes the status message.
            if (!File.Exists(Path.Combine(folder, "activation.json"))) return Array.Empty<ChartCatalogue>();
            try
            {
                RetailPermit permit = Permit(out LocalPackageKeys keys);
                List<ChartCatalogue> values = new List<ChartCatalogue>();
                foreach (RetailPermitPackage package in permit.packages)
                {
                    RetailManifest m = package.manifest;
                    // A package is listed only if its manifest passes Valid, a decryption key
                    // exists for it, and every chunk file is present in packages/<id>.
                    if (!Valid(package, permit) || !keys.keys.Any(k => k.id == package.id)) continue;
                    if (m.chunks.All(c => File.Exists(Path.Combine(folder, "packages", package.id, c.file))))
                        values.Add(new ChartCatalogue { id = "retail-" + package.id, title = m.title, cells = m.cells, minX = m.bounds.minX, maxX = m.bounds.maxX,
                            minZ = m.bounds.minZ, maxZ = m.bounds.maxZ, minY = -3000f, maxY = 1000f, retail = true });
                }
                // Shows the earlier of the app and data-use expiry, converted to local time.
                status = "Demolisenssi: " + permit.customer + " • voimassa " + DateTimeOffset.FromUnixTimeSeconds(Math.Min(permit.appUntil, permit.dataUseUntil)).ToLocalTime().ToString("d.M.yyyy") + " • " + values.Count + " ladattua pakettia.";
                return values;
            }
            catch (Exception error) { status = error.Message; return Array.Empty<ChartCatalogue>(); }
        }
        /// <summary>
        /// Accepts a package only if its manifest repeats the package's id, region and version,
        /// uses the exact format and frame constants checked here, and lists 1 to 32 chunks named
        /// 0.nlchunk, 1.nlchunk and so on in order, each with a size in range and a 64-character
        /// lowercase hex hash. The region must be in the permit unless allFuture is set.
        /// </summary>
        private static bool Valid(RetailPermitPackage p, RetailPermit permit)
        {
            RetailManifest m = p?.manifest;
            return p != null && Regex.IsMatch(p.id ?? "", "^[a-f0-9]{32}$") && m != null && m.schema == 1 && m.id == p.id
                && m.region == p.region && m.version == p.version && m.format == "NLTP1-gzip" && m.frame != null && m.frame.horizontalDatum == "WGS84"
                && m.frame.sourceHDAT == 2 && m.frame.projection == "OpenCPN-geodesic-radial-v1" && m.frame.maxRadiusMetres == 100000 && m.frame.depthUnits == "metres-positive-down" && !string.IsNullOrWhiteSpace(m.frame.verticalDatum)
                && m.bounds != null && m.cells != null && m.chunks != null && m.chunks.Length > 0 && m.chunks.Length <= 32
                && m.payloadBytes > 0 && m.payloadBytes <= 268435456 && (permit.allFuture || permit.regions.Contains(p.region))
                && m.chunks.Select((c, i) => c != null && c.file == i + ".nlchunk" && c.bytes >= 85 && c.bytes <= 16777301 && Regex.IsMatch(c.sha256 ?? "", "^[a-f0-9]{64}$")).All(ok => ok);
        }
        /// <summary>
        /// Checks the permit, reads each chunk in manifest order, checks its size and hash,
        /// decrypts it with the package secret, and appends it. The joined payload's length and
        /// hash must match the manifest, which also fixes the chunk order, before it is parsed as a
        /// tile.
        /// </summary>
        public ChartPackage Load(string catalogueId, GeoPosition frame)
        {
            RetailPermit permit = Permit(out LocalPackageKeys keys);
            // Strips the "retail-" prefix that Catalogue adds to each id.
            string id = catalogueId.Substring("retail-".Length);
            // SingleOrDefault throws if the permit lists the same id twice.
            RetailPermitPackage package = permit.packages.SingleOrDefault(v => v.id == id);
            if (!Valid(package, permit)) throw new CryptographicException("Karttapaketti ei kuulu lisenssiin.");
            RetailManifest m = package.manifest;
            // The manifest origin and, after parsing, the tile origin must both be within 1e-6
            // degrees of the current view's frame.
            if (System.Math.Abs(m.frame.originLat - frame.Latitude) > 1e-6 || System.Math.Abs(m.frame.originLon - frame.Longitude) > 1e-6)
                throw new InvalidDataException("Karttaruudun paikallinen koordinaatisto poikkeaa näkymästä. Tämä demoversio käyttää yhtä paikallista kehystä.");
            string key = keys.keys.Single(k => k.id == id).secret;
            using (MemoryStream payload = new MemoryStream())
            {
                foreach (RetailChunk chunk in m.chunks)
                {
                    byte[] encrypted = LimitedFile(Path.Combine(folder, "packages", id, chunk.file), 16777301);
                    if (encrypted.Length != chunk.bytes || Hash(encrypted) != chunk.sha256) throw new CryptographicException("Karttapaketin tarkiste ei täsmää.");
                    byte[] piece = ChartEncryption.Import(encrypted, key);
                    // The running total is capped on each piece, so an oversized chunk fails
                    // before it is written; the plaintext piece is zeroed either way.
                    try { if (payload.Length + piece.Length > m.payloadBytes) throw new InvalidDataException("Karttapaketin koko ei täsmää."); payload.Write(piece, 0, piece.Length); }
                    finally { Array.Clear(piece, 0, piece.Length); }
                }
                if (payload.Length != m.payloadBytes || Hash(payload.ToArray()) != m.payloadSha256) throw new CryptographicException("Karttapaketin järjestys tai tarkiste ei täsmää.");
                // Rewinds the buffer, because the reads start from the current position.
                payload.Position = 0;
                ChartPackage chart = PreparedChartTile.Read(payload);
                if (System.Math.Abs(chart.originLat - frame.Latitude) > 1e-6 || System.Math.Abs(chart.originLon - frame.Longitude) > 1e-6)
                    throw new InvalidDataException("Karttaruudun koordinaatisto ei täsmää.");
                // Runs the whole permit check again, including the clock update, and requires the
                // package to be still licensed with the same payload hash; a licence changed
                // during the load fails it.
                RetailPermit finalPermit = Permit(out _);
                if (!finalPermit.packages.Any(v => v.id == package.id && Valid(v, finalPermit) && v.manifest.payloadSha256 == m.payloadSha256))
                    throw new CryptographicException("Karttapaketin käyttöoikeus muuttui latauksen aikana.");
                return chart;
            }
        }
        private void Start(string action)
        {
            // Only one helper run may be pending; later calls do nothing until Poll clears the
            // request.
            if (request != null) return;
            if (!File.Exists(helper)) { status = "Lisenssin aktivointiohjelma puuttuu."; return; }
            string json = JsonUtility.ToJson(new LicenseAction { action = action, folder = folder, licenseKey = string.IsNullOrWhiteSpace(input) ? null : input.Trim() });
            // With no key entered, both JSON forms of an empty licenseKey are removed so the
            // helper receives no licenseKey member.
            if (string.IsNullOrWhiteSpace(input)) json = json.Replace(",\"licenseKey\":null", "").Replace(",\"licenseKey\":\"\"", "");
            input = "";
            status = action.StartsWith("offline-", StringComparison.Ordinal) ? "Avataan puhelinaktivoinnin ikkuna…" : "Yhdistetään demolisenssipalveluun…";
            // The helper gets one JSON line on standard input and must write a LicenseResult as
            // JSON on standard output. Its message becomes the status whether ok is true or false.
            request = Task.Run(() =>
            {
                ProcessStartInfo info = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(info))
                {
                    process = p;
                    // Closing standard input ends the helper's input after the single line.
                    p.StandardInput.WriteLine(json); p.StandardInput.Close();
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    // Standard error is drained and ignored so the helper is not blocked by a full
                    // pipe.
                    p.StandardError.ReadToEndAsync();
                    // Offline actions may wait up to one hour (3,600,000 ms), others ten minutes;
                    // on timeout the helper is killed and the task faults.
                    if (!p.WaitForExit(action.StartsWith("offline-", StringComparison.Ordinal) ? 3600000 : 600000)) { p.Kill(); throw new TimeoutException("Aktivointi aikakatkaistiin."); }
                    // After Dispose the output is not parsed and an empty message is returned.
                    if (disposed) return "";
                    LicenseResult result = JsonUtility.FromJson<LicenseResult>(output.Result);
                    if (result == null) throw new InvalidDataException("Aktivointipalvelun vastaus ei kelpaa.");
                    return result.message;
                }
            });
        }
        /// <summary>
        /// Returns true once for each finished run, after moving its message or error into status
        /// and clearing the request so new actions are allowed.
        /// </summary>
        public bool Poll()
        {
            if (request == null || !request.IsCompleted) return false;
            status = request.IsFaulted ? request.Exception.GetBaseException().Message : request.Result;
            request = null;
            process = null;
            return true;
        }
        /// <summary>
        /// Immediate-mode GUI controls, so it has to be called during OnGUI.
        /// </summary>
        public void DrawPanel()
        {
            GUILayout.Label("LISENSSI JA SUOJATUT AINEISTOT • DEMO");
            GUILayout.Label(status);
            GUILayout.Label("Sovellusavain (käsitellään vain tässä asennuksessa)");
            input = GUILayout.PasswordField(input, '•');
            bool enabled = GUI.enabled;
            // The action buttons are disabled while a helper run is pending; the previous enabled
            // state is restored so later controls are not affected.
            GUI.enabled = request == null;
            if (GUILayout.Button("Aktivoi tai uudista demolisenssi")) Start("activate");
            if (GUILayout.Button("Aktivoi tai uudista puhelimella / QR (PC ilman verkkoa)")) Start("offline-request");
            if (GUILayout.Button("Tuo puhelimella ladattu lisenssi / karttapaketti USB:ltä")) Start("offline-import");
            if (GUILayout.Button("Lataa lisenssin saatavilla olevat karttapaketit")) Start("download");
            if (GUILayout.Button("Vapauta tämän tietokoneen aktivointi")) Start("deactivate");
            GUI.enabled = enabled;
            if (GUILayout.Button("Kartta-alueiden demopalvelu")) Application.OpenURL("https://charts.example/shop/");
        }
        /// <summary>
        /// Marks the bridge disposed so a finishing run skips its output, and kills a helper that
        /// is still running. The InvalidOperationException raised when no process is associated any
        /// more is ignored.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
