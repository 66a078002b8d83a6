/*
 * Builds the cloud list for the pages view from PagesMgr, with one CloudItem per cloud and a book
 * item per book carrying a page-count label and a resolved title. Like CloudItems, it publishes
 * its latest instance through _self and loads in the constructor. It uses its own sort keys,
 * however, and adds no placeholder items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
	public class PagesCloudItems : AsyncObservableCollection<CloudItem>
	{
		public static PagesCloudItems _self;

		public PagesCloudItems()
		{
			_self = this;
			ReloadItems();
		}

		public CloudItem FindById(string _id)
		{
			foreach (CloudItem cloudItem in Items)
			{
				if (cloudItem.id.CompareTo(_id) == 0)
					return cloudItem;
			}
			return null;
		}

		public void ReloadItems()
		{
			Clear();
			List<RCCloud> clouds = PagesMgr.Instance.GetClouds();
			if (clouds == null)
				return;
			
			string myPurchPosition = CacheHolder.Instance.GetMyPurchasesPosition();
			RCCloud myPurchasesCloud = CloudsHolder.Instance.GetMyPurchasesCloud();
			string myPurCloudId = "";
			if (myPurchasesCloud != null)
				myPurCloudId = myPurchasesCloud.id;
			
			foreach (RCCloud cloud in clouds)
			{
				// The keys here differ from CloudItems: the default is "x", my purchases gets "b"
				// at Top and "y" at Bottom, and the primary cloud's "a" overrides both.
				string myPurchasesFieldValue = "x";
				if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Hide")) //skip my purchases if needed
					continue;
				else if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Top"))
					myPurchasesFieldValue = "b";
				else if (cloud.id.Equals(myPurCloudId) && myPurchPosition.Equals("Bottom"))
					myPurchasesFieldValue = "y";
				if (cloud.name.Equals(URLRequest.loginResult.GetPrimaryCloudName()))
					myPurchasesFieldValue = "a";
				
				CloudItem cloudItem = new CloudItem {
					id = cloud.id,
					name = cloud.name,
					sortParam2 = myPurchasesFieldValue,
					bookItems = new AsyncObservableCollection<BookItem2>()
				};

				// A cloud with no book list is skipped before Add, so it does not appear in the
				// list at all.
				if (cloud.books == null)
					continue;
				
				var sortedBooks = cloud.customBookSortOrder ? cloud.books.ToList()
				                  : cloud.books.OrderBy(item => item).Reverse().ToList();
				foreach (var bookId in sortedBooks)
				{
					int nop = PagesMgr.Instance.GetNumberOfPagesForBook(cloud.id, bookId);
					string noptext = "";
					// A count of 0 or less gives an empty label, 1 gives "1 page", and 7 gives "7
					// pages".
					if (nop > 0) noptext = nop == 1 ? "1 page" : nop.ToString() + " pages";
					
					string title = CloudsHolder.Instance.GetBookTitle(bookId);
					// When CloudsHolder has no title, it falls back to the title from the page
					// info.
					if (String.IsNullOrEmpty(title))
						title = PagesMgr.Instance.GetBookTitleFromInfo(cloud.id, bookId);
					
					BookItem2 bookItem = new BookItem2(bookId)
					{
						id = bookId,
						title = title,
						cloudId = cloud.id,
						nPages = noptext,
						downlPrc = 0.0
					};
					cloudItem.bookItems.Add(bookItem);
				}
				Add(cloudItem);
			}
		}

        public void ReloadCover(string bookId)
        {
            foreach (CloudItem cloudItem in Items)
            {
                foreach (var bookItem in cloudItem.bookItems)
                {
                    if (bookItem.id.CompareTo(bookId) == 0)
                    {
                        // Every item with this id gets coverImg set to "mock" followed by a number
                        // from 1 to 9999.
                        bookItem.coverImg = "mock" + (new Random()).Next(1, 10000);
                    }
                }
            }
        }
	}
}
