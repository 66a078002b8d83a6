/*
 * Holds one comment attached to a subject, which may be a book or an annotation. It fills itself
 * from a server dictionary, compares itself with another comment, builds hand-written JSON bodies
 * for add and update requests, and works out its clouds and edit rights from global managers.
 * RCCommentResult keeps the local list of comments. Its Synchronize merges a server list into that
 * list and reports whether anything changed. Edit rights come from URLRequest.loginResult and
 * CloudsHolder, and cloud lookup comes from DataMgr and AnnotationsHolder, so those must be loaded
 * before the related calls give useful answers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class Comment : ICloneable
    {
        /// <summary>
        /// id, subjectId, text and authorId turn null into an empty string on both read and write,
        /// so callers such as IsEqual and FindById can call CompareTo on them without a null check.
        /// </summary>
        public string id
        {
            get
            {
                if (_id == null)
                {
                    return "";
                }
                else
                {
                    return _id;
                }
            }
            set
            {
                _id = value != null ? value : "";
            }
        }
        public string subjectId
        {
            get
            {
                if (_subjectId == null)
                {
                    return "";
                }
                else
                {
                    return _subjectId;
                }
            }
            set
            {
                _subjectId = value != null ? value : "";
            }
        }
        /// <summary>
        /// Unlike id, the getter returns the field as is, so created, updated and deleted read as
        /// null until something assigns them. Only the setter maps null to an empty string.
        /// </summary>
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
        public string deleted
        {
            get
            {
                return _deleted;
            }
            set
            {
                _deleted = value != null ? value : "";
            }
        }
        public string text
        {
            get
            {
                if (_text == null)
                {
                    return "";
                }
                else
                {
                    return _text;
                }
            }
            set
            {
                _text = value != null ? value : "";
            }
        }

        public string authorId
        {
            get
            {
                if (_authorId == null)
                {
                    return "";
                }
                else
                {
                    return _authorId;
                }
            }
            set
            {
                _authorId = value != null ? value : "";
            }
        }

        string _id;
        string _subjectId;
        string _created;
        string _updated;
        string _deleted;
        string _text;
        string _authorId;
        public List<string> visibleInClouds = new List<string>();

        string version;
        public bool   addLater;
        public bool   updateLater;
        public bool   deleteLater;
        public bool   isLocal = false;

        public string subjectType;
        public string clientCreated;
        public string clientUpdated;
        
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same visibleInClouds list object as
        /// the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// Reads server fields through Utility.GetValueDictStr. Any exception is swallowed, so a
        /// failure partway leaves earlier fields assigned and later ones at their old values, with
        /// nothing reported.
        /// </summary>
        public void CopyFromDictionary(Dictionary<string, object> a)
        {
            try
            {
                id = (string)Utility.GetValueDictStr(a, "id");
                authorId = (string)Utility.GetValueDictStr(a, "authorId");
                subjectId = (string)Utility.GetValueDictStr(a, "subjectId");
                subjectType = (string)Utility.GetValueDictStr(a, "subjectType");
                text = (string)Utility.GetValueDictStr(a, "text");
                version = (string)Utility.GetValueDictStr(a, "version");
                // A missing key or a non-array value sets a new empty list rather than null, which
                // GetContainingClouds then treats as no list of its own.
                visibleInClouds = Utility.GetValueDictStr(a, "visibleInClouds") is JArray ? ((JArray)a["visibleInClouds"]).ToObject<List<string>>() : new List<string>();
                
                version = (string)Utility.GetValueDictStr(a, "version");
                // A timestamp is taken only when the value is already a DateTime, reformatted by
                // Utility.DateToServerStr. Otherwise null is passed, which the created and updated
                // setters store as an empty string; clientCreated and clientUpdated are plain
                // fields and stay null.
                created = Utility.GetValueDictStr(a, "created") is DateTime ? Utility.DateToServerStr((DateTime)a["created"]) : null;
                updated = Utility.GetValueDictStr(a, "updated") is DateTime ? Utility.DateToServerStr((DateTime)a["updated"]) : null;

                clientCreated = Utility.GetValueDictStr(a, "clientCreated") is DateTime ? Utility.DateToServerStr((DateTime)a["clientCreated"]) : null;
                clientUpdated = Utility.GetValueDictStr(a, "clientUpdated") is DateTime ? Utility.DateToServerStr((DateTime)a["clientUpdated"]) : null;
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Two comments count as equal when id, created, updated, text and authorId all match.
        /// subjectId, subjectType, deleted and visibility are ignored. string.Compare is used for
        /// the timestamps because their getters can return null.
        /// </summary>
        public bool         IsEqual(Comment a)
        {
            return (this.id.CompareTo(a.id) == 0 &&
                string.Compare(this.created, a.created) == 0 &&
                string.Compare(this.updated, a.updated) == 0 &&
                this.text.CompareTo(a.text) == 0 &&
                this.authorId.CompareTo(a.authorId) == 0 );
        }
        /// <summary>
        /// Parses created by default, or updated when bCreated is false, with
        /// Utility.ServerStrToDate.
        /// </summary>
        public DateTime  GetDate(bool bCreated = true)
        {
            return Utility.ServerStrToDate(bCreated ? created : updated);
        }
        /// <summary>
        /// Builds the add body by string concatenation. JsonConvert.ToString quotes and escapes
        /// text, while authorId and the subjectId converted by Utility.UUIDToMongoId go between
        /// literal quotes as they are. The key is spelled authorID. Returns null after logging if
        /// anything throws.
        /// </summary>
        public string       ToStringAdd()
        {
            try
            {
                return "{\"text\":" + Newtonsoft.Json.JsonConvert.ToString(this.text) + ",\"authorID\":\"" + this.authorId + "\",\"subjectId\":\""+Utility.UUIDToMongoId(this.subjectId) + "\"}";
            }
            catch(Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while converting comment to string:" + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Same shape as ToStringAdd, but it sends the comment's own id unchanged in place of
        /// subjectId.
        /// </summary>
        public string ToStringUpdate()
        {
            try
            {
                return "{\"text\":" + Newtonsoft.Json.JsonConvert.ToString(this.text) + ",\"authorID\":\"" + this.authorId + "\",\"id\":\"" + this.id+ "\"}";
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while converting comment to string:" + ex.Message);
            }
            return null;
        }
        
        /// <summary>
        /// Resolves the clouds that show this comment and stops at the first source that answers.
        /// That is its own non-empty visibleInClouds, then the clouds containing a book whose id is
        /// subjectId, then the visibleInClouds of an annotation with that id, else a new empty
        /// list.
        /// </summary>
        public List<string> GetContainingClouds()
        {
            if (visibleInClouds != null && visibleInClouds.Count() > 0)
            {
                // Returns the comment's own list object, so a caller that changes the result
                // changes the comment.
                return visibleInClouds;
            }
            List<string> ret = new List<string>();
            RCBookResult book_result = DataMgr.Instance.GetBookResult();
            RCCloudResult c_result = DataMgr.Instance.GetCloudResult();
            // Both the book and cloud results must be loaded. If either is null, neither lookup
            // runs and the empty list is returned.
            if (book_result != null && c_result != null)
            {
                // if comment is on a book
                RCBook b = book_result.FindById(this.subjectId);
                if (b != null)
                {
                    // subjectId is tried as a book id first. A match ends the search, so the
                    // annotation lookup is skipped.
                    return c_result.FindAllCloudsContainingBook(b.id);
                }
                // if comment is on an annotation
                RCAnnotation a = AnnotationsHolder.Instance.GetAnnotationById(this.subjectId);
                if (a != null)
                {
                    return a.visibleInClouds;
                }
            }
            return ret;              
        }
        // A teacher can edit any comment.
        public bool CanBeEditedByMe()
        {
            // Any one of three checks grants the right. The login's user id equals authorId, or
            // the login has the teacher role, or that user is an admin of the cloud in
            // CloudsHolder.cloudId.
            return this.authorId.CompareTo(URLRequest.loginResult.GetUserId()) == 0 ||
                URLRequest.loginResult.hasTeacherRole() ||
                CloudsHolder.Instance.IsAdmin(URLRequest.loginResult.GetUserId(), CloudsHolder.cloudId);
        }
    }

    /// <summary>
    /// Container for the locally held comments. The list starts empty and is changed in place by
    /// Synchronize.
    /// </summary>
    [Serializable]
    public class RCCommentResult
    {
        public RCCommentResult()
        {

        }        
        public List<Comment> comment = new List<Comment>();
        /// <summary>
        /// Linear search by exact id. Returns null for a null or empty list, or when nothing
        /// matches.
        /// </summary>
        public  Comment FindById(string uid)
        {
            if (comment == null || comment.Count == 0)
            {
                return null;
            }
            foreach (Comment c in comment)
            {
                if (c.id.CompareTo(uid) == 0)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Merges newList into comment and returns true when callers should refresh. A null newList
        /// returns false without changes.
        /// </summary>
        public bool Synchronize(List<Comment> newList, bool isGetAll = false)
        {
            bool bNeedUpdate = false;
            if (newList == null)
            {
                return bNeedUpdate;
            }
            foreach (Comment newComment in newList)
            {
                // A stored comment matches when its id contains the incoming id as a substring,
                // and only the first match is used.
                var items = from a in comment
                            where a.id.Contains(newComment.id)
                            select a;
                Comment origItem = null;
                if (items.Count() > 0)
                {
                    origItem = items.ToArray()[0];
                }
                // deleted is parsed by Convert.ToBoolean, so "true" in any letter case means
                // deleted. An incoming deleted comment that is not stored locally is ignored.
                if (Convert.ToBoolean(newComment.deleted) && origItem != null)
                {
                    bNeedUpdate = true;
                    comment.Remove(origItem);
                }
                else if (!Convert.ToBoolean(newComment.deleted) && origItem == null)
                {                    
                    bNeedUpdate = true;
                    comment.Add(newComment);
                }
                else if (!Convert.ToBoolean(newComment.deleted) && origItem != null)
                {
                    // An existing comment is replaced in place by the new object, keeping its list
                    // position. It only counts as a change when the updated strings differ, so a
                    // resent copy with the same timestamp leaves the result false.
                    int index = comment.IndexOf(origItem);
                    if (index != -1)
                    {
                        comment[index] = newComment;
                    }
                    if (!newComment.updated.Equals(origItem.updated))
                    {
                        bNeedUpdate = true;
                    }
                }
            }
            // With isGetAll, newList is taken as the complete set, and stored comments whose id
            // equals no incoming id are dropped. For example, stored A, B, C with incoming A, C
            // removes B and returns true.
            if (isGetAll)
            {
                // Removals are gathered first because removing from comment while the foreach
                // walks it would throw.
                List<Comment> toRemove = new List<Comment>();
                foreach (Comment a in comment)
                {
                    bool bFind = false;
                    foreach (Comment newA in newList)
                    {
                        if (newA.id.Equals(a.id))
                        {
                            bFind = true;
                            break;
                        }
                    }
                    if (!bFind)
                    {
                        toRemove.Add(a);
                    }
                }
                foreach (Comment a in toRemove)
                {
                    comment.Remove(a);
                }
                if (toRemove.Count > 0)
                {
                    bNeedUpdate = true;
                }
            }
            return bNeedUpdate;
        }
    }
    
}
