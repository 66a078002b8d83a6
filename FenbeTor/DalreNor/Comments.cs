/*
 * Turns the stored comments of one subject into bindable rows. GetFromSubject reads records
 * through DbMgr, resolves author names through DataMgr and adds one CommItem per record with a
 * 1-based position. Each CommItem keeps plain stored values and recomputes its link, media and
 * star values on every read. It also raises change notices for the star values when StarMgr fires
 * its update event. The static Comments._self points at the last constructed or loaded collection,
 * and row controls find their items by id through it.
 */
namespace DalreNor
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using FenbeTor.Logic.RCLibrary;

    /// <summary>
    /// Row model for a comment view. Several properties have empty setters, so assigned values are
    /// discarded and the getters always recompute.
    /// </summary>
    public class CommItem : INotifyPropertyChanged
    {
        public CommItem()
        {
            // Each row subscribes to the static star update event, which lets its star count
            // refresh without reloading the list.
            StarMgr.SendUpdateStars += UpdateStars;
        }

        public event PropertyChangedEventHandler PropertyChanged = null;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string id
        {
            get;
            set;
        }
        public string text
        {
            get;
            set;
        }
        /// <summary>
        /// Returns the text up to the first occurrence of the detected link. For example, "see x.y
        /// now" with link "x.y" gives "see ". With no link, or a link not found in the text, the
        /// whole text is returned.
        /// </summary>
        public string textBeforeLink
        {
            get
            {
                string str = this.text;
                string link = this.mLink;
                if (!string.IsNullOrEmpty(link))
                {
                    int n = str.IndexOf(link);
                    if (n > -1)
                    {
                        return str.Substring(0, n);
                    }
                }
                return str;
            }
        }

        /// <summary>
        /// Returns what follows the first occurrence of the link, such as " now" in the example
        /// above. It returns an empty string when there is no link, so the before and after parts
        /// never repeat text.
        /// </summary>
        public string textAfterLink
        {
            get
            {
                string str = this.text;
                string link = this.mLink;
                if (!string.IsNullOrEmpty(link))
                {
                    int n = str.IndexOf(link);
                    if (n > -1)
                    {
                        return str.Substring(n + link.Length);
                    }
                }
                return "";
            }
        }

        public string date
        {
            get;
            set;
        }
        public string userName
        {
            get;
            set;
        }
        public string thumbnail
        {
            get;
            set;
        }

        private string _stars = "0";
        /// <summary>
        /// The getter always asks StarMgr for the current count, so the backing field only decides
        /// whether an assignment raises a change notice.
        /// </summary>
        public string stars
        {
            get
            {
                return StarMgr.Instance.FindStarNum(this.id); ;
            }
            set
            {
                if (this._stars != value)
                {
                    this._stars = value;
                    this.OnPropertyChanged("stars");
                }
            }
        }

        /// <summary>
        /// Picks the filled or the empty star style from application resources, depending on
        /// whether the current user starred this comment. The result is null if the resource is
        /// missing or is not a Style.
        /// </summary>
        public System.Windows.Style starStyle
        {
            get
            {
                if (StarMgr.Instance.IsStarredByMe(this.id))
                {
                    return Application.Current.Resources["ButtonStar"] as System.Windows.Style;
                }
                return Application.Current.Resources["ButtonStarEmpty"] as System.Windows.Style;
            }
            set
            {
            }
        }

        /// <summary>
        /// Recomputed from the text on every read, so textBeforeLink, textAfterLink, mediaImage and
        /// mLinkVisibility each run link detection again.
        /// </summary>
        public string mLink
        {
            get
            {
                return new UtilMedia().GetHttpLinkFromText(this.text);
            }
            set
            {
            }
        }

        /// <summary>
        /// For YouTube links, the thumbnail comes from a configurable parameter filled with the
        /// video id. For Vimeo links, it comes from the parser's out argument. Any other link, or
        /// no link, yields null.
        /// </summary>
        public string mediaImage
        {
            get
            {
                string mediaImage = null;
                string link = this.mLink;
                if (!string.IsNullOrEmpty(link))
                {
                    ReqParser rp = new ReqParser();
                    if (rp.IsYouTubeUrl(link))
                    {
                        mediaImage = DataMgr.GetStringForConfigurableParam(ConfigurableParams.GOOGLE_MEDIA_THUMBNAIL, rp.GetYouTubeVideoId(link), false);
                    }
                    else if (rp.IsVimeoUrl(link))
                    {
                        rp.GetVimeoDescriptionAndThumbnail(link, out mediaImage);
                    }
                }
                return mediaImage;
            }
            set
            {
            }
        }

        public string commentNum
        {
            get
            {
                return "Comment";
            }
            set
            {
            }
        }

        public Visibility mLinkVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(this.mLink))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
            set
            {
            }
        }

        public Visibility isLocalVis
        {
            get;
            set;
        }
        public Visibility isEditableVis
        {
            get;
            set;
        }
        public Visibility canBeDeletedVis
        {
            get;
            set;
        }

        /// <summary>
        /// Collapsed when the comment's subjectId resolves to another known comment, meaning this
        /// comment is a reply. Visible otherwise, including when the comment itself is not found in
        /// CommentMgr.
        /// </summary>
        public Visibility isConversationVis
        {
            get
            {
                Comment c = CommentMgr.Instance.FindById(this.id);
                if (c != null)
                {
                    c = CommentMgr.Instance.FindById(c.subjectId);
                    if (c != null)
                    {
                        return Visibility.Collapsed;
                    }
                }
                return Visibility.Visible;
            }
            set
            {
            }
        }

        public int idx { get; set; }
        public string commentIdx
        {
            get
            {
                // For example, idx 3 gives "Comment #3".
                return string.Format("Comment #{0}", this.idx);
            }
            set
            {
            }
        }

        /// <summary>
        /// Raises change notices for both star properties, so bindings read them again from
        /// StarMgr.
        /// </summary>
        public void UpdateStars()
        {
            OnPropertyChanged("stars");
            OnPropertyChanged("starStyle");
        }
    }

    public class Comments : AsyncObservableCollection<CommItem>
    {
        /// <summary>
        /// Static pointer to the last instance that was constructed or loaded; row controls look up
        /// items through it.
        /// </summary>
        public static Comments _self;

        public Comments()
        {
            _self = this;
        }

 

        /// <summary>
        /// Replaces the contents with the subject's comments. It converts the id with
        /// UUIDToMongoId, clears the list, fetches ids and then records, and adds each record in
        /// the returned order with idx counting from 1.
        /// </summary>
        public void GetFromSubject(string subjId)
        {
            _self = this;
            subjId = Utility.UUIDToMongoId(subjId);
            this.Clear();

            List<string> ids = DbMgr.Instance.GetCommentsIdsForSubject(subjId, 100);
            List<Comment> comments = DbMgr.Instance.GetRcCommentsByIds(ids);
            var me = DataMgr.Instance.GetUserResult();

            int idx = 1;
            foreach (Comment c in comments)
            {
                string userName = DataMgr.Instance.GetUserCloudBookTitle(null, c.authorId);
                // A row may be deleted exactly when it may be edited.
                var isEditable = c.CanBeEditedByMe();
                var canBeDeleted = isEditable;

                // A row is flagged as local while its record has a pending add or a pending
                // update.
                this.Add(new CommItem
                {
                    id = c.id,
                    text = c.text,
                    date = Utility.GetFriendlyDate(Utility.ServerStrToDate(c.updated)),
                    userName = userName,
                    idx = idx,
                    isLocalVis = c.addLater || c.updateLater ? Visibility.Visible : Visibility.Collapsed,
                    isEditableVis = isEditable ? Visibility.Visible : Visibility.Collapsed,
                    canBeDeletedVis = canBeDeleted ? Visibility.Visible : Visibility.Collapsed
                });
                idx++;
            }
        }

        /// <summary>
        /// Converts the given id with UUIDToMongoId, then compares it with each item's id in order.
        /// Returns null for an empty collection or when nothing matches.
        /// </summary>
        public CommItem FindById(string uid)
        {
            uid = Utility.UUIDToMongoId(uid);
            if (this.Items == null || this.Items.Count == 0)
            {
                return null;
            }
            foreach (CommItem item in this.Items)
            {
                if (item.id.CompareTo(uid) == 0)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands out the base collection's inner Items list rather than building a new list.
        /// </summary>
        public IList<CommItem> GetItems()
        {
            return this.Items;
        }
    }
}
