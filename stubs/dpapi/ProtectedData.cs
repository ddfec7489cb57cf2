// Stand-in for Windows DPAPI (ProtectedData), which does not exist for .NET on Linux. It does real
// encryption (AES-256-CBC, then HMAC-SHA256 over everything) with a random key kept in a key file:
// one per user for CurrentUser, one per machine for LocalMachine. SELRONOR_DPAPI_DIR moves both
// key files into one folder (for tries and tests).
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        static readonly byte[] Magic = { (byte)'D', (byte)'P', (byte)'S', 1 };

        /// <summary>
        /// The packet built here is this stub's own layout: a tag, a scope byte, the IV, the
        /// ciphertext and a 32-byte MAC. Windows DPAPI cannot read it, and this stub cannot read
        /// blobs that Windows made.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null) throw new ArgumentNullException(nameof(userData));
            byte[] key = Key(scope);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Slice(key, 0, 32); aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
                byte[] packet = new byte[Magic.Length + 1 + 16 + cipher.Length + 32];
                Buffer.BlockCopy(Magic, 0, packet, 0, Magic.Length);
                packet[Magic.Length] = (byte)scope;
                Buffer.BlockCopy(aes.IV, 0, packet, Magic.Length + 1, 16);
                Buffer.BlockCopy(cipher, 0, packet, Magic.Length + 17, cipher.Length);
                byte[] mac = Mac(key, packet, packet.Length - 32, optionalEntropy);
                Buffer.BlockCopy(mac, 0, packet, packet.Length - 32, 32);
                return packet;
            }
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
            int header = Magic.Length + 17;
            if (encryptedData.Length < header + 16 + 32 || (encryptedData.Length - header - 32) % 16 != 0 || encryptedData[Magic.Length] != (byte)scope)
                throw new CryptographicException("The data is invalid.");
            for (int i = 0; i < Magic.Length; i++) if (encryptedData[i] != Magic[i]) throw new CryptographicException("The data is invalid.");
            byte[] key = Key(scope);
            byte[] mac = Mac(key, encryptedData, encryptedData.Length - 32, optionalEntropy);
            int difference = 0;
            for (int i = 0; i < 32; i++) difference |= mac[i] ^ encryptedData[encryptedData.Length - 32 + i];
            if (difference != 0) throw new CryptographicException("The data is invalid.");
            using (Aes aes = Aes.Create())
            {
                aes.Key = Slice(key, 0, 32); aes.IV = Slice(encryptedData, Magic.Length + 1, 16);
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(encryptedData, header, encryptedData.Length - header - 32);
            }
        }

        static byte[] Mac(byte[] key, byte[] data, int count, byte[] entropy)
        {
            using (var hmac = new HMACSHA256(Slice(key, 32, 32)))
            {
                hmac.TransformBlock(data, 0, count, null, 0);
                byte[] extra = entropy ?? Array.Empty<byte>();
                hmac.TransformFinalBlock(extra, 0, extra.Length);
                return hmac.Hash;
            }
        }

        static byte[] Slice(byte[] data, int offset, int count) { byte[] part = new byte[count]; Buffer.BlockCopy(data, offset, part, 0, count); return part; }

        static readonly object Gate = new object();

        /// <summary>Reads the scope's 64-byte key (32 to encrypt, 32 to authenticate), making it on first use.</summary>
        static byte[] Key(DataProtectionScope scope)
        {
            string folder = Environment.GetEnvironmentVariable("SELRONOR_DPAPI_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.CurrentUser ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "selronor-dpapi");
            string path = Path.Combine(folder, scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
            lock (Gate)
            {
                // The keys sit in plain files under the application data folders. Windows DPAPI
                // keeps no such file and instead derives its keys from the user's logon secret or
                // the machine's credentials.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(folder);
                    byte[] fresh = new byte[64];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(fresh);
                    string temp = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(temp, fresh);
                    // Another process may have made the key first; its key wins.
                    try { File.Move(temp, path); } catch (IOException) { File.Delete(temp); }
                }
                byte[] key = File.ReadAllBytes(path);
                if (key.Length != 64) throw new CryptographicException("The data protection key is damaged.");
                return key;
            }
        }
    }
}
