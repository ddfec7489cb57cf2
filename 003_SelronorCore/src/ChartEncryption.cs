using System;
using System.Security.Cryptography;
using System.Text;

namespace Selronor.Core
{
 /// <summary>Sealing of chart packages and personal data: machine-local (DPAPI) and portable (password).</summary>
 public static class ChartEncryption
 {
  /// <summary>Packet: "SLNR", version 1, 16-byte salt, 16-byte IV, AES-256-CBC ciphertext, HMAC-SHA256 of all before it; 85 bytes for empty data.</summary>
  static readonly byte[] Magic = { (byte)'S', (byte)'L', (byte)'N', (byte)'R', 1 };
  const int Iterations = 100000, SaltLength = 16, IvLength = 16, MacLength = 32;
  /// <summary>Sealed for the current user of this machine.</summary>
  public static byte[] Local(byte[] data, bool protect)
  {
   return protect ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
  }
  /// <summary>
  /// Wrapped for the current user and then for the machine, peeled in reverse order; the
  /// intermediate buffer is cleared either way.
  /// </summary>
  public static byte[] MachineLocal(byte[] data, bool protect)
  {
   if (protect) { byte[] inner = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); try { return ProtectedData.Protect(inner, null, DataProtectionScope.LocalMachine); } finally { Array.Clear(inner, 0, inner.Length); } }
   byte[] outer = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine); try { return ProtectedData.Unprotect(outer, null, DataProtectionScope.CurrentUser); } finally { Array.Clear(outer, 0, outer.Length); }
  }
  /// <summary>Encrypt-then-MAC with keys derived from the password and a random salt.</summary>
  public static byte[] Export(byte[] data, string password)
  {
   if (data == null || string.IsNullOrEmpty(password)) throw new ArgumentException("Salasana ja aineisto vaaditaan.");
   byte[] salt = Random(SaltLength), iv = Random(IvLength), keys = Keys(password, salt), cipher;
   try
   {
    using (Aes aes = Aes.Create()) { aes.Key = Part(keys, 0); aes.IV = iv; using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(data, 0, data.Length); }
    byte[] packet = new byte[Magic.Length + SaltLength + IvLength + cipher.Length + MacLength];
    Buffer.BlockCopy(Magic, 0, packet, 0, Magic.Length); Buffer.BlockCopy(salt, 0, packet, Magic.Length, SaltLength); Buffer.BlockCopy(iv, 0, packet, Magic.Length + SaltLength, IvLength); Buffer.BlockCopy(cipher, 0, packet, Magic.Length + SaltLength + IvLength, cipher.Length);
    using (var hmac = new HMACSHA256(Part(keys, 32))) Buffer.BlockCopy(hmac.ComputeHash(packet, 0, packet.Length - MacLength), 0, packet, packet.Length - MacLength, MacLength);
    return packet;
   }
   finally { Array.Clear(keys, 0, keys.Length); }
  }
  /// <summary>The MAC is checked before anything is decrypted; a wrong password or any changed byte throws.</summary>
  public static byte[] Import(byte[] packet, string password)
  {
   int header = Magic.Length + SaltLength + IvLength;
   if (packet == null || password == null || packet.Length < header + 16 + MacLength || (packet.Length - header - MacLength) % 16 != 0) throw new CryptographicException("Salattu paketti on virheellinen.");
   for (int i = 0; i < Magic.Length; i++) if (packet[i] != Magic[i]) throw new CryptographicException("Salattu paketti on virheellinen.");
   byte[] salt = new byte[SaltLength]; Buffer.BlockCopy(packet, Magic.Length, salt, 0, SaltLength);
   byte[] keys = Keys(password, salt);
   try
   {
    byte[] mac; using (var hmac = new HMACSHA256(Part(keys, 32))) mac = hmac.ComputeHash(packet, 0, packet.Length - MacLength);
    int difference = 0; for (int i = 0; i < MacLength; i++) difference |= mac[i] ^ packet[packet.Length - MacLength + i];
    if (difference != 0) throw new CryptographicException("Väärä salasana tai muuttunut paketti.");
    byte[] iv = new byte[IvLength]; Buffer.BlockCopy(packet, Magic.Length + SaltLength, iv, 0, IvLength);
    using (Aes aes = Aes.Create()) { aes.Key = Part(keys, 0); aes.IV = iv; using (var decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(packet, header, packet.Length - header - MacLength); }
   }
   finally { Array.Clear(keys, 0, keys.Length); }
  }
  static byte[] Keys(string password, byte[] salt) { using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256)) return kdf.GetBytes(64); }
  static byte[] Part(byte[] keys, int offset) { byte[] part = new byte[32]; Buffer.BlockCopy(keys, offset, part, 0, 32); return part; }
  static byte[] Random(int length) { byte[] value = new byte[length]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(value); return value; }
 }
}
