/*
 * Accepts a serial of the form "BRARIVO-payload.signature", both parts base64url. The signature
 * must be a valid ECDSA SHA-256 signature over the raw payload bytes under the embedded public
 * key, and only then is the payload read as JSON and checked for product, edition, version and
 * licence id.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Brarivo.Core;
public sealed record LicensePayload(string Product,string Edition,string LicenseId,int Version);
public static class LicenseValidator
{
 const string PublicKey="-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMaB7oghLIP4G3nOzHSgiVD1dnUVl\nb4/Xf7RVJDCpQkxi6jI5uVhAxUPM1e5oe0kc6+4+cOhaR06ZvyjsmmhFTQ==\n-----END PUBLIC KEY-----";
 /// <summary>
 /// Sizes are bounded before any crypto runs. Payload is assigned only on full success, and the
 /// listed decode, JSON and key errors return false instead of throwing.
 /// </summary>
 public static bool TryValidate(string serial,out LicensePayload? payload)
 {payload=null;try
  {if(serial.Length>1024||!serial.StartsWith("BRARIVO-",StringComparison.Ordinal))return false;var parts=serial[8..].Split('.');if(parts.Length!=2)return false;var json=Convert.FromBase64String(Unbase64Url(parts[0]));var signature=Convert.FromBase64String(Unbase64Url(parts[1]));if(json.Length>512||signature.Length!=64)return false;using var key=ECDsa.Create();key.ImportFromPem(PublicKey);if(!key.VerifyData(json,signature,HashAlgorithmName.SHA256))return false;
   var p=JsonSerializer.Deserialize<LicensePayload>(json);if(p is null||p.Product!="Brarivo"||p.Edition!="Pro"||p.Version!=1||string.IsNullOrWhiteSpace(p.LicenseId)||p.LicenseId.Length>80)return false;payload=p;return true;}
  catch(Exception ex) when(ex is FormatException or JsonException or CryptographicException or ArgumentException){return false;}
 }
 /// <summary>
 /// Restores the standard alphabet and padding: a length of 6 gets (4-2)%4 = 2 '=' characters, and
 /// a length of 8 gets none.
 /// </summary>
 static string Unbase64Url(string value)=>value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4);
 public static string Base64Url(byte[] value)=>Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');
}
