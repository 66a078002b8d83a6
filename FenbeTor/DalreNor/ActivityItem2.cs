/*
 * A view-model row for an activity list that wraps either an annotation or a comment, chosen by
 * isComment. Nearly every derived getter branches on that flag and reads the matching object, so
 * isComment and the matching annotation or comment must be set before a view reads them. Text is
 * split around the first http link that UtilMedia finds, so a view can show the text before the
 * link, the link itself and the text after it. The same link picks a YouTube or Vimeo thumbnail.
 * Only id raises PropertyChanged; every other value is an auto-property or is recomputed on each
 * read.
 */
using System;
using System.ComponentModel;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor {
	public class ActivityItem2: INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The null check lets the event be raised safely when no view has subscribed.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private string _id = string.Empty;

		public string id {
			get { return _id; }
			set {
				// Assigning the same id again raises no notification.
				if (_id != value) {
					_id = value;
					OnPropertyChanged("id");
				}
			}
		}

		/// <summary>
		/// For a comment row this reads from comment, otherwise from annotation; reading it while
		/// the matching object is unset throws a NullReferenceException.
		/// </summary>
		public string text {
			get {
				if (!this.isComment)
					return this.annotation.text;
				else
					return this.comment.text;
			}
		}

		public string textBeforeLink {
			get {
				String txt = this.text;
				String lnk = this.mLink;
				if (!String.IsNullOrEmpty(lnk)) {
					int i = txt.IndexOf(lnk);
					if (i > -1)
						return txt.Substring(0, i);
				}

				return txt;
			}
		}

		public string textAfterLink {
			get {
				String txt = this.text;
				String lnk = this.mLink;
				if (!String.IsNullOrEmpty(lnk)) {
					int i = txt.IndexOf(lnk);
					if (i > -1)
						return txt.Substring(i + lnk.Length);
				}

				// With no link found, textBeforeLink already holds the whole text, so returning ""
				// here keeps it from being shown twice.
				return "";

			}
		}

		public string quote {
			get {
				if (!this.isComment)
					return this.annotation.selectedText;
				else
					return "";
			}
		}

		public string date {
			get {
				if (!this.isComment)
					return this.annotation.GetFriendlyDate();
				else
					return Utility.GetFriendlyDate(this.comment.GetDate(true));
			}
		}

		public string userCloudBookTitle {
			get {
				if (!this.isComment)
					return DataMgr.Instance.GetUserCloudBookTitle(this.annotation.book, this.annotation.author);
				else
					return DataMgr.Instance.GetUserCloudBookTitle(this.comment.subjectId, this.comment.authorId);
			}
		}

		public bool isComment {
			get;
			set;
		}

		public bool isLast {
			get;
			set;
		}

        public DateTime dt {
			get {
				if (!this.isComment)
					return this.annotation.GetDate(false);
				return this.comment.GetDate(false);
			}
		}

		public string mLink {
			// The link is parsed from text again on every read, and the setter discards its value.
			get { return new UtilMedia().GetHttpLinkFromText(this.text); }
			set { }
		}

		public string mediaImage {
			get {
				String mImage = null;
				// YouTube links fill the configurable thumbnail template with the video id, and
				// Vimeo links ask ReqParser for a thumbnail. Any other link, or no link at all,
				// leaves the result null.
				if (!String.IsNullOrEmpty(this.mLink)) {
					ReqParser rp = new ReqParser();
					if (rp.IsYouTubeUrl(this.mLink)) {
						String vid = rp.GetYouTubeVideoId(this.mLink);
						mImage = DataMgr.GetStringForConfigurableParam(ConfigurableParams.CONFIGPARAM_YOUTUBE_THUMBURL, vid, false);
					}
					else if (rp.IsVimeoUrl(this.mLink)) {

						String thumb;
						rp.GetVimeoDescriptionAndThumbnail(this.mLink, out thumb);
						mImage = thumb;
					}
				}

				return mImage;
			}
			set { }
		}


		public System.Windows.Visibility isQuoteVisible {
			get {
				// The quote area is shown only for annotations, because quote returns "" for
				// comments.
				if (!this.isComment)
					return System.Windows.Visibility.Visible;
				else
					return System.Windows.Visibility.Collapsed;
			}
		}

		public System.Windows.Visibility isLastVisible {
			get {
				return System.Windows.Visibility.Collapsed;
			}
		}

		public string commentNum {
			get {
				return "Comment";
			}
			set { }
		}

		public System.Windows.Visibility mLinkVisibility {
			get {
				if (!String.IsNullOrEmpty(this.mLink)) {
					return System.Windows.Visibility.Visible;
				}
				else {
					return System.Windows.Visibility.Collapsed;
				}
			}
			set { }
		}

		public System.Windows.Visibility isLocalVis {
			get;
			set;
		}

		public System.Windows.Visibility isEditableVis {
			get;
			set;
		}

		public System.Windows.Visibility canBeDeletedVis {
			get;
			set;
		}

		public RCAnnotation annotation {
			get;
			set;
		}

		public Comment comment {
			get;
			set;
		}

		public RCUser user {
			get;
			set;
		}
	}
}
