using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Selronor.Tests
{
    /// <summary>
    /// Runs the built licence client as the app does: its launcher Licensing/selronor-license.exe,
    /// one JSON line on standard input, one JSON line out, and the exit code.
    /// </summary>
    public class LicenseClientTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "selronor-license-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        private static string Launcher()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Selronor.slnx"))) dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("Selronor.slnx not found above the test assembly.");
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            return Path.Combine(dir, "002_Selronor", "bin", configuration, "net48", "Licensing", "selronor-license.exe");
        }

        private static (int exit, bool ok, string message) Run(string line)
        {
            var info = new ProcessStartInfo(Launcher()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8 };
            using (Process p = Process.Start(info)!)
            {
                p.StandardInput.WriteLine(line); p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                Assert.True(p.WaitForExit(120000), "the licence client did not finish");
                p.WaitForExit();
                string[] lines = output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.Single(lines);
                using (JsonDocument reply = JsonDocument.Parse(lines[0]))
                    return (p.ExitCode, reply.RootElement.GetProperty("ok").GetBoolean(), reply.RootElement.GetProperty("message").GetString()!);
            }
        }

        private string Request(string action, string extra = "") => "{\"action\":\"" + action + "\",\"folder\":" + JsonSerializer.Serialize(folder) + extra + "}";

        [Fact]
        public void OfflineRequestQuietWritesTheFilesAndAQrPng()
        {
            var r = Run(Request("offline-request", ",\"quiet\":true"));
            Assert.Equal((0, true), (r.exit, r.ok));
            string offline = Path.Combine(folder, "offline");
            foreach (string file in new[] { Path.Combine(folder, "device.dpapi"), Path.Combine(offline, "pending.json"), Path.Combine(offline, "Selronor-PC.nlrequest"), Path.Combine(offline, "Aktivointilinkki.txt") })
                Assert.True(new FileInfo(file).Length > 0, file);
            string token = JsonDocument.Parse(File.ReadAllText(Path.Combine(offline, "Selronor-PC.nlrequest"))).RootElement.GetProperty("token").GetString()!;
            Assert.EndsWith("#activate=" + token, File.ReadAllText(Path.Combine(offline, "Aktivointilinkki.txt")));
            // A PNG: the 8-byte signature, then the IHDR chunk with a square, non-empty size.
            byte[] png = File.ReadAllBytes(Path.Combine(offline, "Aktivointi-QR.png"));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
            Assert.Equal("IHDR", Encoding.ASCII.GetString(png, 12, 4));
            int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            Assert.True(width >= 21 && width == height, width + "x" + height);
        }

        [Fact]
        public void OfflineImportOfAnUnsignedPermitIsRefused()
        {
            Directory.CreateDirectory(folder);
            string permit = Path.Combine(folder, "unsigned.nllicense");
            File.WriteAllText(permit, JsonSerializer.Serialize(new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"issuer\":\"SelroNor\",\"mode\":\"demo\"}")), signature = Convert.ToBase64String(new byte[384]) }));
            var r = Run(Request("offline-import", ",\"path\":" + JsonSerializer.Serialize(permit)));
            Assert.Equal((1, false, "Käyttöoikeuden allekirjoitus ei kelpaa."), r);
            Assert.False(File.Exists(Path.Combine(folder, "activation.json")));
        }

        [Theory]
        [InlineData("activate")]
        [InlineData("download")]
        [InlineData("deactivate")]
        public void OnlineActionsAreRefusedWhileTheServerIsUnreachable(string action)
        {
            var r = Run(Request(action, ",\"licenseKey\":\"DEMO-0000\""));
            Assert.Equal((1, false), (r.exit, r.ok));
            Assert.False(string.IsNullOrEmpty(r.message));
            Assert.False(File.Exists(Path.Combine(folder, "activation.json")));
            Assert.False(File.Exists(Path.Combine(folder, "license.dpapi")));
        }

        [Fact]
        public void AnUnknownActionOrAnInvalidLineIsRefused()
        {
            Assert.Equal((1, false, "Tuntematon toiminto."), Run(Request("no-such-action", ",\"licenseKey\":\"DEMO-0000\"")));
            var r = Run("not json");
            Assert.Equal((1, false), (r.exit, r.ok));
        }
    }
}
