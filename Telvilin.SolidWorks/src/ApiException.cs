/*
 * Exception holding an error code and a status (default 0); its message is the English UI text for
 * that code.
 */
using System;
namespace Telvilin.SolidWorks {
public sealed class ApiException:Exception { public string Code{get;private set;} public int Status{get;private set;} public ApiException(string code,int status=0):base(MessageFor(code)){Code=code;Status=status;} static string MessageFor(string code){return UiText.English.ApiError(code);} }
}
