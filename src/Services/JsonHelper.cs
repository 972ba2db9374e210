using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Odczyt płaskiego obiektu JSON do słownika tekstowego (liczby jako tekst niezależny od kultury).
    /// </summary>
    public static class JsonHelper
    {
        public static Dictionary<string, string> Parse(string json)
        {
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in values)
                result[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            return result;
        }
    }
}
