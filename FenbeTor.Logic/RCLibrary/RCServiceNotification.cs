/*
 * Serializable notice from the service with type, message, level and a free-form parameter
 * dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCServiceNotification
    {
        public string type = "";
        public string message = "";
        public string level = "";

        /// <summary>
        /// The JSON key "params" maps to this field, which is null when the key is absent.
        /// </summary>
        [JsonProperty("params")]
        public Dictionary<string, object> prms = null;
    }
}
