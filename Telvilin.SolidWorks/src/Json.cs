/*
 * Thin helpers over JavaScriptSerializer that turn JSON into dictionaries and read fields
 * leniently, giving empty or zero defaults rather than throwing when a key is missing or has the
 * wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Telvilin.SolidWorks {
public static class Json {
 /// <summary>
 /// Raises the length limit to 8 MiB of characters; malformed JSON still throws.
 /// </summary>
 public static Dictionary<string,object> Parse(string value){return new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Deserialize<Dictionary<string,object>>(value);}
 public static string Write(object value){return new JavaScriptSerializer().Serialize(value);}
 /// <summary>
 /// A missing key or a non-object value yields a new empty dictionary, so lookups can be chained.
 /// </summary>
 public static Dictionary<string,object> Object(Dictionary<string,object> value,string key){object result;return value.TryGetValue(key,out result)&&result is Dictionary<string,object>?(Dictionary<string,object>)result:new Dictionary<string,object>();}
 public static string Text(Dictionary<string,object> value,string key){object result;return value.TryGetValue(key,out result)?Convert.ToString(result,CultureInfo.InvariantCulture):"";}
 /// <summary>
 /// Only whole numbers in range parse, so "12.5", an empty value or a missing key all give 0, the
 /// same as a real zero.
 /// </summary>
 public static long Number(Dictionary<string,object> value,string key){long number;return long.TryParse(Text(value,key),out number)?number:0;}
}
}
