/*
 * Wraps a book id as a bindable item for the book grid. The constructor resolves the RCBook once,
 * looking first in the DataMgr book result and then in LocalCloudMgr. Most getters work their
 * value out again on each read from the file system and the shared managers. The ids "add_media"
 * and "add_local" mark placeholder tiles that get fixed icons and no menu. coverImg, lockImg and
 * lockImgOpacity have setters that store a field the getter does not read and raise the change
 * event, which makes a binding re-read the computed value.
 */
using System;
using System.ComponentModel;
using System.IO;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    public class BookItem2 : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, with this item as sender; when no handler is
        /// attached nothing happens.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private String _coverImg = String.Empty;
        private String _lockImg = String.Empty;
        private String _npages = "";

        /// <summary>
        /// Set once in the constructor and stays null when DataMgr has no book result yet, because
        /// the LocalCloudMgr fallback is only tried inside that check; the download-icon getters
        /// and bookType depend on it.
        /// </summary>
        private RCBook book = null;
        private double _lockImgOpacity;

        /// <summary>
        /// Read by isDownloadingVis, but changing it raises no event, so the isDownloadingVis
        /// notification sent by the downlPrc setter is what refreshes that binding.
        /// </summary>
        public bool isDownloading = false;
        private double _downlPrc = 0.0f;

        /// <summary>
        /// Resolves the book from bid but does not assign id; callers set id separately, and it
        /// must be non-null before the id-based getters run because they call CompareTo on it.
        /// </summary>
        public BookItem2(String bid)
        {
            var res = DataMgr.Instance.GetBookResult();
            if (res != null)
            {
                book = res.FindById(bid);
                if (book == null)
                {
                    book = LocalCloudMgr.Instance.FindById(bid);
                }
            }
        }

        public String id { get; set; }
        public string coverImg
        {
            get
            {
                // the cover image is a wpf Image.Source so we return a string
                string path = BookCoverMgr.Instance.GetCoverFilePath(id);
                if (String.IsNullOrEmpty(path))
                {
                    path = GetCoverFilePath();
                }

                return path;
            }
            set
            {
                if (_coverImg != value)
                {
                    _coverImg = value;
                    OnPropertyChanged("coverImg");
                }
            }
        }

        public String title { get; set; }
        public String cloudId { get; set; }
               

        public String lockImg
        {
            get
            {
                // The add-media placeholder never shows a lock.
                if (this.id.CompareTo("add_media") == 0)
                    return null;
                var res = DataMgr.Instance.GetBookResult();
                if (res != null)
                {
                    var book = res.FindById(this.id);
                    // The lock shows only for a book found in the DataMgr result whose k_isLocked
                    // property converts to true; unlike the cover lookup there is no LocalCloudMgr
                    // fallback here.
                    if (book != null && Convert.ToBoolean(Utility.GetValueDictStr(book.rcGetProperties(), "k_isLocked")))
                        return "pack://application:,,,/Resources/Icons/icon_lock.png";
                }
                return null;
            }
            set
            {
                if (_lockImg != value)
                {
                    _lockImg = value;
                    OnPropertyChanged("lockImg");
                }
            }
        }

        /// <summary>
        /// Placeholder ids get fixed pack URIs. Any other id gets the book's downloaded cover path
        /// if that file exists, otherwise null. The result is also null when DataMgr has no book
        /// result loaded.
        /// </summary>
        public string GetCoverFilePath()
        {
            string path = null;
            String id = this.id;
            if (id.CompareTo("add_media") == 0)
                path = "pack://application:,,,/Resources/Icons/curate_content.png";
            if (id.CompareTo("add_local") == 0)
                path = "pack://application:,,,/Resources/Icons/add_book.png";

            var res = DataMgr.Instance.GetBookResult();
            // The path == null check keeps the placeholder ids from being looked up as books.
            if (res != null && path == null)
            {
                var book = res.FindById(id);
                if (book == null)
                {
                    book = LocalCloudMgr.Instance.FindById(id);
                }
                if (book != null)
                {
                    string desiredPath = book.getDownloadedCoverFilePath();
                    if (File.Exists(desiredPath))
                    {
                        path = desiredPath;
                    }
                   
                }
            }

            return path;
        }

        public double lockImgOpacity
        {
            get
            {
                // Reads coverImg, so each read repeats the cover lookup and file check: 1.0 when a
                // cover path exists, 0.6 when none does.
                if (!String.IsNullOrEmpty(this.coverImg))
                {
                    return 1.0;
                }
                else
                    return 0.6;
            }
            set
            {
                if (_lockImgOpacity != value)
                {
                    _lockImgOpacity = value;
                    OnPropertyChanged("lockImgOpacity");
                }
            }
        }

        public double downlPrc
        {
            get
            {
                return _downlPrc;
            }
            set
            {
                if (_downlPrc != value)
                {
                    _downlPrc = value;
                    OnPropertyChanged("downlPrc");
                }
                // Raised on every assignment, even when the percentage is unchanged, so setting
                // downlPrc after flipping isDownloading refreshes the visibility.
                OnPropertyChanged("isDownloadingVis");
            }
        }

        public System.Windows.Visibility isDownloadingVis
        {
            get
            {
                if (isDownloading == false)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility is3dotsVisible
        {
            get
            {
                if (this.id.CompareTo("add_media") == 0)
                    return System.Windows.Visibility.Collapsed;
                if (this.id.CompareTo("add_local") == 0)
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public System.Windows.Visibility isVisibleIconMedia
        {
            get
            {
                // Always Collapsed, so the media checks at the top of the two download-icon
                // getters never return early.
                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility isVisibleIconBookDownloaded
        {
            get
            {
                // Visible only when the book was resolved and the file at CloudsHolder.GetBookPath
                // exists; the not-downloaded getter below is its complement for resolved books,
                // and both are Collapsed when book is null.
                if (this.isVisibleIconMedia == System.Windows.Visibility.Visible)
                    return System.Windows.Visibility.Collapsed;
                if (book != null)
                {
                    var bookFileName = CloudsHolder.Instance.GetBookPath(this.id);
                    if (System.IO.File.Exists(bookFileName)) {
                        return System.Windows.Visibility.Visible;

                    }
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility isVisibleIconBookNotDownloaded
        {
            get
            {
                if (this.isVisibleIconMedia == System.Windows.Visibility.Visible)
                    return System.Windows.Visibility.Collapsed;
                if (book != null)
                {
                    var bookFileName = CloudsHolder.Instance.GetBookPath(this.id);
                    if (!System.IO.File.Exists(bookFileName))
                    {
                        return System.Windows.Visibility.Visible;

                    }
                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public String iconPicture
        {
            get
            {
                // Looks the book up again instead of using the field. A non-book gets one glyph,
                // and a book gets one of two glyphs depending on whether its file exists. An
                // unresolved id, or no DataMgr result, yields an empty string.
                var res = DataMgr.Instance.GetBookResult();
                if (res != null)
                {
                    var book = res.FindById(this.id);
                    if (book == null)
                    {
                        book = LocalCloudMgr.Instance.FindById(this.id);
                    }
                    if (book != null)
                    {
                        if (book.IsNonBook())
                        {
                            return "\uf38c";
                        }
                        var bookFileName = CloudsHolder.Instance.GetBookPath(this.id);
                        if (File.Exists(bookFileName))
                            return "\uf3e8";
                        else
                            return "\uf3e7";
                    }
                }
                return "";
            }
        }

        public String nPages
        {
            get
            {
                return _npages;
            }
            set
            {
                if (_npages != value)
                {
                    _npages = value;
                    OnPropertyChanged("nPages");
                }
                // Raised on every assignment so isPagesVis is re-read; that getter is Collapsed
                // for a null or empty page count.
                OnPropertyChanged("isPagesVis");
            }
        }

        public System.Windows.Visibility isPagesVis
        {
            get
            {
                if (String.IsNullOrEmpty(this.nPages))
                    return System.Windows.Visibility.Collapsed;
                return System.Windows.Visibility.Visible;
            }
        }

        public String bookType
        {
            get
            {
                // Empty for an unresolved book or the add-media tile. Otherwise "Media" is shown
                // as "WEB" and any other type is upper-cased, e.g. "abc" becomes "ABC".
                if (book == null || this.id.CompareTo("add_media") == 0)
                    return "";
                var btype = book.rcGetBookbytesType();
                if (btype.Equals("Media"))
                {
                    btype = "WEB";
                }
                return btype.ToUpper();
            }
        }
    }
}
