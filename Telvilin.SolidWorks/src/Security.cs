/*
 * Keeps one credential per service URL in a file encrypted with Windows DPAPI for the current
 * user, using the URL's SHA-256 hash as both the entropy and the file name. Load reads and
 * validates that file or, if it is absent, creates and saves a new credential.
 */
using System; using System.IO; using System.Security.Cryptography; using System.Text; using System.Web.Script.Serialization;
namespace Telvilin.SolidWorks {
public class Credential { public string InstallationId { get; set; } public string InstallationSecret { get; set; } public string ConnectionId { get; set; } public string AccessToken { get; set; } }
public sealed class Vault {
 readonly string path; readonly byte[] entropy;
 /// <summary>
 /// The file name is the hash as 64 lowercase hex characters plus .dat, under local application
 /// data unless a directory is given.
 /// </summary>
 public Vault(string serviceUrl,string directory=null){ entropy=SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("TELVILIN.SolidWorks.v1:"+serviceUrl)); path=Path.Combine(directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TELVILIN","SolidWorks"),BitConverter.ToString(entropy).Replace("-","").ToLowerInvariant()+".dat"); }
 /// <summary>
 /// An access token is optional, but a non-empty one also needs a valid connection id. Decryption,
 /// parse and validation failures become UiException("vault"), and other errors are rethrown. A new
 /// secret is 32 random bytes in unpadded base64url, 43 characters.
 /// </summary>
 public Credential Load(){ if(File.Exists(path)){ try{ byte[] clear=ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser); Credential value=new JavaScriptSerializer().Deserialize<Credential>(Encoding.UTF8.GetString(clear)); if(!Api.ValidId(value.InstallationId)||!Api.ValidToken(value.InstallationSecret)||!string.IsNullOrEmpty(value.AccessToken)&&(!Api.ValidToken(value.AccessToken)||!Api.ValidId(value.ConnectionId))) throw new CryptographicException(); return value; }catch(Exception ex){ if(ex is CryptographicException||ex is ArgumentException||ex is InvalidOperationException) throw new UiException("vault"); throw; } } byte[] secret=new byte[32]; using(RandomNumberGenerator rng=RandomNumberGenerator.Create()) rng.GetBytes(secret); Credential created=new Credential{InstallationId=Guid.NewGuid().ToString(),InstallationSecret=Convert.ToBase64String(secret).TrimEnd('=').Replace('+','-').Replace('/','_'),ConnectionId="",AccessToken=""}; Save(created); return created; }
 /// <summary>
 /// Writing to a uniquely named temporary file first leaves the old file intact if the write fails;
 /// finally removes any leftover temporary file.
 /// </summary>
 public void Save(Credential value){ Directory.CreateDirectory(Path.GetDirectoryName(path)); byte[] encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(value)),entropy,DataProtectionScope.CurrentUser); string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{File.WriteAllBytes(temporary,encrypted);if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}} }
}
