/*
 * Turns a function name and arguments into a script call string, choosing each argument's literal
 * by its type; for example "f", 2, true and "a" give f(2,true,"a").
 */
using System.Globalization;
using System.Linq;
using Foundation;
using Newtonsoft.Json;

namespace LorbeLia.Native
{
    /// <summary>
    /// Builds the script call `name(arg1,arg2)` with each argument written as a script literal.
    /// </summary>
    public static class ScriptUtilities
    {
        public static string GetScript(string aName, params object[] aArgs)
        {
            // Passing a bare null as the argument array gives one null argument, so GetScript("f",
            // null) yields "f(null)"; no arguments give "f()".
            return aName + "(" + string.Join(",", (aArgs ?? new object[] { null }).Select(ToLiteral)) + ")";
        }

        static string ToLiteral(object aArg)
        {
            switch (aArg)
            {
                case null:
                    return "null";
                case bool flag:
                    return flag ? "true" : "false";
                case NSNumber number:
                    // Invariant culture keeps 1.5 as "1.5" instead of "1,5" under a comma-decimal
                    // locale.
                    return number.DoubleValue.ToString(CultureInfo.InvariantCulture);
                default:
                    // Every other value, ints included, becomes a quoted, escaped string, so 3
                    // gives "3" in quotes.
                    return JsonConvert.ToString(aArg.ToString());
            }
        }
    }
}
