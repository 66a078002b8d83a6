/*
 * Keeps the known clouds and looks them up by id, by name or by a contained book. Synchronize
 * merges a list from the server into them, adding, replacing and removing entries, and reports
 * whether anything changed.
 */
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCCloudResult
    {
        public List<RCCloud> cloud = new List<RCCloud>();
        public List<string> deletedIDs = new List<string>();

        /// <summary>
        /// Returns the first cloud whose id compares equal to uid, or null when the list is empty
        /// or has no match.
        /// </summary>
        public RCCloud FindById(string uid)
        {
            if (cloud == null || cloud.Count == 0)
                return null;

            foreach (RCCloud c in cloud) {
                if (c.id.CompareTo(uid) == 0)
                    return c;
            }

            return null;
        }

        /// <summary>
        /// Compares names with the invariant culture, ignoring case only when asked; returns the
        /// first match or null.
        /// </summary>
        public RCCloud FindByName(string name, bool ignoreCase = false)
        {
            var stringComparsion = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;

            if (cloud == null || cloud.Count == 0)
                return null;

            foreach (RCCloud c in cloud)
            {
                if (String.Equals(c.name, name, stringComparsion))
                    return c;
            }

            return null;
        }

		/// <summary>
		/// Returns the id of the first cloud, in list order, whose books contain the book, or null.
		/// Clouds with a null books list are skipped.
		/// </summary>
		public string FindFirstCloudContainingBook(string bookId)
		{
			if (cloud == null || cloud.Count == 0) 
				return null;

			foreach (RCCloud c in cloud)
			{
				if (c.books != null)
				{
					foreach (string locBookId in c.books)
					{
						if (locBookId.CompareTo(bookId) == 0)
							return c.id;
					}
				}
			}

			return null;
		}

        /// <summary>
        /// Collects the ids of all clouds holding the book. A cloud that lists the book twice
        /// appears twice. The result is an empty list, never null.
        /// </summary>
        public List<string> FindAllCloudsContainingBook(string bookId)
        {
            List<string> ret = new List<string>();
            if (cloud == null || cloud.Count == 0)
                return ret;

            foreach (RCCloud c in cloud)
            {
                if (c.books != null)
                {
                    foreach (string locBookId in c.books)
                    {
                        if (locBookId.CompareTo(bookId) == 0)
                            ret.Add(c.id);
                    }
                }
            }

            return ret;
        }

        //returns false, if the whole list is the same
        public bool Synchronize(List<RCCloud> newList, bool isGetAll = false)
        {
            // For each incoming cloud: deleted and known means it is removed; not deleted and
            // unknown means it is appended; not deleted and known means it replaces the old entry
            // in place. A deleted cloud that is not known is ignored.
            bool wasChanged = false;
            if (newList == null)
                return wasChanged;

            foreach(var newCloud in newList)
            {
                var oldCloud = FindById(newCloud.id);

                if(Convert.ToBoolean(newCloud.deleted) && oldCloud != null)
                {
                    wasChanged = true;
                    cloud.Remove(oldCloud);
                }
                else if(!Convert.ToBoolean(newCloud.deleted) && oldCloud == null)
                {
                    wasChanged = true;
                    cloud.Add(newCloud);
                }
                else if (!Convert.ToBoolean(newCloud.deleted) && oldCloud != null)
                {
                    int index = cloud.IndexOf(oldCloud);
                    if(index != -1)
                    {
                        // The entry is replaced even when nothing changed, but the change counts
                        // only when the updated stamps differ.
                        cloud[index] = newCloud;
                        if (!oldCloud.updated.Equals(newCloud.updated))
                            wasChanged = true;
                    }
                }
            }

            // With isGetAll the incoming list is taken as complete, so any known cloud missing
            // from it is dropped. For example, known A, B, C and incoming A, B removes C and
            // returns true.
            if (isGetAll)
            {
                // Removals are collected first and done after the loop, because the list cannot be
                // changed while it is being enumerated.
                List<RCCloud> itemsToRemove = new List<RCCloud>();
                foreach (var oldCloud in cloud)
                {
                    bool bFound = false;
                    foreach (var newCloud in newList)
                    {
                        if (newCloud.id.Equals(oldCloud.id))
                            bFound = true;
                    }
                    if (!bFound)
                        itemsToRemove.Add(oldCloud);
                }

                foreach (var item in itemsToRemove) 
                    cloud.Remove(item);

                if (itemsToRemove.Count > 0)
                    wasChanged = true;
            }

            return wasChanged;
        }
    }
}
