/*
 * Defines the row types kept in a local SQLite database for annotations, comments, bookmarks and
 * tags, all sharing the id, timestamp and pending-operation columns of DbObject. Each type is
 * filled from a dictionary of server fields. The dictionary constructor runs the base SetFromDict,
 * then the subclass SetValuesFromDict, which calls SetFromDict again before copying its own keys
 * as strings. List- and object-valued fields stay strings until a to...() method builds the
 * matching model object through ReqParser. Every conversion step swallows exceptions, so a bad
 * field leaves the later fields at their defaults instead of failing.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace FenbeTor.Logic.RCLibrary
{
    // ================================================================================
    // Base class
    // ================================================================================
    public class DbObject
    {
        /// <summary>
        /// Primary key of each table built from these types; the value is the dictionary's id
        /// converted with ToString.
        /// </summary>
        [SQLite.PrimaryKey]
        public string id { get; set; }

        /// <summary>
        /// Indexed column, so lookups and ordering on the updated timestamp can use the index.
        /// </summary>
        [SQLite.Indexed]
        public string updated { get; set; }

        public string created { get; set; }

        public string clientCreated { get; set; }

        public string clientUpdated { get; set; }

        /// <summary>
        /// Holds the name of an OperationTypes member, or an empty string for rows built from a
        /// dictionary; it is matched by string comparison, as in toRCComment.
        /// </summary>
        public string operation { get; set; }

        /// <summary>
        /// Members are persisted by their ToString() names in operation, so renaming a member
        /// changes which stored rows match it.
        /// </summary>
        public enum OperationTypes
        {
            addLater,
            updateLater,
            deleteLater,
            local,
            none
        }

        /// <summary>
        /// Leaves every column null; sqlite-net's query methods need a parameterless constructor to
        /// materialize rows.
        /// </summary>
        public DbObject()
        {
        }

        public DbObject(Dictionary<string, Object> d)
        {
            // Set before SetFromDict, so a row built from a dictionary starts with no pending
            // operation.
            operation = "";
            SetFromDict(d);
        }

        public void SetFromDict(Dictionary<string, Object> d)
        {
            try
            {
                // A missing id key throws KeyNotFoundException, which the empty catch swallows, so
                // the timestamps are skipped as well.
                id = d["id"].ToString();

                Object temp = d["updated"];
                // Timestamps may arrive as strings, which are kept as they are, or as DateTime,
                // which is formatted by Utility.DateToServerStr; a null value or any other type
                // throws here and stops the remaining assignments.
                updated = temp.GetType() == typeof(string) ? (string)temp : Utility.DateToServerStr((DateTime)temp);

                temp = d["created"];
                created = temp.GetType() == typeof(string) ? (string)temp : Utility.DateToServerStr((DateTime)temp);

                // The client timestamps are optional: a missing or null key leaves the current
                // value untouched rather than clearing it.
                if (d.ContainsKey("clientCreated") && d["clientCreated"] != null)
                {
                    temp = d["clientCreated"];
                    clientCreated = temp.GetType() == typeof(string) ? (string)temp : Utility.DateToServerStr((DateTime)temp);
                }

                if (d.ContainsKey("clientUpdated") && d["clientUpdated"] != null)
                {
                    temp = d["clientUpdated"];
                    clientUpdated = temp.GetType() == typeof(string) ? (string)temp : Utility.DateToServerStr((DateTime)temp);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    // ================================================================================
    // Annotation DB class
    // ================================================================================
    public class DbAnnotation : DbObject
    {
        public string book { get; set; }
        public string author { get; set; }
        public string color { get; set; }
        public string text { get; set; }
        public string selectedText { get; set; }
        public string type { get; set; }
        public string version { get; set; }
        public string bookType { get; set; }
        public string textFormat { get; set; }
        public string visibleInClouds { get; set; }
        public string visibleToUsers { get; set; }
        public string tags { get; set; }
        public string location { get; set; }
        public string data { get; set; }
        public string options { get; set; }

        public DbAnnotation()
        {
        }

        public DbAnnotation(Dictionary<string, Object> d)
            : base(d)
        {
            // SetValuesFromDict also calls SetFromDict, so the shared fields are assigned a second
            // time with the same values; called alone on an existing object, it refreshes both
            // shared and own fields.
            SetValuesFromDict(d);
        }

        public void SetValuesFromDict(Dictionary<string, Object> d)
        {
            SetFromDict(d);

            try
            {
                // Each field goes through Utility.GetValueDictToString, so list-valued entries
                // such as tags and visibleToUsers end up as strings in their columns.
                book = Utility.GetValueDictToString(d, "book");
                author = Utility.GetValueDictToString(d, "author");
                color = Utility.GetValueDictToString(d, "color");
                text = Utility.GetValueDictToString(d, "text");
                selectedText = Utility.GetValueDictToString(d, "selectedText");
                type = Utility.GetValueDictToString(d, "type");
                version = Utility.GetValueDictToString(d, "version");
                bookType = Utility.GetValueDictToString(d, "bookType");
                textFormat = Utility.GetValueDictToString(d, "textFormat");
                visibleInClouds = Utility.GetValueDictToString(d, "visibleInClouds");
                visibleToUsers = Utility.GetValueDictToString(d, "visibleToUsers");
                tags = Utility.GetValueDictToString(d, "tags");
                location = Utility.GetValueDictToString(d, "location");
                data = Utility.GetValueDictToString(d, "data");
                options = Utility.GetValueDictToString(d, "options");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the model object; if one of the ReqParser conversions throws, that field and
        /// every later one stay at the RCAnnotation defaults.
        /// </summary>
        public RCAnnotation toRCAnnotation()
        {
            RCAnnotation result = new RCAnnotation();

            try
            {
                result.id = id;
                result.created = created;
                result.updated = updated;
                result.clientCreated = clientCreated;
                result.clientUpdated = clientUpdated;

                result.book = book;
                result.author = author;
                result.color = color;
                result.text = text;
                result.selectedText = selectedText;
                result.type = type;
                result.version = version;
                result.bookType = bookType;
                result.textFormat = textFormat;
                // visibleInClouds, visibleToUsers and tags become string lists, location and data
                // become generic objects, and options becomes a string-to-string dictionary.
                result.visibleInClouds = new ReqParser().JsonStringToListString(visibleInClouds);
                result.visibleToUsers = new ReqParser().JsonStringToListString(visibleToUsers);
                result.tags = new ReqParser().JsonStringToListString(tags);
                result.location = new ReqParser().JsonStringToObject(location);
                result.data = new ReqParser().JsonStringToObject(data);
                result.options = new ReqParser().JsonStringToDictionaryStrStr(options);
            }
            catch (Exception)
            {
            }

            return result;
        }
    }

    // ================================================================================
    // Comment DB class
    // ================================================================================
    public class DbComment : DbObject
    {
        public string subjectId { get; set; }

        public string text { get; set; }

        public string authorId { get; set; }

        public string subjectType { get; set; }

        public string visibleInClouds { get; set; }

        public string version { get; set; }

        public DbComment()
        {
        }

        public DbComment(Dictionary<string, Object> d)
            : base(d)
        {
            SetValuesFromDict(d);
        }

        public void SetValuesFromDict(Dictionary<string, Object> d)
        {
            SetFromDict(d);

            try
            {
                subjectId = Utility.GetValueDictToString(d, "subjectId");
                text = Utility.GetValueDictToString(d, "text");
                authorId = Utility.GetValueDictToString(d, "authorId");
                subjectType = Utility.GetValueDictToString(d, "subjectType");
                version = Utility.GetValueDictToString(d, "version");
                visibleInClouds = Utility.GetValueDictToString(d, "visibleInClouds");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the shared and comment fields into a Comment; only visibleInClouds needs parsing,
        /// and the pending flags come from operation.
        /// </summary>
        public Comment toRCComment()
        {
            Comment result = new Comment();

            try
            {
                result.id = id;
                result.created = created;
                result.updated = updated;
                result.clientCreated = clientCreated;
                result.clientUpdated = clientUpdated;

                result.subjectId = subjectId;
                result.authorId = authorId;
                result.subjectType = subjectType;
                result.text = text;
                result.visibleInClouds = new ReqParser().JsonStringToListString(visibleInClouds);
                // For example, operation "addLater" gives addLater true and updateLater false,
                // while "", "local" or "deleteLater" leave both false.
                result.addLater = OperationTypes.addLater.ToString().Equals(operation);
                result.updateLater = OperationTypes.updateLater.ToString().Equals(operation);
            }
            catch (Exception)
            {
            }

            return result;
        }
    }

    // ================================================================================
    // Bookmark DB class
    // ================================================================================
    public class DbBookmark : DbObject
    {
        public string bookId { get; set; }

        public string authorId { get; set; }

        public string location { get; set; }

        public string text { get; set; }

        public string version { get; set; }

        /// <summary>
        /// Numeric column; it stays 0 on a new object when the dictionary yields no pageNum.
        /// </summary>
        public double pageNum { get; set; }

        public string cloudIds { get; set; }

        public DbBookmark()
        {
        }

        public DbBookmark(Dictionary<string, Object> d)
            : base(d)
        {
            SetValuesFromDict(d);
        }

        public void SetValuesFromDict(Dictionary<string, Object> d)
        {
            SetFromDict(d);

            try
            {
                bookId = Utility.GetValueDictToString(d, "bookId");
                authorId = Utility.GetValueDictToString(d, "authorId");
                location = Utility.GetValueDictToString(d, "location");
                text = Utility.GetValueDictToString(d, "text");
                version = Utility.GetValueDictToString(d, "version");
                Object temp = Utility.GetValueDictStr(d, "pageNum");
                if (temp != null)
                {
                    pageNum = Convert.ToDouble(temp);
                }
                cloudIds = Utility.GetValueDictToString(d, "cloudIds");
            }
            catch (Exception)
            {
            }
        }

        public RCBookmark toRCBookmark()
        {
            RCBookmark result = new RCBookmark();

            try
            {
                result.id = id;
                result.created = created;
                result.updated = updated;
                result.clientCreated = clientCreated;
                result.clientUpdated = clientUpdated;

                result.bookId = bookId;
                result.authorId = authorId;
                result.location = location;
                result.text = text;
                result.pageNum = pageNum;
                result.version = version;
                // cloudIds is converted into a list of strings, while pageNum was copied above as
                // the stored double.
                result.cloudIds = new ReqParser().JsonStringToListString(cloudIds);
            }
            catch (Exception)
            {
            }

            return result;
        }
    }

    // ================================================================================
    // Tag DB class
    // ================================================================================
    public class DbTag : DbObject
    {
        public string owner { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        public string version { get; set; }

        /// <summary>
        /// Book ids are kept as one string and turned into a list only in toRCTag.
        /// </summary>
        public string bookIds { get; set; }

        public DbTag()
        {
        }

        public DbTag(Dictionary<string, Object> d)
            : base(d)
        {
            SetValuesFromDict(d);
        }

        public void SetValuesFromDict(Dictionary<string, Object> d)
        {
            SetFromDict(d);

            try
            {
                owner = Utility.GetValueDictToString(d, "owner");
                name = Utility.GetValueDictToString(d, "name");
                type = Utility.GetValueDictToString(d, "type");
                version = Utility.GetValueDictToString(d, "version");
                bookIds = Utility.GetValueDictToString(d, "bookIds");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies id, created and updated from the base but not clientCreated or clientUpdated, so
        /// those two never reach the RCTag.
        /// </summary>
        public RCTag toRCTag()
        {
            RCTag result = new RCTag();

            try
            {
                result.id = id;
                result.created = created;
                result.updated = updated;

                result.owner = owner;
                result.name = name;
                result.type = type;
                result.version = version;
                result.bookIds = new ReqParser().JsonStringToListString(bookIds);
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
