/*
 * Rewrites the voicePromptLanguage setting in a settings JSON from a culture's English name to
 * that culture's numeric LCID. It returns the input unchanged when the value is absent, is not a
 * property value, or is already an integer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Linq;

namespace SetupTool.Updates
{
    internal static class UpdatesAdapter
    {
        public static string ReplaceVoicePromptLanguageStringToInt(string json)
        {
            var jObject = JObject.Parse(json);

            var filterToken = jObject.SelectToken("deviceSettings.audioPrompt.voicePromptLanguage");
            if (filterToken == null) return json; //Value was absent in the JSON.
            if (!(filterToken.Parent is JProperty)) return json;

            var vplString = filterToken.ToString();
            var vplInt = 0;

            if (int.TryParse(vplString, out vplInt)) return json; //We've got int and don't want to look for a corresponding string.

            // An unknown name leaves vplInt at 0; for example "English (United States)" gives LCID
            // 1033.
            var cul = CultureInfo.GetCultures(CultureTypes.AllCultures).FirstOrDefault(r => r.EnglishName == vplString);

            if (cul != null)
                vplInt = cul.LCID;

            (filterToken.Parent as JProperty).Value = vplInt;

            // The result is re-serialized indented, so its formatting can differ from the input's.
            return JsonConvert.SerializeObject(jObject, Formatting.Indented);


        }
    }
}
