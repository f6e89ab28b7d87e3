/*
 * Carries an action name and its data as strings, mapped to the JSON keys "action" and "data".
 */
using System;
using Newtonsoft.Json;

namespace Velvobex.Portable.UI.Controls.Events
{
    public class ActionResponse
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
