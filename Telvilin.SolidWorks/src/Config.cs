/*
 * Reads config.json from the assembly's folder, normalizes the service URL, checks the portal URL
 * and keeps the timeout within range. ApiUrl then builds on the normalized service URL, which no
 * longer ends in a slash.
 */
using System.IO; using System.Web.Script.Serialization;
namespace Telvilin.SolidWorks {
public class Config { public string ServiceUrl { get; set; } public string PortalUrl { get; set; } public bool AllowLocalHttp { get; set; } public int TimeoutSeconds { get; set; } public string Profile { get; set; } public string Language { get; set; }
 /// <summary>
 /// PortalUrl is checked, not reassigned, so an invalid value throws but the stored string keeps
 /// its original form. Timeout must be within 1 to 300 seconds.
 /// </summary>
 public static Config Load(){ string path = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "config.json"); var value=new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(path)); value.ServiceUrl=Normalize(value.ServiceUrl,value.AllowLocalHttp); Normalize(value.PortalUrl,value.AllowLocalHttp); if(value.TimeoutSeconds<1||value.TimeoutSeconds>300) throw new UiException("timeout"); return value; }
 public static string Normalize(string value,bool allowLocalHttp){ System.Uri uri; bool parsed=System.Uri.TryCreate(value,System.UriKind.Absolute,out uri); bool local=allowLocalHttp && parsed && uri.Scheme=="http" && (uri.Host=="127.0.0.1"||uri.Host=="localhost"||uri.Host=="[::1]"); if(!parsed||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)||(uri.Scheme!="https"&&!local)) throw new UiException("url"); return uri.AbsoluteUri.TrimEnd('/'); }
 public string ApiUrl { get { return ServiceUrl.EndsWith("/api/v1", System.StringComparison.Ordinal)?ServiceUrl:ServiceUrl+"/api/v1"; } }
}
}
