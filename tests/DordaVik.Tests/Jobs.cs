/*
 * Builds one job input from the init.json template. Both the plain base URL and the Base64-encoded
 * CenterURL2 are redirected to the fixture server, then businessType, operationType, params and an
 * optional insuAdmObj are set.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DordaVik.Tests
{
    /// <summary>
    /// Builds a HIS input for a job from examples/HisHost/init.json, pointed at the test servers.
    /// </summary>
    static class Jobs
    {
        public static string Input(string businessType, JObject param, JObject insuAdmObj = null, string operationType = null)
        {
            JObject jo = JObject.Parse(File.ReadAllText(Path.Combine(ServerFixture.RepoRoot(), "examples", "HisHost", "init.json"))
                .Replace("http://127.0.0.1:18780", ServerFixture.BaseUrl));
            JObject inf = (JObject)jo["interfaceinfo"];
            // CenterURL2 holds Base64 text, so the string replace above cannot reach it. It is
            // decoded, redirected and encoded again.
            string url2 = Encoding.UTF8.GetString(Convert.FromBase64String((string)inf["CenterURL2"]));
            inf["CenterURL2"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(url2.Replace("http://127.0.0.1:18780", ServerFixture.BaseUrl)));
            jo["businessType"] = businessType;
            // operationType defaults to the business type.
            jo["operationType"] = operationType ?? businessType;
            // params is a one-element array, and a null param becomes an empty object.
            jo["params"] = new JArray(param ?? new JObject());
            if (insuAdmObj != null) jo["insuAdmObj"] = insuAdmObj;
            return jo.ToString();
        }
    }
}
