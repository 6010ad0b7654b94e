/*
 * Builds fixed-format UTF-8 messages describing a release or a file inventory and checks RSA
 * signatures over them with the embedded public key. Digest yields lowercase hex SHA-256, used
 * both for file hashes and for identifying the trusted key. Callers build a message with
 * ReleaseMessage or InventoryMessage, then pass it with a base64 signature and key id to Verify,
 * which throws InvalidDataException on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
static class ReleaseTrust
{
 internal static string Digest(byte[] data)
 {
  using var m=SHA256.Create();
  // Stripping dashes from 32 hash bytes leaves 64 lowercase hex characters, the length
  // InventoryMessage requires for each value.
  return BitConverter.ToString(m.ComputeHash(data)).Replace("-","").ToLowerInvariant();
 }
 internal static byte[] ReleaseMessage(string product,string version,string hash,long size)=>Encoding.UTF8.GetBytes("BelneRio release v1\n"+product+"\n"+version+"\n"+hash+"\n"+size.ToString(CultureInfo.InvariantCulture)+"\n");
 internal static byte[] InventoryMessage(string product,string version,IDictionary<string,string> files)
 {
  if(files==null||files.Count==0||files.Count>1000)throw new InvalidDataException("Invalid signed inventory.");
  var m=new StringBuilder("BelneRio inventory v1\n"+product+"\n"+version+"\n");
  // Ordinal key order makes the signed bytes independent of dictionary enumeration order.
  foreach(var file in files.OrderBy(p=>p.Key,StringComparer.Ordinal))
  {
   // Banning separator characters in names stops one entry from posing as two.
   if(file.Key.IndexOfAny(new[]{'\0','\r','\n'})>=0||file.Value==null||file.Value.Length!=64)throw new InvalidDataException("Invalid signed file entry.");
   m.Append(file.Key).Append('\0').Append(file.Value).Append('\n');
  }
  return Encoding.UTF8.GetBytes(m.ToString());
 }
 internal static void Verify(byte[] message,string signature,string keyId)
 {
  // The key id must equal the digest of the embedded key XML.
  if(keyId!=Digest(Encoding.UTF8.GetBytes(ReleasePublicKey.Xml))||string.IsNullOrEmpty(signature)||signature.Length>2048)throw new InvalidDataException("Release signature is missing or uses an untrusted key. Current app kept.");
  using var key=new RSACryptoServiceProvider{PersistKeyInCsp=false};key.FromXmlString(ReleasePublicKey.Xml);if(!key.VerifyData(message,"SHA256",Convert.FromBase64String(signature)))throw new InvalidDataException("Release signature verification failed. Current app kept.");
 }
}
