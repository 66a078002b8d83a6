/*
 * Holds one annotation on a book, with its text, colour, page ids, fragment locations and
 * visibility lists. Extra fields (tags, location, options, data, client timestamps) only take part
 * when version is "2" or "3". Data comes in through CopyFromDictionary from a parsed server
 * dictionary, or through Copy from another instance. It goes out as JSON bodies from
 * GetRequestAddJsonString and GetRequestUpdateJsonString. location and data are stored as JSON
 * strings and parsed again on every read. Edit rights and membership checks consult the login,
 * cloud and local-cloud singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable] 
    public class RCAnnotation
    {                
        public string   id;
        public string   fragmentStartLocation;
        public string   fragmentEndLocation;
        public string   selectedText;
        public string   text;
        public string   type;

        // version, bookType, textFormat, clientCreated, clientUpdated, deleted
        public string version;
        public string bookType;
        public string textFormat;
        public string clientCreated;
        public string clientUpdated;
        /// <summary>
        /// A plain flag that CopyFromDictionary does not set, so it stays false unless a caller
        /// assigns it.
        /// </summary>
        public bool deleted = false;

        /// <summary>
        /// The setter serialises the value into location_json_str with ReqParser, and the getter
        /// parses that string on every read. Changes made to a returned object therefore only reach
        /// the annotation when the object is assigned back.
        /// </summary>
        public object   location {
            get
            {
                return new ReqParser().JsonStringToObject(location_json_str);
            }
            set
            {
                this.location_json_str = new ReqParser().ObjectToJsonString(value);
            }
        }
        /// <summary>
        /// Stored the same way as location, in data_json_str. Copy and the request builders go
        /// through this getter, so they always see the parsed string.
        /// </summary>
        public object   data
        {
            get
            {
                return new ReqParser().JsonStringToObject(data_json_str);
            }
            set
            {
                this.data_json_str = new ReqParser().ObjectToJsonString(value);
            }
        }
        /// <summary>
        /// These strings are the real stored state behind location and data. GetPageLocation reads
        /// location_json_str directly.
        /// </summary>
        public string location_json_str;
        public string data_json_str;

        public string   location_str;
        /// <summary>
        /// A value of zero or less means no explicit page number, so pageID_num falls back to
        /// parsing pageID_str.
        /// </summary>
        double _pageID_num = 0;
        public List<string> visibleInClouds;
        public List<string> visibleToUsers;
        public List<string> tags;

        
        /// <summary>
        /// book, created and updated map null to an empty string on write only. Their getters
        /// return null until assigned, which is why IsEqual compares them with string.Compare.
        /// </summary>
        public string   book
        {
            get
            {
                return _book;
            }
            set {
                _book = value != null ? value : "";
            }
        }
        public string created
        {
            get
            {
                return _created;
            }
            set
            {
                _created = value != null ? value : "";
            }
        }
        public string updated
        {
            get
            {
                return _updated;
            }
            set
            {
                _updated = value != null ? value : "";
            }
        }
        public string multimediaURL {
            get
            {
                if (_multimediaURL == null)
                {
                    return "";
                }
                else
                {
                    return _multimediaURL;
                }
            }
            set
            {
                _multimediaURL = value != null ? value : "";
            }
        }

        /// <summary>
        /// Both a null field on read and a null or empty value on write give the default "#FFFF00".
        /// Any other value passes through NormalizeColor on both write and read.
        /// </summary>
        public string color
        {
            get
            {
                if (_color == null)
                {
                    return "#FFFF00";
                }
                else
                {
                    return NormalizeColor(_color);
                }
            }
            set
            {
                _color = !String.IsNullOrEmpty(value) ? NormalizeColor(value) : "#FFFF00";
            }
        }

        /// <summary>
        /// Seven-character values are kept. Other values have "#FF" replaced by "#", so "#FFAABBCC"
        /// becomes "#AABBCC", while "#80AABBCC" has no "#FF" and stays unchanged.
        /// </summary>
        string NormalizeColor(string c)
        {
            if(c.Length == 7)
            {
                return c;
            }
            else
            {
                return c.Replace("#FF", "#");
            }
        }
        string _color;
        string _pageID_str;
        string _multimediaURL;
        string _created;
        string _updated;
        string _book;
        string _author;
        public string pageID_str
        {
            get
            {
                if (_pageID_str == null)
                {
                    return "";
                }
                else
                {
                    return _pageID_str;
                }
            }
            set
            {
                _pageID_str = value != null ? value : "";
            }
        }
        public string author
        {
            get
            {
                if (_author == null)
                {
                    return "";
                }
                else
                {
                    return _author;
                }
            }
            set
            {
                _author = value != null ? value : "";
            }
        }
        /// <summary>
        /// An explicit value above zero wins. Otherwise the first run of digits in pageID_str is
        /// used: "p12a" gives the match "12a", TakeWhile keeps "12", and the result is 12. Text
        /// without digits gives 0.
        /// </summary>
        public double pageID_num
        {
            get 
            {                
                if (_pageID_num > 0)
                {
                    return _pageID_num;
                }
                if (!String.IsNullOrEmpty(_pageID_str) && Regex.IsMatch(_pageID_str, @"\d"))
                {
                    return System.Convert.ToDouble(new string(Regex.Match(_pageID_str, @"(\d+)[^\d]*").ToString().TakeWhile(char.IsDigit).ToArray()));
                }
                return 0;
            }
            set
            {
                _pageID_num = value;
            }
        }
        /// <summary>
        /// Compares the core fields, including color after normalisation. version, tags, location,
        /// data, options and both visibility lists are not compared, so annotations that differ
        /// only in those count as equal.
        /// </summary>
        public bool         IsEqual(RCAnnotation a)
        {
            return (string.Compare(this.id, a.id) == 0 &&            
                string.Compare(this.book, a.book) == 0 &&
                string.Compare(this.created, a.created) == 0 &&
                string.Compare(this.updated, a.updated) == 0 &&
                string.Compare(this.type, a.type) == 0 &&
                this.multimediaURL.CompareTo(a.multimediaURL) == 0 &&
                string.Compare(this.text, a.text) == 0 &&
                this.author.CompareTo(a.author) == 0 &&
                string.Compare(this.fragmentStartLocation, a.fragmentStartLocation) == 0 &&
                string.Compare(this.fragmentEndLocation, a.fragmentEndLocation) == 0 &&
                this.pageID_str.CompareTo(a.pageID_str) == 0 &&
                string.Compare(this.selectedText, a.selectedText) == 0 &&
                this.color.CompareTo(a.color) == 0);
        }

        /// <summary>
        /// Parses created by default, or updated when bCreated is false, with
        /// Utility.ServerStrToDate.
        /// </summary>
        public DateTime  GetDate(bool bCreated = true)
        {
            return Utility.ServerStrToDate(bCreated?created:updated);            
        }
        /// <summary>
        /// Uses updated and Utility.StrToDate, a different parser from the one GetDate uses.
        /// </summary>
        public string GetFriendlyDate()
        {
            DateTime dt = Utility.StrToDate(updated);
            return Utility.GetFriendlyDate(dt);
        }
        /// <summary>
        /// Copies another annotation's fields into this one. Exceptions are swallowed, so a failure
        /// partway leaves a partial copy with no report.
        /// </summary>
        public void         Copy(RCAnnotation a)
        {
            try
            {                
                id = a.id;
                book = a.book;
                created = a.created;
                updated = a.updated;
                author = a.author;
                type = a.type;
                text = a.text;
                selectedText = a.selectedText;
                multimediaURL = a.multimediaURL;
                color = a.color;
                pageID_str = a.pageID_str;
                // Reads through the getter, so a page number derived from pageID_str becomes a
                // stored _pageID_num on this instance.
                pageID_num = a.pageID_num;
                fragmentStartLocation = a.fragmentStartLocation;
                fragmentEndLocation = a.fragmentEndLocation;

                // The lists are copied into new lists, so later changes to the source's lists do
                // not reach this instance. A null source list becomes an empty list.
                visibleInClouds = a.visibleInClouds !=null? new List<string>(a.visibleInClouds): new List<string>();
                visibleToUsers = a.visibleToUsers!=null?new List<string>(a.visibleToUsers):new List<string>();

                // The newer fields are copied only when the source version is "2" or "3"; for any
                // other version this instance keeps its previous tags, location, version and
                // related values. options and data additionally need version "3".
                if ("2".Equals(a.version) || "3".Equals(a.version))
                {
                    this.tags = a.tags != null ? new List<string>(a.tags) : new List<string>();
                    this.version = a.version;
                    this.bookType = a.bookType;
                    this.type = a.type == null ? "Text" : a.type;
                    this.textFormat = a.textFormat;
                    // Goes through both properties, so the source's JSON string is parsed and
                    // serialised again rather than copied as text.
                    this.location = a.location;
                    if ("3".Equals(a.version))
                    {
                        this.options = a.options;
                        this.data = a.data;
                    }
                    this.clientCreated = a.clientCreated;
                    this.clientUpdated = a.clientUpdated;
                }
            }
            catch(Exception ex)
            {
                
            }
        }
        /// <summary>
        /// Fills fields from a parsed server dictionary and swallows any exception, so a failure
        /// partway leaves earlier fields set and later ones unchanged.
        /// </summary>
        public void         CopyFromDictionary(Dictionary<string, object> a)
        {
            try
            {                
                // id, created and updated are read without CheckKey. A missing key, or a timestamp
                // that is not a DateTime, throws, and because of the catch every later field is
                // left unset.
                id = (string)a["id"];
                author = CheckKey("author", a) ? (string)a["author"] : "";
                book = CheckKey("book", a) ? (string)a["book"] : "";
                created = Utility.DateToServerStr((DateTime)a["created"]);
                updated = Utility.DateToServerStr((DateTime)a["updated"]);
                selectedText = CheckKey("selectedText", a) ? (string)a["selectedText"] : "";
                text = CheckKey("text", a) ? (string)a["text"] : "";
                // An absent color passes "", which the setter turns into the default "#FFFF00".
                color = CheckKey("color", a) ? (string)a["color"] : "";                
                textFormat = CheckKey("textFormat", a) ? (string)a["textFormat"] : "";
                tags = CheckKey("tags", a) ? ((JArray)a["tags"]).ToObject<List<string>>() : new List<string>();
                visibleInClouds = CheckKey("visibleInClouds", a)?((JArray)a["visibleInClouds"]).ToObject<List<string>>():new List<string>();
                visibleToUsers = CheckKey("visibleToUsers", a) ? ((JArray)a["visibleToUsers"]).ToObject<List<string>>() : new List<string>();

                bookType = CheckKey("bookType", a) ? (string)a["bookType"] : "";
                // An absent type defaults to "Text", matching the default used in Copy and the
                // request builders.
                type = CheckKey("type", a) ? (string)a["type"] : "Text";
                version = CheckKey("version", a) ? (string)a["version"] : "";
                // An absent location stores the serialised form of "" in location_json_str rather
                // than leaving the old value.
                location = CheckKey("location", a) ? a["location"] : "";
                // options, data and the client timestamps are only assigned when present, so
                // absent keys keep whatever this instance already held.
                if (CheckKey("options", a))
                {
                    options = ((JObject)a["options"]).ToObject<Dictionary<string, string>>();
                }
                if (CheckKey("data", a))
                {
                    data = a["data"];
                }
                if (CheckKey("clientCreated", a))
                {
                    clientCreated = Utility.DateToServerStr((DateTime)a["clientCreated"]);
                }
                if (CheckKey("clientUpdated", a))
                {
                    clientUpdated = Utility.DateToServerStr((DateTime)a["clientUpdated"]);
                }
            }
            catch(Exception ex)
            {

            }
        }
        /// <summary>
        /// True only when the key exists and its value is not null.
        /// </summary>
        private bool CheckKey(string key, Dictionary<string, object> a)
        {
            return a.ContainsKey(key) && a[key] != null;
        }

        // A teacher can edit any annotation.
        public bool CanBeEditedByMe()
        {
            return this.author.CompareTo(URLRequest.loginResult.GetUserId()) == 0 ||
                URLRequest.loginResult.hasTeacherRole() ||
                CloudsHolder.Instance.IsAdmin(URLRequest.loginResult.GetUserId(), CloudsHolder.cloudId);
        }
        /// <summary>
        /// Returns true when the cloud with that id is in DataMgr's cloud result and lists author
        /// among its members.
        /// </summary>
        public bool IsAuthorMemberOfCloud(string cloudId)
        {
            RCCloudResult result = DataMgr.Instance.GetCloudResult();
            if (result != null)
            {
                RCCloud c = result.FindById(cloudId);
                if (c != null)
                {
                    if (c.members != null)
                    {
                        if (c.members.Contains(this.author))
                            return true;
                    }
                }
            }
            // The local cloud counts whenever its id matches cloudId, whatever the author.
            // Otherwise the result is false.
            RCCloud local_c = LocalCloudMgr.Instance.GetLocalCloud();
            if (local_c != null && local_c.id.Equals(cloudId))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the add-request body. On any exception it logs and returns "", not null as the
        /// Comment builders do.
        /// </summary>
        public string GetRequestAddJsonString()
        {
            try
            {
                Dictionary<string, object> addRc = new Dictionary<string, object>();
                addRc["fragmentEndLocation"] = fragmentEndLocation;
                addRc["fragmentStartLocation"] = fragmentStartLocation;
                addRc["color"] = color;
                addRc["bookID"] = book;
                addRc["authorID"] = author;
                addRc["pageID_str"] = pageID_str;
                // Uses the pageID_num getter, so the page number derived from pageID_str is sent
                // when no explicit one was set.
                addRc["pageID_num"] = pageID_num;                
                addRc["selectedText"] = selectedText;
                addRc["text"] = text;
                addRc["type"] = type == null ? "Text" : type;
                
                addRc["visibleInClouds"] = visibleInClouds;
                addRc["visibleToUsers"] = visibleToUsers;

                if ("2".Equals(version) || "3".Equals(version))
                {
                    addRc["version"] = version;
                    addRc["bookType"] = bookType;
                    addRc["textFormat"] = textFormat;
                    addRc["tags"] = tags;
                    addRc["location"] = location;
                    if (options != null)
                    {
                        addRc["options"] = options;
                    }
                    if (data != null)
                    {
                        addRc["data"] = data;
                    }                    
                    // id is sent only when it is non-empty and contains no '-': "5f2a9c" is
                    // included, while "a1-b2" or "" is left out.
                    if (!string.IsNullOrEmpty(id) && id.IndexOf('-') < 0)
                    {
                        addRc["id"] = id;
                    }
                    if (!string.IsNullOrEmpty(clientCreated))
                    {
                        addRc["clientCreated"] = clientCreated;
                    }
                    if (!string.IsNullOrEmpty(clientUpdated))
                    {
                        addRc["clientUpdated"] = clientUpdated;
                    }
                }
                
                // Serialised with Formatting.None, so the body is a single compact line.
                string json_data = Newtonsoft.Json.JsonConvert.SerializeObject(addRc, Newtonsoft.Json.Formatting.None);
                return json_data;
            }
            catch(Exception ex)
            {

                LogWriter.Instance.WriteToLog("Exception in GetRequestAddJsonString:" + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Builds the update body. Compared with the add body it leaves out bookID, authorID,
        /// pageID_num, id and clientCreated. Like the add body, it returns "" after logging on
        /// failure.
        /// </summary>
        public string GetRequestUpdateJsonString()
        {
            try
            {
                Dictionary<string, object> updateRc = new Dictionary<string, object>();
                updateRc["fragmentEndLocation"] = fragmentEndLocation;
                updateRc["fragmentStartLocation"] = fragmentStartLocation;
                updateRc["color"] = color;
                updateRc["pageID_str"] = pageID_str;
                updateRc["selectedText"] = selectedText;
                updateRc["text"] = text;
                updateRc["type"] = type == null ? "Text" : type;
                
                updateRc["visibleInClouds"] = visibleInClouds;
                updateRc["visibleToUsers"] = visibleToUsers;


                if ("2".Equals(version) || "3".Equals(version))
                {
                    updateRc["version"] = version;
                    updateRc["bookType"] = bookType;
                    updateRc["textFormat"] = textFormat;
                    updateRc["tags"] = tags;
                    updateRc["location"] = location;
                    if (options != null)
                    {
                        updateRc["options"] = options;
                    }
                    if (data != null)
                    {
                        updateRc["data"] = data;
                    }                    
                    if (!string.IsNullOrEmpty(clientUpdated))
                    {
                        updateRc["clientUpdated"] = clientUpdated;
                    }
                }

                string json_data = Newtonsoft.Json.JsonConvert.SerializeObject(updateRc, Newtonsoft.Json.Formatting.None);
                return json_data;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in GetRequestUpdateJsonString:" + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// if the location has a page number, then use it,
        /// otherwise, return the range.
        /// </summary>
        /// <returns></returns>
        public string GetPageLocation()
        {
            ReqParser parser = new ReqParser();
            var dict = parser.JsonStringToDictionary(this.location_json_str);
            if (dict != null)
            {
                // pageNumber is accepted whether the parser produced a double or a long. For
                // example, a long 12 gives "12", and 0 or a missing value falls through to range.
                var getLocationFrom = Utility.GetValueDict(dict, "pageNumber") as double? ?? Utility.GetValueDict(dict, "pageNumber") as long?;
                if (getLocationFrom.HasValue && getLocationFrom > 0)
                {
                    return getLocationFrom.ToString();
                }
                else
                {
                    // The range is returned only when it is a non-empty string. Otherwise the
                    // method returns "".
                    var secondaryLcation = Utility.GetValueDict(dict, "range") as string;

                    if (!String.IsNullOrEmpty(secondaryLcation))
                    {
                        return secondaryLcation;
                    }
                }
            }
            return "";
        }        

        /// <summary>
        /// The key must be exactly "status", while its value is compared ignoring case, so "draft"
        /// also counts. A null options returns false.
        /// </summary>
        public bool IsDraft()
        {
            return this.options != null && this.options.ContainsKey("status") && "DRAFT".Equals(this.options["status"], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key must be exactly "type", while its value "PUBLISHER" is compared ignoring case. A
        /// null options returns false.
        /// </summary>
        public bool IsPublisher()
        {
            return this.options != null && this.options.ContainsKey("type") && "PUBLISHER".Equals(this.options["type"], StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Filled from the server's options object in CopyFromDictionary. It is only copied or sent
        /// for version "3" in Copy, and only when non-null in the request bodies.
        /// </summary>
        public Dictionary<string, string> options;

        public bool isLocal = false;
        public string operation;
    }
}
