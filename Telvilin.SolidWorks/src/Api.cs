/*
 * Wraps one HttpClient for a remote asset service: it redeems a connect code for a session, reads
 * connection and asset data, downloads previews to disk, and uploads STEP files and PNG
 * thumbnails. Most calls go through Request, which adds the credential headers, reads at most 8
 * MiB of JSON and turns failures into ApiException codes. Download streams the body itself, with
 * its own size limit and timeout. The shared state is the mutable Credential: Connect fills in the
 * token and connection id, and Forget and Disconnect blank them. Every authorized call refuses to
 * send until both values pass ValidToken and ValidId.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net.Http; using System.Threading; using System.Threading.Tasks;
using System.Net.Http.Headers; using System.Text.RegularExpressions;
namespace Telvilin.SolidWorks {
public sealed class Api:IDisposable{
 /// <summary>
 /// Credential must be a class, because Connect and Forget assign its members through the property;
 /// the caller's object therefore sees every token change.
 /// </summary>
 readonly Config config;readonly HttpClient client;public Credential Credential{get;private set;}
 /// <summary>
 /// Accepts exactly 43 characters from letters, digits, underscore and hyphen, and rejects null.
 /// </summary>
 public static bool ValidToken(string value){return value!=null&&Regex.IsMatch(value,"^[A-Za-z0-9_-]{43}$");}
 /// <summary>
 /// The length check of 36 limits input to the hyphenated GUID form, because Guid.TryParse also
 /// accepts the 32-digit, braced and parenthesized forms.
 /// </summary>
 public static bool ValidId(string value){Guid g;return value!=null&&value.Length==36&&Guid.TryParse(value,out g);}
 /// <summary>
 /// With redirects off, a 3xx answer reaches Request as a non-success status and is reported as an
 /// error instead of being followed. A handler passed in replaces these settings, and the TLS 1.2
 /// setting with them.
 /// </summary>
 public Api(Config configuration,Credential credential,HttpMessageHandler handler=null){config=configuration;Credential=credential;client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,SslProtocols=System.Security.Authentication.SslProtocols.Tls12});client.Timeout=TimeSpan.FromSeconds(config.TimeoutSeconds);client.MaxResponseContentBufferSize=8388608;}
 /// <summary>
 /// Returns the parsed JSON object, and an empty dictionary for an empty body. The filename is
 /// percent-escaped so that it fits in a header value.
 /// </summary>
 public async Task<Dictionary<string,object>> Request(string method,string path,HttpContent body,CancellationToken cancel,bool authorize=true,string filename=null){
  using(var request=new HttpRequestMessage(new HttpMethod(method),config.ApiUrl+path)){request.Content=body;request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));if(filename!=null)request.Headers.Add("X-TELVILIN-Filename",Uri.EscapeDataString(filename));
   // A blank or malformed token fails here with SESSION_EXPIRED 401, before any network traffic.
   if(authorize){if(!ValidToken(Credential.AccessToken)||!ValidId(Credential.ConnectionId))throw new ApiException("SESSION_EXPIRED",401);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Credential.AccessToken);request.Headers.Add("X-TELVILIN-Connection-ID",Credential.ConnectionId);request.Headers.Add("X-TELVILIN-Installation-ID",Credential.InstallationId);request.Headers.Add("X-TELVILIN-Installation-Secret",Credential.InstallationSecret);}
   // Size is checked twice, first by the declared Content-Length and then by the bytes actually
   // read, because the header may be absent. A parse failure or a null result becomes
   // INVALID_SERVER_RESPONSE with the HTTP status. Other exceptions pass through unchanged.
   try{using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseContentRead,cancel)){long? length=response.Content.Headers.ContentLength;if(length>8388608)throw new ApiException("INVALID_SERVER_RESPONSE",0);byte[] bytes=await response.Content.ReadAsByteArrayAsync();if(bytes.Length>8388608)throw new ApiException("INVALID_SERVER_RESPONSE",0);Dictionary<string,object> values;try{values=bytes.Length==0?new Dictionary<string,object>():Json.Parse(System.Text.Encoding.UTF8.GetString(bytes));if(values==null)throw new ArgumentException();}catch(Exception e){if(e is ArgumentException||e is InvalidOperationException)throw new ApiException("INVALID_SERVER_RESPONSE",(int)response.StatusCode);throw;}
    // The server's error.code is kept only if it is 1 to 80 uppercase letters, digits or
    // underscores. For example, a 404 with {"error":{"code":"NOT_FOUND"}} gives
    // ApiException("NOT_FOUND",404). A cancellation from the caller's token is rethrown, while any
    // other cancellation, such as the client timeout, becomes SERVICE_UNAVAILABLE.
    if(!response.IsSuccessStatusCode){string code=Json.Text(Json.Object(values,"error"),"code");if(!Regex.IsMatch(code,"^[A-Z0-9_]{1,80}$"))code="HTTP_ERROR";throw new ApiException(code,(int)response.StatusCode);}return values;}}catch(HttpRequestException){throw new ApiException("SERVICE_UNAVAILABLE",0);}catch(TaskCanceledException){if(cancel.IsCancellationRequested)throw;throw new ApiException("SERVICE_UNAVAILABLE",0);}
  }}
 /// <summary>
 /// The code is trimmed and must have the token's shape. It is sent without authorization, with the
 /// installation id and secret in the JSON body.
 /// </summary>
 public async Task Connect(string code,CancellationToken cancel){code=code.Trim();if(!ValidToken(code))throw new UiException("code_required");var body=new{provider="solidworks",code,installationId=Credential.InstallationId,installationSecret=Credential.InstallationSecret};Dictionary<string,object> result=await Request("POST","/solidworks/redeem",new StringContent(Json.Write(body),System.Text.Encoding.UTF8,"application/json"),cancel,false);
  // The credential changes only after both returned values validate, so a malformed reply leaves
  // the old session in place.
  string token=Json.Text(result,"accessToken"),id=Json.Text(Json.Object(result,"connection"),"id");if(!ValidToken(token)||!ValidId(id))throw new ApiException("INVALID_SERVER_RESPONSE",0);Credential.AccessToken=token;Credential.ConnectionId=id;}
 public Task<Dictionary<string,object>> Context(CancellationToken cancel){return Request("GET","/solidworks/connection",null,cancel);}
 public Task<Dictionary<string,object>> Assets(CancellationToken cancel){return Request("GET","/assets",null,cancel);}
 /// <summary>
 /// Applies the same check and headers as the authorize branch of Request, for Download, which
 /// builds its own request.
 /// </summary>
 void Authorize(HttpRequestMessage request){if(!ValidToken(Credential.AccessToken)||!ValidId(Credential.ConnectionId))throw new ApiException("SESSION_EXPIRED",401);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Credential.AccessToken);request.Headers.Add("X-TELVILIN-Connection-ID",Credential.ConnectionId);request.Headers.Add("X-TELVILIN-Installation-ID",Credential.InstallationId);request.Headers.Add("X-TELVILIN-Installation-Secret",Credential.InstallationSecret);}
 /// <summary>
 /// Limits are 262144 bytes for a thumbnail and 268435456 bytes for a source file. The early
 /// cancellation check means nothing is sent or created once the caller has cancelled.
 /// </summary>
 public async Task Download(string id,string path,bool thumbnail,CancellationToken cancel){if(!ValidId(id))throw new UiException("select_asset");long limit=thumbnail?262144:268435456;bool created=false;cancel.ThrowIfCancellationRequested();
  // The linked source fires on the caller's cancellation or after TimeoutSeconds, and it covers
  // both the send and the body copy. A 401 maps to SESSION_EXPIRED, a 404 or 409 to
  // PREVIEW_NOT_READY, and any other failure to HTTP_ERROR.
  using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel))try{timeout.CancelAfter(TimeSpan.FromSeconds(config.TimeoutSeconds));using(var request=new HttpRequestMessage(HttpMethod.Get,config.ApiUrl+"/assets/"+id+"/preview/"+(thumbnail?"thumbnail.png":"source"))){Authorize(request);request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(thumbnail?"image/png":"application/octet-stream"));
   // The file is created only after the status and declared-length checks pass; created is set
   // here so that every later failure deletes the partly written file, while earlier failures
   // leave any existing file alone because CreateNew refused to overwrite it.
   using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token)){if(!response.IsSuccessStatusCode)throw new ApiException(response.StatusCode==System.Net.HttpStatusCode.Unauthorized?"SESSION_EXPIRED":(response.StatusCode==System.Net.HttpStatusCode.Conflict||response.StatusCode==System.Net.HttpStatusCode.NotFound?"PREVIEW_NOT_READY":"HTTP_ERROR"),(int)response.StatusCode);long? length=response.Content.Headers.ContentLength;if(length>limit)throw new ApiException("FILE_TOO_LARGE",0);using(Stream source=await response.Content.ReadAsStreamAsync())using(FileStream target=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){created=true;byte[] buffer=new byte[65536];long total=0;int count;while((count=await source.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){total+=count;if(total>limit)throw new ApiException("FILE_TOO_LARGE",0);await target.WriteAsync(buffer,0,count,timeout.Token);}}}}
   // Content is inspected after the write. An inspection failure lands in the final catch, which
   // deletes the file. If the target already exists, CreateNew throws before created is set, so
   // the IOException is rethrown and the existing file stays.
   cancel.ThrowIfCancellationRequested();if(thumbnail)InspectPng(File.ReadAllBytes(path));else InspectStep(path,limit);}catch(HttpRequestException){if(created)File.Delete(path);throw new ApiException("SERVICE_UNAVAILABLE",0);}catch(TaskCanceledException){if(created)File.Delete(path);if(cancel.IsCancellationRequested)throw;throw new ApiException("SERVICE_UNAVAILABLE",0);}catch{if(created)File.Delete(path);throw;}
 }
 /// <summary>
 /// The PNG passes the same local checks as a downloaded thumbnail before it is sent.
 /// </summary>
 public async Task SaveThumbnail(string id,byte[] png,CancellationToken cancel){if(!ValidId(id))throw new UiException("select_asset");InspectPng(png);using(ByteArrayContent content=new ByteArrayContent(png)){content.Headers.ContentType=new MediaTypeHeaderValue("image/png");await Request("POST","/assets/"+id+"/thumbnail",content,cancel);}}
 /// <summary>
 /// After the signature, bytes 12 to 15 must read IHDR. Width and height are read as big-endian
 /// 32-bit values at offsets 16 and 20; for example, 00 00 01 00 gives 256. The 24-byte minimum
 /// guarantees that these offsets exist.
 /// </summary>
 public static void InspectPng(byte[] bytes){byte[] magic=new byte[]{137,80,78,71,13,10,26,10};if(bytes.Length<24||bytes.Length>262144)throw new ApiException("INVALID_SERVER_RESPONSE",0);for(int i=0;i<8;i++)if(bytes[i]!=magic[i])throw new ApiException("INVALID_SERVER_RESPONSE",0);if(System.Text.Encoding.ASCII.GetString(bytes,12,4)!="IHDR")throw new ApiException("INVALID_SERVER_RESPONSE",0);long width=0,height=0;for(int i=0;i<4;i++){width=width*256+bytes[16+i];height=height*256+bytes[20+i];}if(width<1||height<1||width>2048||height>2048)throw new ApiException("INVALID_SERVER_RESPONSE",0);}
 /// <summary>
 /// Forget runs only if the DELETE succeeds, so a failed disconnect keeps the session.
 /// </summary>
 public async Task Disconnect(CancellationToken cancel){await Request("DELETE","/solidworks/connection",null,cancel);Forget();}
 /// <summary>
 /// Empty strings fail ValidToken and ValidId, so later authorized calls throw SESSION_EXPIRED
 /// without sending anything.
 /// </summary>
 public void Forget(){Credential.AccessToken=Credential.ConnectionId="";}
 /// <summary>
 /// The asset must have a valid id and kind STEP, and isCurrent must read as the text "True". The
 /// file is then uploaded as a new version of that asset.
 /// </summary>
 public Task<Dictionary<string,object>> UploadVersion(string path,Dictionary<string,object> asset,long limit,CancellationToken cancel){string id=Json.Text(asset,"id");if(!ValidId(id))throw new UiException("select_asset");if(Json.Text(asset,"kind")!="STEP")throw new ApiException("VERSION_SCOPE_MISMATCH",0);if(Json.Text(asset,"isCurrent")!="True")throw new UiException("version_changed");return Upload(path,AssetNames.SourceFileName(asset),limit,id,cancel);}
 /// <summary>
 /// Unless the name ends in .step or .stp (case-insensitive), .step is appended, so "bracket"
 /// becomes "bracket.step". The 200-character limit and the ban on slash, backslash and control
 /// characters are checked after the append. An empty previous creates a new asset.
 /// </summary>
 public async Task<Dictionary<string,object>> Upload(string path,string name,long limit,string previous,CancellationToken cancel){name=(name??"").Trim();if(name.Length==0)throw new UiException("filename");if(!name.EndsWith(".step",StringComparison.OrdinalIgnoreCase)&&!name.EndsWith(".stp",StringComparison.OrdinalIgnoreCase))name+=".step";if(name.Length>200||Regex.IsMatch(name,"[\\\\/\\x00-\\x1f]"))throw new UiException("filename");InspectStep(path,limit);if(!string.IsNullOrEmpty(previous)&&!ValidId(previous))throw new UiException("select_asset");
  // The length is set from the open file, so the request declares its size up front instead of
  // using chunked transfer.
  using(FileStream source=File.OpenRead(path))using(StreamContent content=new StreamContent(source)){content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");content.Headers.ContentLength=source.Length;return await Request("POST",string.IsNullOrEmpty(previous)?"/assets":"/assets/"+previous+"/versions",content,cancel,true,name);}
 }
 /// <summary>
 /// Reads up to 4096 bytes from each end. For a 10000-byte file, head is bytes 0 to 4095 and tail
 /// is bytes 5904 to 9999; below 4096 bytes, both cover the whole file. An empty file or a
 /// non-positive limit is reported as FILE_TOO_LARGE.
 /// </summary>
 public static void InspectStep(string path,long limit){using(FileStream stream=File.OpenRead(path)){if(stream.Length==0||limit<=0||stream.Length>limit||stream.Length>268435456)throw new ApiException("FILE_TOO_LARGE",0);byte[] head=new byte[(int)Math.Min(4096,stream.Length)],tail=new byte[head.Length];stream.Read(head,0,head.Length);stream.Position=stream.Length-tail.Length;stream.Read(tail,0,tail.Length);if(!System.Text.Encoding.ASCII.GetString(head).Contains("ISO-10303-21;")||!System.Text.Encoding.ASCII.GetString(tail).Contains("END-ISO-10303-21;"))throw new ApiException("INVALID_STEP",0);}}
 /// <summary>
 /// Disposing the HttpClient also disposes the handler it was built with, including one passed to
 /// the constructor.
 /// </summary>
 public void Dispose(){client.Dispose();}
}}
