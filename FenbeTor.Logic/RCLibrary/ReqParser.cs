/*
 * Converts between JSON text and the library's request and result types, and pulls video and ebook
 * metadata out of raw text. The Get...Result parsers try the bare object first and fall back to an
 * RCResult wrapper whose result field holds it. Most parse helpers catch exceptions and return
 * null, false or an empty list instead of throwing. The video helpers share GetVideo, a two-stage
 * regex extractor: the YouTube and Vimeo fetchers download a configured data URL for the parsed
 * video id, flatten newlines and pull out tag contents, while GetAcsmTitleAndAuthor applies the
 * same extraction to text it is given. Two static checks read success or an error message out of
 * raw server responses.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Holds no state, so any instance works; IsResponseSuccessful creates a throwaway one for its
    /// nested parse.
    /// </summary>
    public class ReqParser
    {
        // get results of reader validation
        public RCValidationResult GetValidationResult(string jsonStr)
        {
            // Empty input returns null, and it is logged only while StateWatcher reports online.
            if (string.IsNullOrEmpty(jsonStr))
            {
                if (StateWatcher.isOnline)
                {
                    LogWriter.Instance.WriteToLog("Exception while parsing validation data: input string is null");
                }
                return null;
            }
            try
            {
                // Input may be the validation object bare or wrapped as {"result": {...}}; a
                // missing userId means the bare parse did not find it, so the wrapped form is
                // tried next.
                RCValidationResult vr = JsonConvert.DeserializeObject<RCValidationResult>(jsonStr);
                if (vr == null || vr.userId == null)
                {
                    RCResult<RCValidationResult> r = JsonConvert.DeserializeObject<RCResult<RCValidationResult>>(jsonStr);
                    if (r != null && r.result != null)
                    {
                        vr = r.result;
                    }
                }
                // If neither form has a userId, the bare parse is still returned, so callers get
                // an object with a null userId unless the bare parse itself gave null.
                return vr;
            }
            catch (Exception e)
            {
                // Parse failures are logged with the full input text and end in null.
                LogWriter.Instance.WriteToLog("Exception while parsing validation data: string = " + jsonStr + "\r\nDetails:" + e.Message);
            }
            return null;
        }

        // get results of reader login
        public RCLoginResult GetLoginResult(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                if (StateWatcher.isOnline)
                {
                    LogWriter.Instance.WriteToLog("Exception while parsing login: input string is null");
                }
                return null;
            }
            try
            {
                RCLoginResult lr = JsonConvert.DeserializeObject<RCLoginResult>(jsonStr);
                // Same bare-then-wrapped fallback as GetValidationResult, keyed on login instead
                // of userId.
                if (lr == null || lr.login == null)
                {
                    RCResult<RCLoginResult> r = JsonConvert.DeserializeObject<RCResult<RCLoginResult>>(jsonStr);
                    if (r != null && r.result != null)
                    {
                        lr = r.result;
                    }
                }
                return lr;
            }
            catch (Exception e)
            {
                // Unlike the other parsers, only the input length is logged here, not the text.
                LogWriter.Instance.WriteToLog("Exception while parsing login: string length = " + jsonStr.Length + "\r\nDetails:" + e.Message);
            }
            return null;
        }

        // get results of commenting
        public List<Comment> GetComments(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                if (StateWatcher.isOnline)
                {
                    LogWriter.Instance.WriteToLog("Exception while parsing comments: input string is null");
                }
                return null;
            }
            try
            {
                // Comments are read only from the wrapped form {"result": {"comment": [...]}}; a
                // missing result throws inside the try, is logged and yields null.
                RCResult<RCCommentResult> r = JsonConvert.DeserializeObject<RCResult<RCCommentResult>>(jsonStr);
                return r.result.comment;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception while parsing comments: string = " + jsonStr + "\r\nDetails:" + e.Message);
            }
            return null;
        }

        public bool IsYouTubeUrl(string testUrl)
        {
            // GetYouTubeVideoId gives null or an empty string when no id is found, and both read
            // as false here.
            if (!string.IsNullOrEmpty(GetYouTubeVideoId(testUrl))) { return true; }
            return false;
        }

        public bool IsVimeoUrl(string testUrl)
        {
            string patternVimeo = @"^https?://(vimeo\.com/[0-9]+($|\?.*)|player\.vimeo\.com/video/[0-9]*($|\?.+))";
            return TestUrl(patternVimeo, testUrl);
        }

        public bool TestUrl(string pattern, string testUrl)
        {
            // Matching ignores case and succeeds on a match anywhere in the text unless the
            // pattern anchors itself.
            RegexOptions options = RegexOptions.IgnoreCase;
            Regex r = new Regex(pattern, options);
            MatchCollection m = r.Matches(testUrl);
            return (m.Count > 0);
        }

        public string GetYouTubeVideoId(string testUrl)
        {
            if (testUrl == null) return null;

            // Mobile links are rewritten to the configured YouTube URL first, so they pass the
            // same host check below as that form.
            if (testUrl.IndexOf("https://m.youtube.com") == 0)
            {
                testUrl = testUrl.Replace("https://m.youtube.com", DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamYoutubeUrl, "", false));
            }
            // Text containing neither the configured YouTube URL nor youtu.be is rejected with
            // null before any parsing.
            if (testUrl.IndexOf(DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamYoutubeUrl, "", true)) < 0 &&
                testUrl.IndexOf("youtu.be") < 0) { return null; }

            var pattern = "youtube.com/watch?v=";
            int index = testUrl.IndexOf(pattern);
            if (index > 0)
            {
                return testUrl.Substring(index + pattern.Length).Split('&')[0];
            }

            // Other shapes (youtu.be/<id>, /embed/<id>, /v/<id>, /e/<id>, or any ?v= or &v=
            // parameter) must be followed by exactly 11 id characters; with no match
            // Groups[1].Value is the empty string, not null.
            var idMatch = Regex.Match(testUrl, @"(?:youtube\.com\/(?:[^\/]+\/.+\/|(?:v|e(?:mbed)?)\/|.*[?&]v=)|youtu\.be\/)([^""&?\/ ]{11})");
            return idMatch.Groups[1].Value;
        }

        private static string GetVimeoVideo(string testUrl)
        {
            return GetVideo(@"/[0-9]+($|\?)", @"[0-9]+", testUrl);
        }

        /// <summary>
        /// Finds the first match of overallPattern, then returns the first match of videoPattern
        /// inside it, or "" when overallPattern does not match. Callers pass greedy patterns, so
        /// &lt;title.*&lt;/title&gt; spans from the first opening tag to the last closing one, and
        /// &gt;.*&lt; keeps from its first '&gt;' to its last '&lt;':
        /// &lt;title&gt;Foo&lt;/title&gt; gives "&gt;Foo&lt;", which callers trim to Foo.
        /// </summary>
        private static string GetVideo(string overallPattern, string videoPattern, string testUrl)
        {
            RegexOptions options = RegexOptions.IgnoreCase;
            Regex r = new Regex(overallPattern, options);
            MatchCollection m = r.Matches(testUrl);
            if (m.Count > 0)
            {
                Regex r1 = new Regex(videoPattern, options);
                MatchCollection m1 = r1.Matches(m[0].Value);
                return m1[0].Value;
            }
            return "";
        }

        public string GetYouTubeDescription(string url)
        {
            string youtubeVideoId = GetYouTubeVideoId(url);
            URLRequest request = new URLRequest();
            // The video id is passed as the second argument of the configured data URL lookup, and
            // an empty response returns "" before any extraction.
            string response = request.RequestURL(DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamYoutubeDataUrl, youtubeVideoId, false));
            if (string.IsNullOrEmpty(response))
            {
                return "";
            }
            // '.' in the extraction patterns does not match newlines, so line breaks become spaces
            // first; \r\n is replaced before \n so each Windows line break turns into one space.
            response = response.Replace("\r\n", " ");
            response = response.Replace("\n", " ");
            string video = GetVideo(@"<media:description.*</media:description>", @">.*<", response);
            // Strips the leading '>' and trailing '<' left by the >.*< pattern; results of two
            // characters or fewer are kept as they are.
            if (!string.IsNullOrEmpty(video) && video.Length > 2)
            { video = video.Substring(1, video.Length - 2); }
            return video;
        }

        public string GetYouTubeTitle(string url)
        {
            string youtubeVideoId = GetYouTubeVideoId(url);
            URLRequest request = new URLRequest();
            string response = request.RequestURL(DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamYoutubeDataUrl, youtubeVideoId, false));
            if (string.IsNullOrEmpty(response))
            {
                return "";
            }
            response = response.Replace("\r\n", " ");
            response = response.Replace("\n", " ");
            // Same fetch and extraction as GetYouTubeDescription, reading the title element
            // instead.
            string video = GetVideo(@"<title.*</title>", @">.*<", response);
            if (!string.IsNullOrEmpty(video) && video.Length > 2)
            { video = video.Substring(1, video.Length - 2); }
            return video;
        }

        public string GetVimeoDescriptionAndThumbnail(string url, out string thumbnail_url)
        {
            string vimeoVideo = GetVimeoVideo(url);
            URLRequest request = new URLRequest();
            // The numeric id from GetVimeoVideo is passed to the configured Vimeo data URL lookup.
            string response = request.RequestURL(DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamVimeoDataUrl, vimeoVideo, false));
            response = response.Replace("\r\n", " ");
            response = response.Replace("\n", " ");
            string video = GetVideo(@"<description.*</description>", @">.*<", response);
            if (!string.IsNullOrEmpty(video) && video.Length > 2)
            { video = video.Substring(1, video.Length - 2); }

            // The small thumbnail URL comes from the same response and is trimmed the same way
            // before it is returned through the out parameter.
            thumbnail_url = GetVideo(@"<thumbnail_small.*</thumbnail_small>", @">.*<", response);
            if (!string.IsNullOrEmpty(thumbnail_url) && thumbnail_url.Length > 2)
            { thumbnail_url = thumbnail_url.Substring(1, thumbnail_url.Length - 2); }

            return video;
        }

        public string GetVimeoTitle(string url)
        {
            string vimeoVideo = GetVimeoVideo(url);
            URLRequest request = new URLRequest();
            string response = request.RequestURL(DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.ConfigurableParamVimeoDataUrl, vimeoVideo, false));
            response = response.Replace("\r\n", " ");
            response = response.Replace("\n", " ");
            // Same request as GetVimeoDescriptionAndThumbnail, reading the title element from the
            // response.
            string video = GetVideo(@"<title.*</title>", @">.*<", response);
            if (!string.IsNullOrEmpty(video) && video.Length > 2)
            { video = video.Substring(1, video.Length - 2); }
            return video;
        }

        public void GetAcsmTitleAndAuthor(string txt, out string title, out string author, out string dateUntil)
        {
            // Reads dc:title, dc:creator and an until element from the given text without any
            // request; each out value is "" when its element is absent. The text is not flattened,
            // so an element whose content spans lines does not match.
            title = GetVideo(@"<dc:title.*</dc:title>", @">.*<", txt);
            if (!string.IsNullOrEmpty(title) && title.Length > 2)
            { title = title.Substring(1, title.Length - 2); }
            author = GetVideo(@"<dc:creator.*</dc:creator>", @">.*<", txt);
            if (!string.IsNullOrEmpty(author) && author.Length > 2)
            { author = author.Substring(1, author.Length - 2); }
            dateUntil = GetVideo(@"<until.*</until>", @">.*<", txt);
            if (!string.IsNullOrEmpty(dateUntil) && dateUntil.Length > 2)
            { dateUntil = dateUntil.Substring(1, dateUntil.Length - 2); }
        }

        // Create json string for add cloud request
        public string AddCloudReqToStr(AddCloudRequest req)
        {
            return JsonConvert.SerializeObject(req);
        }

        // Create json string for add book request
        public string AddBookReqToStr(AddBookRequest req)
        {
            return JsonConvert.SerializeObject(req);
        }

        // Create json string for add user request
        public string AddUserReqToStr(AddUserRequest req)
        {
            return JsonConvert.SerializeObject(req);
        }

        // Create json string for add reading statistics request
        public string AddReadStatToStr(List<ReadStat> req)
        {
            return JsonConvert.SerializeObject(req);
        }

        // Create json string for get statistics request
        public string GetReadStatToStr(StatisticsGetRequest req)
        {
            return JsonConvert.SerializeObject(req);
        }

        // Check responce OK
        public static bool IsResponceOk(string r, out string errMsg)
        {
            // errMsg defaults to "internal error" and is replaced only when the text contains
            // {"error":"; the message runs from after that 10-character marker to the next "},
            // e.g. {"error":"bad token"} gives bad token.
            errMsg = "internal error";
            if (r == null) { return false; }
            int index = r.IndexOf("{\"error\":\"");
            if (index > -1)
            {
                errMsg = r.Substring(index + 10);
                index = errMsg.IndexOf("\"}");
                if (index > -1)
                {
                    errMsg = errMsg.Substring(0, index);
                }
            }
            // The result depends only on the substring status":"ok, whether or not an error
            // message was found above.
            return !string.IsNullOrEmpty(r) && r.Contains("status\":\"ok");
        }

        /// <summary>
        /// Fails on a non-empty string "error" at the top level or inside a "result" object; any
        /// parse or cast exception also gives false, with errMsg left as set so far.
        /// </summary>
        public static bool IsResponseSuccessful(string r, out string errMsg)
        {
            errMsg = "";
            try {
                object dynObj;
                Dictionary<string, object> jsonDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(r);
                if (jsonDict.TryGetValue("error", out dynObj))
                {
                    // 'as string' turns a non-string error value into null, which the empty check
                    // then lets through.
                    errMsg = dynObj as string;
                }
                if (!string.IsNullOrEmpty(errMsg))
                { return false; }

                var jsontry = JObject.Parse(r);
                if (jsontry != null)
                {
                    // Value<JContainer> gives null when result is absent, so a response without a
                    // result object goes straight to true.
                    var token = jsontry.Value<JContainer>("result");
                    if (token != null)
                    {
                        string s = token.ToString();
                        // The result object is turned back into text and parsed again with
                        // JsonStringToDictionary to look for a nested error string.
                        Dictionary<object, object> jsonDict1 = new ReqParser().JsonStringToDictionary(s);
                        if (jsonDict1 != null)
                        {
                            if (jsonDict1.TryGetValue("error", out dynObj))
                            {
                                errMsg = dynObj as string;
                            }
                            if (!string.IsNullOrEmpty(errMsg))
                            { return false; }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public List<ReadStatReport> GetStatisticsReport(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                if (StateWatcher.isOnline)
                {
                    LogWriter.Instance.WriteToLog("Exception while getting statistics report: input string is null");
                }
                return null;
            }
            try
            {
                // Removes the {"result":{"statistics": prefix and every }} pair so what remains
                // parses as a bare JSON array of reports.
                jsonStr = jsonStr.Replace("{\"result\":{\"statistics\":", "").Replace("}}", "");
                return JsonConvert.DeserializeObject<List<ReadStatReport>>(jsonStr);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception while getting statistics report: string = " + jsonStr + "\r\nDetails:" + e.Message);
            }
            return null;
        }

        public string DictionaryToJsonString(Dictionary<string, string> d)
        {
            return JsonConvert.SerializeObject(d);
        }

        public string ArrayToJsonString(List<string> d)
        {
            try
            {
                return JsonConvert.SerializeObject(d);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public string ObjectToJsonString(Object d)
        {
            return JsonConvert.SerializeObject(d);
        }

        public Object JsonStringToObject(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                // Nested content comes back as Json.NET JToken types, e.g. a JObject for an
                // object.
                return JsonConvert.DeserializeObject<Object>(s);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public Dictionary<object, object> JsonStringToDictionary(string s)
        {
            try
            {
                // Null or unparsable input gives null; nested objects stay JObject values, which
                // is why the payload helpers below cast to JObject.
                return JsonConvert.DeserializeObject<Dictionary<object, object>>(s);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public Dictionary<string, string> JsonStringToDictionaryStrStr(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(s);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public List<string> JsonStringToListString(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return null;
                return JsonConvert.DeserializeObject<List<string>>(s);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static Dictionary<string, object> JsonStringToDictionary2(string jsonString)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // JavaScriptSerializer returns nested objects as Dictionary<string, object> and
                // arrays as object[], unlike the Json.NET helpers; a top-level value that is not
                // an object fails the cast and yields null.
                return (Dictionary<string, object>)serializer.DeserializeObject(jsonString);
            }
            catch (Exception)
            {
            }
            return null;
        }

        public Dictionary<string, object> Rc2PayloadToDictionary(Dictionary<object, object> d)
        {
            try
            {
                // Reads the payload entry through Utility.GetValueDict and converts it from
                // JObject; a missing or non-object payload ends in null.
                return ((JObject)Utility.GetValueDict(d, "payload")).ToObject<Dictionary<string, object>>();
            }
            catch (Exception)
            {
            }
            return null;
        }

        public Dictionary<string, object> JObjectToDictionary(Object o)
        {
            try
            {
                return ((JObject)o).ToObject<Dictionary<string, object>>();
            }
            catch (Exception)
            {
            }
            return null;
        }

        public string Rc2PayloadToString(Dictionary<object, object> d)
        {
            try
            {
                // JObject.ToString writes indented JSON text.
                return ((JObject)Utility.GetValueDict(d, "payload")).ToString();
            }
            catch (Exception)
            {
            }
            return null;
        }

        public List<Dictionary<object, object>> JsonStringToSsoParams(string s)
        {
            try
            {
                // Null input, a missing providers key or a non-array value all end in the empty
                // list below rather than null.
                Dictionary<object, object> d = JsonStringToDictionary(s);
                if (d.Count > 0)
                {
                    Object o = Utility.GetValueDict(d, "providers");
                    if (o != null)
                    {
                        return ((o as JArray).ToObject<List<Dictionary<object, object>>>());

                    }
                }
            }
            catch (Exception)
            {

            }
            return (new List<Dictionary<object, object>>());
        }

        public bool GetNoPasswordLoginFromJsonString(string s)
        {
            try
            {
                // A missing key or unparsable text throws inside the try and so ends in false.
                return (JObject.Parse(s).SelectToken("noPasswordLogin").Value<bool>());
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool AreDictionariesEqual(Dictionary<string, object> dict1, Dictionary<string, object> dict2)
        {
            // Two nulls also compare unequal.
            if (dict1 == null || dict2 == null) { return false; }
            foreach (string key in dict1.Keys)
            {
                if (!dict2.ContainsKey(key)) { return false; }
                // Values compare by their JSON text, so nested structures compare by content; the
                // same members in a different order, e.g. {a:1,b:2} and {b:2,a:1}, serialize
                // differently and count as unequal.
                string val1 = ObjectToJsonString(dict1[key]);
                string val2 = ObjectToJsonString(dict2[key]);
                if (!val1.Equals(val2)) { return false; }
            }
            // This second pass catches keys present only in dict2.
            foreach (string key in dict2.Keys)
            {
                if (!dict1.ContainsKey(key)) { return false; }
            }
            return true;
        }

        public bool AreDictionariesEqual(Dictionary<string, string> dict1, Dictionary<string, string> dict2)
        {
            if (dict1 == null || dict2 == null) { return false; }
            foreach (string key in dict1.Keys)
            {
                if (!dict2.ContainsKey(key)) { return false; }
                string val1 = dict1[key];
                string val2 = dict2[key];
                // String values use ordinal equality.
                if (!val1.Equals(val2)) { return false; }
            }
            foreach (string key in dict2.Keys)
            {
                if (!dict1.ContainsKey(key)) { return false; }
            }
            return true;
        }
    }
}
