/*
 * Holds a cloud's book list and deleted ids, and merges server updates into it. Lookups scan the
 * list linearly. Synchronize checks each incoming book with FindById, then removes, adds or
 * replaces entries and reports whether anything changed.
 */
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
   [System.Serializable]
   public class RCBookResult
   {
      public List<RCBook> book = new List<RCBook>();
      public List<string> deletedIDs = new List<string>();


      /// <summary>
      /// Returns the first non-null book whose id compares equal to uid, or null for an empty list
      /// or no match.
      /// </summary>
      public RCBook FindById(String uid)
      {
         if (book == null || book.Count == 0)
         {
            return null;
         }

	      foreach (RCBook bk in book)
	      {
            if (bk != null && bk.id.CompareTo(uid) == 0)
            {
               return bk;
            }
         }
         return null;
      }

      public RCBook FindByUrl(String url)
      {
         if (book == null || book.Count == 0)
         {
            return null;
         }

         foreach (RCBook bk in book)
         {
            // Matches downloadURI exactly, and books with a null URI are skipped.
            if (bk != null &&
                bk.downloadURI != null &&
                (bk.downloadURI.CompareTo(url) == 0))
            {
               return bk;
            }
         }
         return null;
      }


      /// <summary>
      /// Refresh book list
      /// </summary>
      /// <param name="newList">New, updated, book list</param>
      /// <returns>True if refreshed</returns>
      public bool Synchronize(List<RCBook> newList)
      {
         bool needsToUpdate = false;
         if (newList == null)
         {
            return needsToUpdate;
         }

	      foreach (RCBook newB in newList)
	      {
            RCBook currentB = FindById(newB.id);

            // Convert.ToBoolean treats a null deleted string as false and parses "true" or "false"
            // case-insensitively. A deleted book that is not in the list is ignored.
            if (Convert.ToBoolean(newB.deleted) && currentB != null)
            {
               needsToUpdate = true;
               book.Remove(currentB);
            }
            else if (!Convert.ToBoolean(newB.deleted) && currentB == null)
            {
               needsToUpdate = true;
               book.Add(newB);
            }
            else if (!Convert.ToBoolean(newB.deleted) && currentB != null)
            {
               // The replacement keeps the book's position in the list.
               int indexInList = book.IndexOf(currentB);
               if (indexInList != -1)
               {
                  book[indexInList] = newB;
               }

               // Computed before the comparison below, and it may generate a cover for a local
               // ePub book as a side effect.
               string coverFilePath = newB.getDownloadedCoverFilePath();
               // A changed updated stamp marks the list as changed, and so does a thumbnail URI
               // with no cover file on disk, where a null path counts as missing.
               if (!newB.updated.Equals(currentB.updated) ||
                   (!string.IsNullOrEmpty(newB.imageThumbnailURI) &&
                    !System.IO.File.Exists(coverFilePath)))
               {
                  needsToUpdate = true;
                  // cover, for example, may have changed, so we need to
                  // update the cover, so we first delete the
                  // existing one (which will trigger a cover download later)
                  if (newB.imageThumbnailURI != null &&
                      !newB.imageThumbnailURI.Equals(currentB.imageThumbnailURI))
                  {
						Utility.DeleteLockedFile(coverFilePath);
                  }
               }
            }
         }
         return needsToUpdate;
      }
   }
}
