using System; using SWPP = SolidWorks.Interop.swpublished; using System.Collections.Generic; using System.Drawing; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web; using System.Windows.Forms; using SolidWorks.Interop.sldworks;
namespace Telvilin.SolidWorks {
/// <summary>
/// The message always comes from the English text for the code, whatever Language is configured;
/// Status defaults to 0.
/// </summary>
public sealed class ApiException:Exception { public string Code{get;private set;} public int Status{get;private set;} public ApiException(string code,int status=0):base(MessageFor(code)){Code=code;Status=status;} static string MessageFor(string code){return UiText.English.ApiError(code);} }
}
