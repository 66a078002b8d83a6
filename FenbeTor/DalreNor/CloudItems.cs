/*
 * Builds and maintains the list of clouds, each with its book items, that the library view shows.
 * ReloadItems clears the collection and rebuilds it in three stages. First come the server clouds
 * and books from DataMgr, then the local cloud from LocalCloudMgr, then the interactive-logins
 * cloud. Each cloud gets a sort key taken from the position settings in CacheHolder. The
 * constructor stores the instance in the static _self and loads at once, so other code reaches the
 * most recently constructed instance through _self. The other methods scan every cloud's bookItems
 * by id to update or query download state and cover paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Microsoft.VisualBasic.CompilerServices;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
	public class CloudItems : AsyncObservableCollection<CloudItem>
	{
	    /// <summary>
	    /// Set by the constructor to the latest instance; CloudListItem reads it to look up a
	    /// cloud's items.
	    /// </summary>
	    public static CloudItems _self;

		public CloudItems()
		{
		    _self = this;
            // Loading here fills the collection as soon as it exists, and any exception from
            // ReloadItems propagates out of construction.
            ReloadItems();
		}

        /// <summary>
        /// Returns the first cloud whose id compares equal to _id under string.CompareTo, a
        /// culture-sensitive comparison. Returns null when nothing matches or the collection is
        /// empty.
        /// </summary>
        public CloudItem FindById(string _id)
        {
            foreach (CloudItem cloudItem in Items)
            {
                if (cloudItem.id.CompareTo(_id) == 0)
                    return cloudItem;
            }
            return null;
        }

        public List<CloudItem> GetAllItems()
        {
            // Copies the current items into a new list, so later changes to the collection do not
            // alter the returned snapshot.
            List<CloudItem> allItems = new List<CloudItem>();
            foreach (CloudItem cloudItem in Items)
            {
                allItems.Add(cloudItem);
            }
            return allItems;
        }

        public void ReloadItems()
        {
            // Clearing first means that an early return below, when there is no cloud result or no
            // cloud list, leaves the collection empty rather than stale.
            Clear();
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult == null)
                return;

            List<RCCloud> clouds = cloudResult.cloud;
            if (clouds == null)
                return;

            // These settings are read once before the loop, so every cloud is judged against the
            // same values.
            bool bHideEmpty = CacheHolder.Instance.GetHideEmptyClouds();
            string myPurchPosition = CacheHolder.Instance.GetMyPurchasesPosition();
            RCCloud myPurchasesCloud = CloudsHolder.Instance.GetMyPurchasesCloud();
            string myPurCloudId = "";
            if (myPurchasesCloud != null)
                myPurCloudId = myPurchasesCloud.id;

            RCBookResult br = DataMgr.Instance.GetBookResult();
            foreach (RCCloud cloud in clouds)
            {
                // When hiding empty clouds is enabled, each cloud decides through
                // CanBeHiddenIfEmpty whether it is dropped.
                if (bHideEmpty && cloud.CanBeHiddenIfEmpty())
                    continue;

                // A server cloud with this name is skipped here because the interactive-logins
                // cloud is added separately at the end, with its own position setting.
                if (cloud.name.Equals("My Interactive Logins")) //skip my int logins
                    continue;

                // sortParam2 is a one-letter key: under ordinal order "a" (primary cloud) and "b"
                // (my purchases at Top) come before the default "k", and "x" (my purchases at
                // Bottom) comes after it. A position of Hide skips the cloud entirely.
                string myPurchasesFieldValue = "k";
                if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Hide")) //skip my purchases if needed
                    continue;
                else if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Top"))
                    myPurchasesFieldValue = "b";
                else if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Bottom"))
                    myPurchasesFieldValue = "x";
                // This check runs after the my-purchases branch, so the primary cloud gets "a"
                // even when it is also the my-purchases cloud set to Top or Bottom.
                if (cloud.name.Equals(URLRequest.loginResult.GetPrimaryCloudName()))
                    myPurchasesFieldValue = "a";

                CloudItem cloudItem = new CloudItem
                {
                    id = cloud.id,
                    name = cloud.name,
                    sortParam2 = myPurchasesFieldValue,
					bookItems = new AsyncObservableCollection<BookItem2>()
                };

                // Without a book list or a book result no ids can be resolved, so the cloud is
                // still added but holds at most the add placeholder.
                if (cloud.books != null && null != br)
                {
                    // A custom order keeps the cloud's own sequence; otherwise the ids are sorted
                    // ascending and reversed, giving descending id order.
                    var sortedBooks = cloud.customBookSortOrder ? cloud.books.ToList()
                                      : cloud.books.OrderBy(item => item).Reverse().ToList();
                    foreach (var bookId in sortedBooks)
                    {
                        RCBook book = br.FindById(bookId);
                        // Ids with no matching book in the book result are dropped without notice.
                        if (null == book)
                            continue;

                        if (cloud.id.Equals(myPurCloudId))
                        {
                            // Books whose isbn contains RC_INTLOGIN are left out of the
                            // my-purchases cloud only; the interactive-logins cloud built below
                            // can still list them.
                            if (book.isbn != null && book.isbn.Contains("RC_INTLOGIN"))
                                continue;
                        }

						BookItem2 bookItem = new BookItem2(book.id)
						{
							id = book.id,
							title = book.title,
							cloudId = cloud.id,
							downlPrc = 0.0
						};
						cloudItem.bookItems.Add(bookItem);

                    }
                }

                // When the new item's canAddBooks is Visible, an "add_media" placeholder is
                // appended after the real books, so it is always the last entry.
                if (cloudItem.canAddBooks == Visibility.Visible)
                {
                    BookItem2 addMediaItem = new BookItem2("add_media")
                    {
                        id = "add_media",
                        title = "Curate Content",
                        cloudId = cloud.id,
                        downlPrc = 0.0
                    };
                    cloudItem.bookItems.Add(addMediaItem);
                }

                Add(cloudItem);
            }

            // The local cloud's books resolve through LocalCloudMgr rather than the server book
            // result, and the cloud is left out when its position setting is Hide.
            RCCloud localCloud = LocalCloudMgr.Instance.GetLocalCloud();
            if (null != localCloud)
            {
                // Keys "d" (Top) and "z" (Bottom) put the local cloud after the other Top keys and
                // after the other Bottom keys; any other setting keeps "k".
                string localBooksFieldValue = "k";
                string localBooksPosition = CacheHolder.Instance.GetLocalBooksPosition();
                if (!localBooksPosition.Equals("Hide"))
                {
                    if (localBooksPosition.Equals("Top"))
                        localBooksFieldValue = "d";
                    else if (localBooksPosition.Equals("Bottom"))
                        localBooksFieldValue = "z";

                    CloudItem localCloudItem = new CloudItem()
                    {
                        id = localCloud.id,
                        name = localCloud.name,
                        sortParam2 = localBooksFieldValue,
                        bookItems = new AsyncObservableCollection<BookItem2>()
                    };

                    var sortedLocalCloudBooks = localCloud.customBookSortOrder ? localCloud.books.ToList()
                                                : localCloud.books.OrderBy(item => item).Reverse().ToList();
                    foreach (var bookId in sortedLocalCloudBooks)
                    {
                        RCBook book = LocalCloudMgr.Instance.FindById(bookId);
                        if (null == book)
                            continue;

                        BookItem2 localBookItem = new BookItem2(book.id)
                        {
                            id = book.id,
                            title = book.title,
                            cloudId = localCloud.id,
                            downlPrc = 0.0
                        };
                        localCloudItem.bookItems.Add(localBookItem);
                    }

                    // Unlike server clouds, the local cloud always ends with an "add_local"
                    // placeholder, whatever canAddBooks says.
                    BookItem2 addLocalBookItem = new BookItem2("add_local")
                    {
                        id = "add_local",
                        title = "Curate Content",
                        cloudId = localCloud.id,
                        downlPrc = 0.0
                    };
                    localCloudItem.bookItems.Add(addLocalBookItem);
                    Add(localCloudItem);
                }
            }

            //  my interactive logins cloud
            RCCloud intLoginCloud = LocalCloudMgr.Instance.GetMyIntLoginCloud();
            if (null != intLoginCloud)
            {
                string intLoginFieldValue = "k";
                string intLoginPosition = CacheHolder.Instance.GetMyIntLoginPosition();
                if (!intLoginPosition.Equals("Hide"))
                {
                    // Keys "c" (Top) and "y" (Bottom) fall between those used for my purchases and
                    // for the local cloud.
                    if (intLoginPosition.Equals("Top"))
                        intLoginFieldValue = "c";
                    else if (intLoginPosition.Equals("Bottom"))
                        intLoginFieldValue = "y";

                    CloudItem intLoginCloudItem = new CloudItem()
                    {
                        id = intLoginCloud.id,
                        name = intLoginCloud.name,
                        sortParam2 = intLoginFieldValue,
                        bookItems = new AsyncObservableCollection<BookItem2>()
                    };

                    var sortedIntCloudBooks = intLoginCloud.customBookSortOrder ? intLoginCloud.books.ToList()
                                                : intLoginCloud.books.OrderBy(item => item).Reverse().ToList();
                    foreach (var bookId in sortedIntCloudBooks)
                    {
                        // These books resolve against the server book result, so when there is
                        // none every id is skipped and the cloud is added empty.
                        RCBook book = null != br ? br.FindById(bookId) : null;
                        if (null == book)
                            continue;

                        BookItem2 intLoginBookItem = new BookItem2(book.id)
                        {
                            id = book.id,
                            title = book.title,
                            cloudId = intLoginCloud.id,
                            downlPrc = 0.0
                        };
                        intLoginCloudItem.bookItems.Add(intLoginBookItem);
                    }

                    Add(intLoginCloudItem);
                }
            }
        }

        /// <summary>
        /// Every matching item is updated, since one book can appear in several clouds.
        /// </summary>
        public void SetDownloadingStatus(string bookId, bool isDownloading)
        {
            foreach (CloudItem cloudItem in Items)
            {
                foreach (var bookItem in cloudItem.bookItems)
                {
                    if (bookItem.id.CompareTo(bookId) == 0)
                        bookItem.isDownloading = isDownloading;
                }
            }
        }

        public void SetDownlPrc(string bookId, double prc)
        {
            foreach (CloudItem cloudItem in Items)
            {
                foreach (var bookItem in cloudItem.bookItems)
                {
                    // Only items already flagged as downloading take the new percentage. A value
                    // above 100, such as 100.4, is clamped to 100 and ends the download, while
                    // exactly 100 leaves the flag set.
                    if (bookItem.id.CompareTo(bookId) == 0 && bookItem.isDownloading)
                    {
                        if (prc > 100)
                        {
                            prc = 100;
                            bookItem.isDownloading = false;
                        }
                        bookItem.downlPrc = prc;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the flag of the first matching item in cloud order, or false when no item has
        /// that id.
        /// </summary>
        public bool isBookDownloading(string bookId)
        {
            foreach (CloudItem cloudItem in Items)
            {
                foreach (var bookItem in cloudItem.bookItems)
                {
                    if (bookItem.id.CompareTo(bookId) == 0)
                        return bookItem.isDownloading;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts every entry in each cloud, including the "add_media" and "add_local"
        /// placeholders.
        /// </summary>
        public int TotalBooks()
        {
            int total = 0;
            foreach (CloudItem cloudItem in Items)
                total += cloudItem.bookItems.Count();
            return total;
        }

        public string GetCoverFilePath(string bookId)
        {
            // Any exception thrown during the scan or by the item's own lookup is swallowed and
            // yields null, the same result as an id that is not found.
            try { 
                foreach (CloudItem cloudItem in Items)
                {
                    foreach (var bookItem in cloudItem.bookItems)
                    {
                        if (bookItem.id.CompareTo(bookId) == 0)
                            return bookItem.GetCoverFilePath();
                    }
                }
            } catch (Exception) {
            }
            return null;
        }

    }
}
