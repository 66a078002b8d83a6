/*
 * Describes one library item and classifies it. An item is either media or a book, and every book
 * is exactly one of RCS, ACS or free, as decided by isRcsBook, isAcsBook and isFreeBook. Status,
 * path, cover and type queries all branch on that classification, usually checking for a local
 * copy through LocalCloudMgr first, and hand RCS work to the static RcsMgr. rcGetProperties and
 * rcGetBookbytesType combine the file stored through CloudsHolder with downloadURI and rcsData to
 * describe lock state, DRM kind and file type. Nothing is cached, so each answer follows the
 * current field values and local library contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace FenbeTor.Logic.RCLibrary
{
	[Serializable]
	public class RCBook
	{
		public string id;
		public string authorURI;
		public string published;
		public string dcLanguage;
		public string dcIssued;
		public string dcExtent;
		public string dcSource;
		public string authorName;
		public string isbn;
		public string author;
		public string description;
		public string title;
		public string imageURI;
		public string imageThumbnailURI;
		public string downloadURI;
		public string created;
		public string updated;
		public string deleted;
		public string owner;
		public string type;
		public string publisher;
		public System.Collections.Generic.IList<string> categories;
		public string epubURI;
		public string pdfURI;
		public Dictionary<string, object> options;

		public int fileSize;

		// IntLogin
		public IntLoginData intLoginData;
		public UserIntLoginData userIntLoginData;

		/// <summary>
		/// Backing field for rcsData. A non-null value alone makes IsRcs true, while isRcsBook also
		/// needs both tokens to be non-empty.
		/// </summary>
		private RCSBookData _rcs;

		public RCSBookData rcsData
		{
			get { return _rcs; }
			set { _rcs = value; }
		}

		// IntLogin
		public bool UseIntLoginCredentials()
		{
			// The checks run in a fixed order. A Windows LTI launch flag vetoes everything, then
			// an empty injectableJS vetoes, then nonRealLti wins over lti, so data flagged both
			// nonRealLti and lti is still used.
			if (intLoginData == null)
				return false;

		    if (intLoginData.ltiWinLaunch)
                return false;

            if (string.IsNullOrEmpty(intLoginData.injectableJS)) {
				return false;
			}

			if (intLoginData.nonRealLti) {
				return true;	// Use this info
			}

			if (intLoginData.lti) {
				return false;   // Actual LTI data is not used here
			}

			return true;	// Use this info too
		}

		public bool IsNonBook()
		{
			// An item is media when type is exactly "Media" or pdfURI is exactly "nonBook".
			// Everything else, including an item whose fields are both null, counts as a book.
			if (type != null && type.Equals("Media"))
				return true;

			if (pdfURI == null)
				return false;

			return pdfURI.CompareTo("nonBook") == 0;
		}

		public bool IsCommentingDisabled() {
			// The option value must be a boxed bool, or the cast throws. Failing the option, an
			// epubURI of exactly "DisableComments" also disables comments.
			if ((options != null) && options.ContainsKey("disableComments") && (options["disableComments"] != null) && ((bool)options["disableComments"])) {
				return true;
			}
			if (epubURI == null)
				return false;

            return epubURI.CompareTo("DisableComments") == 0;
		}

        public bool IsDrm()
        {
            // RCS books never count here, even with an ACS link. IndexOf > 0 means a URI that
            // starts with the marker does not match.
            if (downloadURI == null || isRcsBook())
                return false;

            return (downloadURI.IndexOf("URLLink.acsm?") > 0);
        }

        public string GetFileName()
        {
            if (downloadURI != null)
            {
                // Only .pdf or .epub extensions, matched case-insensitively, produce a name. For
                // example, id "42" with a downloadURI ending in "book.PDF" gives "42.PDF", keeping
                // the extension's case; any other extension or a null URI gives null.
                var ext = Path.GetExtension(downloadURI);
                if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".epub", StringComparison.OrdinalIgnoreCase))
                {
                    return id + ext;
                }
            }

            return null;
        }

		public bool IsRcs()
		{
			return rcsData != null;
		}

		public RCSBookData getRcs()
		{
			return rcsData;
		}

		public bool isBook()
		{
			return !IsNonBook();
		}

		public bool isImage()
		{
			// Only non-book items can qualify, judged by a lower-cased extension check on
			// downloadURI, so a book whose URI ends in .png still returns false.
			if (!isBook())
			{
				if(!string.IsNullOrEmpty(downloadURI)) {
					string loweredDownloadURI = downloadURI.ToLower();
					return loweredDownloadURI.EndsWith(".png") ||
										loweredDownloadURI.EndsWith(".jpeg") ||
										loweredDownloadURI.EndsWith(".jpg") ||
										loweredDownloadURI.EndsWith(".gif") ||
										loweredDownloadURI.EndsWith(".ico") ||
										loweredDownloadURI.EndsWith(".bmp");
				}
			}
			return false;
		}

		public Boolean isLocalBook()
		{
			if (isBook())
			{
				// Queries the LocalCloudMgr singleton on every call, and the returned item must
				// also carry the same id. Media items are never reported as local.
				RCBook localBook = LocalCloudMgr.Instance.FindById(id);
				if ((localBook != null) && (localBook.id.Equals(id)))
				{
					return true;
				}
			}
			return false;
		}

		public Boolean isAcsBook()
		{
			// A book without RCS tokens counts as ACS when its downloadURI is null, empty or
			// contains the ACS link marker. A book with an ordinary URL, such as one ending in
			// .epub, is free instead.
			return isBook() &&
				!isRcsBook() && (
					string.IsNullOrEmpty(downloadURI) ||
					downloadURI.Contains("URLLink.acsm"));
		}

		public Boolean isRcsBook()
		{
			if (!isBook())
			{
				return false;
			}
			RCSBookData rcs = getRcs();
			if (rcs == null)
			{
				return false;
			}
			// Both the licence token and the product token must be non-empty. rcsData with either
			// one missing leaves the book classified as ACS or free.
			if ((string.IsNullOrEmpty(rcs.getLicenceToken())) || (string.IsNullOrEmpty(rcs.getProductToken())))
			{
				return false;
			}
			return true;
		}

		public Boolean isDrmBook()
		{
			return isBook() && (isAcsBook() || isRcsBook());
		}

		public Boolean isFreeBook()
		{
			return isBook() && !isDrmBook();
		}

		public Boolean getUpdateStatus()
		{
			// RcsMgr is consulted only for RCS books; every other item reports no update.
			return isRcsBook() && RcsMgr.getUpdateStatus(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes));
		}

		public Boolean getBookAvailStatus()
		{
			// Order matters here. A local copy answers true before any licence check, so a local
			// RCS book never reaches RcsMgr.getAvailStatus. ACS books are available only with a
			// non-empty downloadURI, while free books and media always are.
			if (isLocalBook())
			{
				return getLocalBookAvailStatus();
			}

			if (isRcsBook())
			{
				return RcsMgr.getAvailStatus(this);
			}

			if (isAcsBook())
			{
				return getAcsBookAvailStatus();
			}

			if (isFreeBook())
			{
				return getFreeBookAvailStatus();
			}

			if ((!isBook()) && (getNonBookAvailStatus()))
			{
				return true;
			}

			return false;
		}

		public Boolean isExpired() {
		    // Only RCS books can be expired, judged by the integer status RcsMgr reports for this
		    // book.
		    return (isRcsBook() &&
		            RcsMgr.getAvailStatusInt(this) == 2);
		}

		public Boolean getLocalBookAvailStatus()
		{
			return true;
		}

		public Boolean getAcsBookAvailStatus()
		{
			return (getAcsLicenceFileUrl() != null) && (!(string.IsNullOrEmpty(getAcsLicenceFileUrl())));
		}

		public Boolean getFreeBookAvailStatus()
		{
			return true;
		}

		public Boolean getNonBookAvailStatus()
		{
			return true;
		}

		public Boolean getBookDownloadStatus()
		{
			// Every branch except RCS returns false, so only an RCS book that is not local can
			// report true, as RcsMgr decides for the book bytes.
			if (isLocalBook())
			{
				return getLocalBookDownloadStatus();
			}

			if (isRcsBook())
			{
				return RcsMgr.getDownloadStatus(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes));
			}

			if (isAcsBook())
			{
				return getAcsBookDownloadStatus();
			}

			if (isFreeBook())
			{
				return getFreeBookDownloadStatus();
			}

			if ((!isBook()) && (getNonBookDownloadStatus()))
			{
				return true;
			}
			return false;
		}

		public Boolean getLocalBookDownloadStatus()
		{
			return false;
		}

		public Boolean getAcsBookDownloadStatus()
		{
			return false;
		}

		public Boolean getFreeBookDownloadStatus()
		{
			return false;
		}

		public Boolean getNonBookDownloadStatus()
		{
			return false;
		}

        /// <summary>
        /// Each of these URL getters returns downloadURI unchanged; the kind of item only decides
        /// which caller uses it.
        /// </summary>
        public string getLocalBookFileUrl()
        {
            return downloadURI;
        }

        public string getAcsLicenceFileUrl()
        {
            return downloadURI;
        }

        public string getFreeBookFileUrl()
        {
            return downloadURI;
        }

        public string getNonBookFileUrl()
        {
            return downloadURI;
        }

		public string getCurrentBookbytesFilePath()
		{
			// Only the RCS branch can return a path, taken from RcsMgr. The local, ACS, free and
			// media branches call getters that return null, and a local RCS book also gets null
			// because the local check runs first.
			if (isLocalBook())
			{
				return getLocalBookFilePath();
			}

			if (isRcsBook())
			{
				return RcsMgr.getCurrentFilePath(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes));
			}

			if (isAcsBook())
			{
				return getAcsBookbytesFilePath();
			}

			if (isFreeBook())
			{
				return getFreeBookFilePath();
			}

			if (!isBook())
			{
				return getNonBookFilePath();
			}
			return null;
		}

		public string getLocalBookFilePath()
		{
			return null;
		}

		public string getAcsLicenceFilePath()
		{
			return null;
		}

		public string getAcsBookbytesFilePath()
		{
			return null;
		}

		public string getFreeBookFilePath()
		{
			return null;
		}

		public string getNonBookFilePath()
		{
			return null;
		}

		public string getCoverUrl()
		{
			// Every branch falls back to imageThumbnailURI; only an RCS book with a downloaded
			// thumbnail may return a different URL.
			if (isLocalBook())
			{
				return getGenericCoverUrl();
			}

			if (isRcsBook())
			{
				// Matches the downloaded thumbnail's path against RcsMgr's thumbnail download
				// candidates and returns the URL paired with that path. With no candidates, or no
				// path match, the generic thumbnail URI is used instead.
				string coverFilePath = getDownloadedCoverFilePath();
				if (!string.IsNullOrEmpty(coverFilePath))
				{
					RcsMgr.ResourcesIndexes resIndexes = RcsMgr.getResourcesIndexes(this);
					ServerEnvironment currServerEnv = ServerEnvironment.get();
					var downloadCandidates =
						RcsMgr.getDownloadCandidates(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail),
							currServerEnv, resIndexes);
					if (downloadCandidates.Count() == 0)
					{
						return getGenericCoverUrl();
					}
					foreach (FenbeTor.Logic.RCLibrary.RCBook.DownloadVariant downloadCandidate in
						downloadCandidates)
					{
						string coverUrl = downloadCandidate.url;
						string coverFilePathCandidate = downloadCandidate.filePath;
						if (coverFilePath.Equals(coverFilePathCandidate))
						{
							return coverUrl;
						}
					}
				}

				return getGenericCoverUrl();
			}

			if (isAcsBook())
			{
				return getGenericCoverUrl();
			}

			if (isFreeBook())
			{
				return getGenericCoverUrl();
			}

			if (!(isBook()))
			{
				return getGenericCoverUrl();
			}
			return null;
		}

		public string getGenericCoverUrl()
		{
			return imageThumbnailURI;
		}

		/**
		 * Returns the path to the downloaded cover
		 **/
		public string getDownloadedCoverFilePath()
		{
			// Three sources are tried in order, and each is used only if its file exists: the RCS
			// thumbnail path for an available RCS book, then the shared covers directory, then
			// RcsMgr's thumbnail path again. If none exists, the result is null.
			if (isRcsBook() && getBookAvailStatus())
			{
				string resourceFilePath = RcsMgr.getCurrentFilePath(
					this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
				if (System.IO.File.Exists(resourceFilePath))
				{
					return resourceFilePath;
				}
			}

			if (!string.IsNullOrEmpty(imageThumbnailURI) || isLocalBook()) {
				var sharedCoversDir = Utility.GetSharedCoversDir();
				// Shared covers are named by id plus .png and joined with a backslash, so id "42"
				// maps to the covers directory followed by \42.png.
				var sharedCoverFilePath = sharedCoversDir + "\\" + id + ".png";
				// A missing cover is generated from the title only for a local book whose
				// downloadURI extension is .epub in any case. This getter can therefore write a
				// file as a side effect.
				if (!File.Exists(sharedCoverFilePath) && isLocalBook()) {
					if (".epub".Equals((Path.GetExtension(downloadURI)).ToLower())) {
						Utility.CreateCover(this.title, sharedCoverFilePath);
					}
				}
				if (File.Exists(sharedCoverFilePath)) {
					return sharedCoverFilePath;
				}
			}

			// Old shared logic
			try {
				// Unlike the first check, this one runs for any item. Any exception from RcsMgr or
				// the file check is ignored, and the method returns null.
				string resourceFilePath = RcsMgr.getCurrentFilePath(
					this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
				if (System.IO.File.Exists(resourceFilePath)) {
					return resourceFilePath;
				}
			} catch (Exception) {
			}

			return null;
		}

		public Boolean getCoverDownloadStatus()
		{
			// Only an RCS book that is not local can report true; every other branch returns
			// false.
			if (isLocalBook())
			{
				return false;
			}

			if (isRcsBook())
			{
				return RcsMgr.getDownloadStatus(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
			}

			if (isAcsBook())
			{
				return false;
			}

			if (isFreeBook())
			{
				return false;
			}

			if (isBook())
			{
				return false;
			}

			return false;
		}

		public List<RCBook.DownloadVariant> getCoverDeleteCandidates()
		{
	        // Non-RCS items yield at most one entry, pairing imageThumbnailURI with whatever
	        // getDownloadedCoverFilePath finds, which may be the shared covers file. An empty list
	        // means there is nothing to delete.
	        if (isRcsBook()) {
	            return RcsMgr.getDeleteCandidates(this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
	        } else {
	            // generic
	            List<DownloadVariant> candidates =
	                new List<DownloadVariant>();
	            string resourceFilePath = getDownloadedCoverFilePath();
	            if (!string.IsNullOrEmpty(resourceFilePath)) {
	                DownloadVariant dv = new DownloadVariant(
	                        getGenericCoverUrl(),
	                        resourceFilePath);
	                candidates.Add(dv);
	            }
	            return candidates;
	        }
		}

		public List<RCBook.DownloadVariant> getBookbytesDeleteCandidates()
		{
		    // Local status is not checked here, so a local RCS book still goes to RcsMgr. Media
		    // items get an empty list.
		    if (isRcsBook()) {
		        return RcsMgr.getDeleteCandidates(
		            this, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes));
		    }

			if (isAcsBook())
			{
				return getAcsBookbytesDeleteCandidates();
			}

			if (isFreeBook())
			{
				return getFreeBookbytesDeleteCandidates();
			}

			return new List<DownloadVariant>();
		}

		/// <summary>
		/// Adds the licence URL and path only when both are non-empty, so the list holds zero or
		/// one entry.
		/// </summary>
		private List<RCBook.DownloadVariant> getAcsBookbytesDownloadCandidates()
		{
			List<DownloadVariant> candidates =
				new List<DownloadVariant>();
			string licenceUrl = getAcsLicenceFileUrl();
			string resourceFilePath = getAcsLicenceFilePath();
			if ((!string.IsNullOrEmpty(licenceUrl)) &&
				(!string.IsNullOrEmpty(resourceFilePath)))
			{
				DownloadVariant dv = new DownloadVariant(
					licenceUrl,
					resourceFilePath);
				candidates.Add(dv);
			}
			return candidates;
		}

		/// <summary>
		/// Same rule as the licence helper: the URL and path are added only when both are
		/// non-empty.
		/// </summary>
		private List<RCBook.DownloadVariant> getFreeBookbytesDownloadCandidates()
		{
			List<DownloadVariant> candidates =
				new List<DownloadVariant>();
			string bookbytesUrl = getFreeBookFileUrl();
			string bookbytesFilePath = getFreeBookFilePath();
			if ((!string.IsNullOrEmpty(bookbytesUrl)) &&
				(!string.IsNullOrEmpty(bookbytesFilePath)))
			{
				DownloadVariant dv = new DownloadVariant(
					bookbytesUrl,
					bookbytesFilePath);
				candidates.Add(dv);
			}
			return candidates;
		}

		private List<RCBook.DownloadVariant> getAcsBookbytesDeleteCandidates()
		{
			List<DownloadVariant> candidates =
				new List<DownloadVariant>();
			// An entry is added only when the bookbytes path is non-empty, and the URL paired with
			// it is downloadURI.
			string resourceFilePath = getAcsBookbytesFilePath();
			if (!string.IsNullOrEmpty(resourceFilePath))
			{
				DownloadVariant dv = new DownloadVariant(
					getAcsLicenceFileUrl(),
					resourceFilePath);
				candidates.Add(dv);
			}
			return candidates;
		}

		private List<RCBook.DownloadVariant> getFreeBookbytesDeleteCandidates()
		{
			List<DownloadVariant> candidates =
				new List<DownloadVariant>();
			string resourceFilePath = getFreeBookFilePath();
			if (!string.IsNullOrEmpty(resourceFilePath))
			{
				DownloadVariant dv = new DownloadVariant(
						getFreeBookFileUrl(),
						resourceFilePath);
				candidates.Add(dv);
			}
			return candidates;
		}

        public string getType()
        {
            // "Media" is reported for anything IsNonBook accepts; every other item is "eBook".
            if (isBook())
            {
                return "eBook";
            }
            return "Media";
        }

        public string getEbookType()
        {
            // RCS books are typed from RcsMgr's MIME type for the book bytes, ACS books from their
            // bookbytes path, and all other items from getCurrentBookbytesFilePath. A null source
            // gives null.
            if (isRcsBook())
            {
                return getGenericEbookType(
                    RcsMgr.getMimeType(this,
                    new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes)));
            } else if (isAcsBook()) {
                return getGenericEbookType(getAcsBookbytesFilePath());
            } else {
                return getGenericEbookType(getCurrentBookbytesFilePath());
            }
        }

        public string getGenericEbookType(string urlOrPath)
        {
            if (urlOrPath == null)
            {
                return null;
            }
			// The suffix starts after whichever comes later, the last dot or the last slash, so
			// both file names and MIME types work: "dir/book.epub" yields "epub" and
			// "application/pdf" yields "pdf". LastIndexOf returns -1 when the character is absent,
			// so the +1 turns that into 0 and the whole string is examined.
			int indexOfLastDot = urlOrPath.LastIndexOf(".") + 1;
			int indexOfLastSlash = urlOrPath.LastIndexOf("/") + 1;
			int indexOfRelevant = indexOfLastDot;
			if (indexOfLastSlash > indexOfLastDot) {
				indexOfRelevant = indexOfLastSlash;
			}
			if (indexOfRelevant < 0) {
				return null;
			}
			// A string that ends in a dot or slash leaves nothing after it, so the method returns
			// null.
			if (indexOfRelevant >= urlOrPath.Length) {
				return null;
			}
			string fileExtension = urlOrPath.Substring(indexOfRelevant);
            // Matching is case-insensitive and epub is tested first, so a suffix containing both
            // gives "EPub"; a suffix with neither gives null.
            if (fileExtension.ToLower().Contains("epub"))
            {
                return "EPub";
            }
            else if (fileExtension.ToLower().Contains("pdf"))
            {
                return "PDF";
            }

            return null;
        }

        public string getDrmType()
		{
			// RCS is tested before ACS, though the two never both hold. Free books and media
			// return null.
			if (isRcsBook())
			{
				return "RCS";
			}
			if (isAcsBook())
			{
				return "ACS";
			}
            return null;
        }

        public System.Collections.Generic.Dictionary<String, System.Object> rcGetProperties()
        {
            // Keys are added only in the cases that need them, so callers must treat an absent key
            // as unknown. k_isLocked is present in every non-empty result.
            const string key_downloadUri = "k_downloadUri";
            const string key_downloadedFilePath = "k_downloadedFilePath";
            const string key_bookbytesType = "k_bookbytesType";
            const string key_drmType = "k_drmType";
            const string key_isLocked = "k_isLocked";
            const string key_isUpdateAvailable = "k_isUpdateAvailable";
            
            System.Collections.Generic.Dictionary<string, System.Object> properties = 
                new System.Collections.Generic.Dictionary<string, System.Object>();
            RCSBookData rcsData = this.rcsData;
            string downloadURI = this.downloadURI;
            // Media is locked only when it has no download URI.
            if (this.IsNonBook())
            {
                properties[key_downloadUri] = downloadURI;
                properties[key_bookbytesType] = "Media";
                properties[key_isLocked] = downloadURI == null ? true : false;
                properties[key_isUpdateAvailable] = false;
                return properties;
            }

            // With neither a download URI nor RCS data, the item is reported as a locked "DRM
            // book" with no path and no drm type.
            if (downloadURI == null && rcsData == null)
            {
                properties[key_bookbytesType] = "DRM book";
                properties[key_isLocked] = true;
                properties[key_isUpdateAvailable] = false;
                return properties;
            }

            // At try to find the path to the already-downloaded resource
            string downloadedFilePath = CloudsHolder.Instance.GetBookPath(this.id);
            // File.Exists returns false for a null path, so a missing path and a missing file both
            // become null here.
            if (!System.IO.File.Exists(downloadedFilePath))
            {
                downloadedFilePath = null;
            }
            // At try to determine the download type (file extension) from the file path
            string downloadType = null;
            if (!string.IsNullOrEmpty(downloadedFilePath))
            {
                // The type is the stored file's extension, upper-cased and without the dot; for
                // example, a file named book.epub gives "EPUB".
                downloadType = System.IO.Path.GetExtension(downloadedFilePath).ToUpper().Replace(".", "");
            }

            // Without RCS data the item is unlocked. For an ACS link, a stored file whose path has
            // exactly four hyphens is not counted as the downloaded book, so the type falls back
            // to "DRM book". For any other URI, a stored file is reported and its extension, or
            // else the URI's extension, becomes the type.
            if (rcsData == null && !string.IsNullOrEmpty(downloadURI))
            {
                properties[key_downloadUri] = downloadURI;
                properties[key_isLocked] = false;
                properties[key_isUpdateAvailable] = false;
                bool isBookDownloaded = false;
                bool isacsm = downloadURI.IndexOf("URLLink.acsm") > 0;
                if (!string.IsNullOrEmpty(downloadedFilePath))
                {
                    isBookDownloaded = true;
                    if (isacsm)
                    {
                        if (downloadedFilePath.Count(f => f == '-') == 4)
                        {
                            isBookDownloaded = false;
                        }
                    }
                    if (!isacsm && !isBookDownloaded)
                    {
                        downloadType = System.IO.Path.GetExtension(downloadURI).Replace(".", "");
                    }
                    if (isBookDownloaded)
                    {
                        properties[key_downloadedFilePath] = downloadedFilePath;
                    }
                }

                if (string.IsNullOrEmpty(downloadType) && !isacsm)
                {
                    // At try to determine the download type (file extension) from the resource URL
                    downloadType = System.IO.Path.GetExtension(downloadURI).ToUpper().Replace(".", "");
                }
                if (!string.IsNullOrEmpty(downloadType))
                {
                    properties[key_bookbytesType] = downloadType;
                }
                if (isacsm)
                {
                    properties[key_drmType] = "ACS";
                    if (!isBookDownloaded)
                    {
                        properties[key_bookbytesType] = "DRM book";
                    }
                }
                return properties;
            }
            else if (String.IsNullOrEmpty(downloadURI) && rcsData != null)
            {
                properties[key_isLocked] = true;
                properties[key_isUpdateAvailable] = false;
                properties[key_drmType] = "RCS";
                // Without a stored file, the type comes from RcsMgr's MIME type for the book
                // bytes.
                if (string.IsNullOrEmpty(downloadType))
                {
                    downloadType = this.getGenericEbookType(
                        RcsMgr.getMimeType(this,
                        new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes)));
                }

                if (this.isRcsBook() && this.getBookAvailStatus())
                {
                    properties[key_isLocked] = false;
                    if (!string.IsNullOrEmpty(downloadedFilePath))
                    {
                        if (downloadedFilePath.Count(f => f == '-') == 4)
                        {
                            properties[key_downloadedFilePath] = downloadedFilePath;
                        }
                    }
                    properties[key_isUpdateAvailable] = 
                        getUpdateStatus() && !string.IsNullOrEmpty(downloadedFilePath);
                }

                if (!string.IsNullOrEmpty(downloadType))
                {
                    properties[key_bookbytesType] = downloadType;
                }
                return properties;
            }
            else if (!String.IsNullOrEmpty(downloadURI) && rcsData != null)
            {              
                properties[key_isLocked] = false;
                properties[key_downloadUri] = downloadURI;
                bool isBookDownloaded = this.isRcsBook() && this.getBookAvailStatus();
                if (isBookDownloaded)
                {
                    properties[key_isUpdateAvailable] = getUpdateStatus();
                }
                if (!string.IsNullOrEmpty(downloadedFilePath))
                {
                    if (downloadedFilePath.Count(f => f == '-') != 4)
                    {
                        // UDRM
                        properties[key_drmType] = "ACS";
                        if (!string.IsNullOrEmpty(downloadType))
                        {
                            properties[key_bookbytesType] = downloadType;
                        }
                        properties[key_downloadedFilePath] = downloadedFilePath;
                        if (isBookDownloaded)
                        {
                            properties[key_isUpdateAvailable] = true;
                        }
                    } else if (isBookDownloaded)
                    {
                        // RCS
                        properties[key_drmType] = "RCS";
                        if (!string.IsNullOrEmpty(downloadType))
                        {
                            properties[key_bookbytesType] = downloadType;
                        }
                        // For an RCS file, the URI key set above is removed, so callers see only
                        // the local path.
                        properties.Remove(key_downloadUri);
                        properties[key_downloadedFilePath] = downloadedFilePath;
                    } else
                    {
                        // UDRM overrides RCS
                        properties.Remove(key_downloadedFilePath);
                        properties[key_bookbytesType] = "DRM book";
                        properties[key_drmType] = "ACS";
                    }
                }
                else
                {
                    // Not downloaded. Let's decide if it's UDRM or RCS
                    properties[key_isUpdateAvailable] = false;
                    // With no stored file, an available RCS book is typed from its MIME type and
                    // loses the URI key; otherwise the item is an ACS "DRM book".
                    if (isBookDownloaded)
                    {
                        // RCS
                        properties.Remove(key_downloadUri);
                        downloadType = this.getGenericEbookType(
                            RcsMgr.getMimeType(this,
                            new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes)));
                        if (!string.IsNullOrEmpty(downloadType))
                        {
                            properties[key_bookbytesType] = downloadType;
                        }
                        properties[key_drmType] = "RCS";
                    } else
                    {
                        // UDRM when book is not downloaded and cannot be downloaded
                        properties[key_bookbytesType] = "DRM book";
                        properties[key_drmType] = "ACS";
                    }
                }
                return properties;
            }
            // Reached only when downloadURI is the empty string and rcsData is null, which gives
            // an empty dictionary.
            return properties;
        }

        /// <summary>
        /// Follows the same case split as rcGetProperties but returns only the type. The two can
        /// differ: an ACS-link item whose stored file has four hyphens returns that file's
        /// extension here, where rcGetProperties reports "DRM book".
        /// </summary>
        public string rcGetBookbytesType()
        {
            RCSBookData rcsData = this.rcsData;
            string downloadURI = this.downloadURI;
            if (this.IsNonBook())
            {
                return "Media";
            }
            
            if (downloadURI == null && rcsData == null)
            {
                return "DRM book";
            }
            
            string downloadedFilePath = CloudsHolder.Instance.GetBookPath(this.id);
            if (!System.IO.File.Exists(downloadedFilePath))
            {
                downloadedFilePath = null;
            }
            string downloadType = null;
            if (!string.IsNullOrEmpty(downloadedFilePath))
            {
                downloadType = System.IO.Path.GetExtension(downloadedFilePath).ToUpper().Replace(".", "");
            }

            // An ACS link with no stored file leaves downloadType null and falls through to the
            // final return.
            if (rcsData == null && !string.IsNullOrEmpty(downloadURI))
            {
                bool isBookDownloaded = false;
                bool isacsm = downloadURI.IndexOf("URLLink.acsm") > 0;
                if (!string.IsNullOrEmpty(downloadedFilePath))
                {
                    isBookDownloaded = true;
                    if (isacsm)
                    {
                        if (downloadedFilePath.Count(f => f == '-') == 4)
                        {
                            isBookDownloaded = false;
                        }
                    }
                    if (!isacsm && !isBookDownloaded)
                    {
                        downloadType = System.IO.Path.GetExtension(downloadURI).Replace(".", "");
                    }
                }

                if (string.IsNullOrEmpty(downloadType) && !isacsm)
                {
                    downloadType = System.IO.Path.GetExtension(downloadURI).ToUpper().Replace(".", "");
                }
                if (!string.IsNullOrEmpty(downloadType))
                {
                    return downloadType;
                }
            }
            else if (String.IsNullOrEmpty(downloadURI) && rcsData != null)
            {
                if (string.IsNullOrEmpty(downloadType))
                {
                    downloadType = this.getGenericEbookType(
                        RcsMgr.getMimeType(this,
                        new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes)));
                }

                if (!string.IsNullOrEmpty(downloadType))
                {
                    return downloadType;
                }
                return null;
            }
            else if (!String.IsNullOrEmpty(downloadURI) && rcsData != null)
            {                
                bool isBookDownloaded = this.isRcsBook() && this.getBookAvailStatus();
                if (!string.IsNullOrEmpty(downloadedFilePath))
                {
                    if (downloadedFilePath.Count(f => f == '-') != 4)
                    {
                        // UDRM
                        return downloadType;
                    } else if (isBookDownloaded)
                    {
                        // RCS
                        return downloadType;
                    } else
                    {
                        // UDRM overrides RCS
                        return "DRM book";
                    }
                }
                else
                {
                    // Not downloaded. Let's decide if it's UDRM or RCS
                    if (isBookDownloaded)
                    {
                        // RCS
                        downloadType = this.getGenericEbookType(
                            RcsMgr.getMimeType(this,
                            new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes)));
                        if (!string.IsNullOrEmpty(downloadType))
                        {
                            return downloadType;
                        }
                        return null;
                    } else
                    {
                        // UDRM when book is not downloaded and cannot be downloaded
                        return "DRM book";
                    }
                }
            }
            // Also reached when downloadURI is the empty string and there is no RCS data,
            // returning the stored file's extension or null.
            return downloadType;
        }

		public enum ErrorDescrKeys : int
		{
			ErrLicenceExpiredShort,
			ErrLicenceExpiredLong,
			ErrNotPurchasedBook,
			ErrNotPurchasedContent,
			ErrNotSupported
		}

		/// <summary>
		/// Each message ends with a newline and the title. The two expiry messages differ only in
		/// whether RcsMgr's expiry date is shown in the short or long local format, and an unknown
		/// key gives the empty string.
		/// </summary>
		public string GetErrorDescr(RCBook.ErrorDescrKeys key)
		{
			if (key == RCBook.ErrorDescrKeys.ErrLicenceExpiredShort)
			{
				return (
					"This title licence expired on " +
						(Utility.DateToLocalStrShort(
								Utility.ServerStrToDate(RcsMgr.getExpireDate(this)))) +
						"\nTitle: " + title);
			}
			else if (key == RCBook.ErrorDescrKeys.ErrLicenceExpiredLong)
			{
				return (
					"This title licence expired on " +
						(Utility.DateToLocalStr(
							Utility.ServerStrToDate(RcsMgr.getExpireDate(this)))) +
						"\nTitle: " + title);
			}
			else if (key == RCBook.ErrorDescrKeys.ErrNotPurchasedBook)
			{
				return ("You cannot download this book until you have purchased it." +
					"\nTitle: " + title);
			}
			else if (key == RCBook.ErrorDescrKeys.ErrNotPurchasedContent)
			{
				return ("You cannot open this content until you have purchased it." +
					"\nTitle: " + title);
			}
			else if (key == RCBook.ErrorDescrKeys.ErrNotSupported)
			{
				return ("This book is not supported." +
					"\nTitle: " + title);
			}

			return "";
		}

		/// <summary>
		/// Pairs a source URL with a local file path. The two-argument constructor leaves fileSize
		/// at -1.
		/// </summary>
		public class DownloadVariant
		{
			public string url;
			public string filePath;
			// Valid range: 0..Long.MAX_VALUE; invalid value: -1
			public long fileSize = -1;

			public DownloadVariant(string url, string filePath, long fileSize)
			{
				this.url = url;
				this.filePath = filePath;
				this.fileSize = fileSize;
			}

			public DownloadVariant(string url, string filePath)
			{
				this.url = url;
				this.filePath = filePath;
			}
		}
	}
}
