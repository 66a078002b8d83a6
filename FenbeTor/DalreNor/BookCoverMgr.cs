/*
 * Keeps one shared in-memory cache of decoded book cover images keyed by book id, filled lazily
 * from the cover path that CloudItems reports. LoadCover is the entry point: it returns a cached
 * image at once, or else reads the path into memory, decodes it, and stores the image together
 * with its path. The two dictionaries are written and removed as a pair, which GetCoverFilePath
 * relies on.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Resources;

namespace DalreNor
{
    class BookCoverMgr
    {
        /// <summary>
        /// Used only to guard the first creation of the singleton; the cache dictionaries are not
        /// locked.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// volatile, so a thread passing the unlocked null check sees a fully built instance
        /// published by another thread.
        /// </summary>
        private static volatile BookCoverMgr instance;

        private Dictionary<string, BitmapImage> bcovers = new Dictionary<string, BitmapImage>();
        private Dictionary<string, string> bcoverFilePaths = new Dictionary<string, string>();

        private BookCoverMgr()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner one stops two threads that both saw null from each creating one.
        /// </summary>
        public static BookCoverMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new BookCoverMgr();
                        }
                    }
                }

                return instance;
            }
        }
        public BitmapImage LoadCover(string bookId)
        {
            BitmapImage bcover = GetBitmapCover(bookId);
            if (bcover != null)
                return bcover;

            string filePath = CloudItems._self.GetCoverFilePath(bookId);
            if (!string.IsNullOrEmpty(filePath) && !bcovers.ContainsKey(bookId))
            {
                BitmapImage bimg = LoadToBitmap(filePath);
                // A failed load stores nothing, so the next LoadCover for this book tries the path
                // again.
                if (bimg != null)
                {
                    bcovers[bookId] = bimg;
                    bcoverFilePaths[bookId] = filePath;
                }
            }

            return GetBitmapCover(bookId);
        }

        public string GetCoverFilePath(string bookId)
        {
            // A non-null LoadCover result can only come from bcovers, which is written together
            // with bcoverFilePaths, so this indexer finds the key.
            if (LoadCover(bookId) != null)
                return bcoverFilePaths[bookId];

            return null;
        }

        public void ClearCover(string bookId)
        {
            if (bcovers.ContainsKey(bookId))
            {
                bcovers.Remove(bookId);
                bcoverFilePaths.Remove(bookId);
            }
        }

        public void ClearAll()
        {
            bcovers = new Dictionary<string, BitmapImage>();
            bcoverFilePaths = new Dictionary<string, string>();
        }


        private BitmapImage GetBitmapCover(string bookId)
        {
            try
            {
                if ((bookId != null) && bcovers.ContainsKey(bookId))
                {
                    return bcovers[bookId];
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private BitmapImage LoadToBitmap(string coverFilePath)
        {
            try
            {
                // The whole cover is copied into memory so the file or resource stream can be
                // closed before decoding, and the BitmapImage reads from this copy.
                MemoryStream ms = new MemoryStream();;

                // Only paths that start with this pack URI prefix are read as application
                // resources; every other path is opened as a file.
                if (coverFilePath.IndexOf("pack://application:,,,/Resources/Icons") == 0)
                {
                    StreamResourceInfo streamResourceInfo = Application.GetResourceStream(new Uri(coverFilePath));
                    if (streamResourceInfo != null)
                    {
                        using (Stream stream = streamResourceInfo.Stream)
                        {
                            stream.CopyTo(ms);
                        }
                    }
                }
                else
                {
                    using (FileStream fs = new FileStream(coverFilePath, FileMode.Open, FileAccess.Read))
                    {
                        fs.CopyTo(ms);
                    }
                }

                // CopyTo leaves the position at the end, and without rewinding the decoder would
                // read no bytes.
                ms.Seek(0, SeekOrigin.Begin);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                bi.EndInit();
                return bi;
            }
            catch (Exception) { }

            // Any exception while reading or decoding ends here as a null result.
            return null;
        }
    }
}
