/*
 * An observable collection of activity rows that the activity page binds to through the static
 * _self. SetFilter stores copies of the filter criteria. ReloadItemsUsingSetFilter clears the
 * list, adds up to 100 matching annotations, can add up to 100 filtered comments on known books,
 * sorts the rows newest first by dt and flags the last row. Sorting reorders the rows in place
 * with Move, so bound views get moves instead of a reset.
 */
using FenbeTor.Logic.RCLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalreNor {
	public class ActivityItems: AsyncObservableCollection<ActivityItem2> {
		/// <summary>
		/// Holds the last instance constructed; ActivityPage reaches the list only through this, so
		/// an instance must exist before the page reloads.
		/// </summary>
		public static ActivityItems _self;

		List<String> filterClouds;
		List<String> filterUsers;
		string filterBookId;
		bool filterCurrentPage;

		public ActivityItems() {
            _self = this;

		}

		/// <summary>
		/// Calling this with no arguments clears every filter.
		/// </summary>
		public void SetFilter(List<String> filterClouds = null, List<string> filterUsers = null, string bookId = null, bool forCurrentPage = false) {
			// The lists are copied, so later changes by the caller don't alter the stored filter.
			this.filterClouds = filterClouds == null ? null : new List<String>(filterClouds);
			this.filterUsers = filterUsers == null ? null : new List<string>(filterUsers);
			this.filterBookId = bookId == null ? null : String.Copy(bookId);
			this.filterCurrentPage = forCurrentPage;
		}

		public void ReloadItemsUsingSetFilter(bool includeComments = true, bool useAndRule = true) {
			this.Clear();

			AnnotationsHolder.ConfigPassV1ToActivityList();
			AnnotationsHolder.ConfigPassV2ToActivityList();

			RCUserResult ur = DataMgr.Instance.GetUserResult();

			// A null filter is passed through as is, and the result is capped at 100 ids.
			List<String> aids = AnnotationsHolder.Instance.GetFilteredAnnotations(this.filterClouds, this.filterUsers, this.filterBookId, useAndRule, 100);
			foreach (RCAnnotation a in AnnotationsHolder.Instance.GetAnnotationsByIds(aids)) {

				// Any exception while building a row skips only that annotation, so one bad record
				// can't stop the reload.
				try {
					ActivityItem2 AI = new ActivityItem2() {
						id = a.id,
						isComment = false,
						annotation = a,
						user = ur.FindById(a.author),
						isLocalVis = a.isLocal ? Visibility.Visible : Visibility.Collapsed,
						isEditableVis = Visibility.Collapsed,
						canBeDeletedVis = Visibility.Collapsed
					};


					this.Add(AI);
				}
				catch (Exception) {
				}

			}

			// Comments are filtered by cloud and user only; the book filter is not applied to
			// them.
			if (includeComments)
				this.IncludeCommentsOnMediaItems(this.filterClouds, this.filterUsers);

			// Sorting after both sources are added merges them into a single newest-first
			// timeline.
			this.SortDescending(a => a.dt);

			// Exactly one row ends with isLast set to true, and an empty list changes nothing.
			if (this.Count() > 0) {
				for (int i = 0; i < this.Count() - 1; i++) {
					this.Items[i].isLast = false;

				}

				this.Items[this.Count() - 1].isLast = true;
			}

		}

		private void IncludeCommentsOnMediaItems(List<string> filterClouds = null, List<string> filterUsers = null) {
			RCBookResult br = DataMgr.Instance.GetBookResult();
			RCUserResult ur = DataMgr.Instance.GetUserResult();
			if (br == null)
				return;

			List<Comment> comments = CommentMgr.Instance.GetFilteredComments(filterClouds, filterUsers, 100);
			foreach (Comment comment in comments) {
				RCBook book = br.FindById(comment.subjectId);
				// A comment whose subject isn't found among the books is skipped.
				if (book == null)
					continue;
				ActivityItem2 AI = new ActivityItem2() {
					id = comment.id,
					isComment = true,
					comment = comment,
					user = ur.FindById(comment.authorId),
					isEditableVis = Visibility.Collapsed,
					canBeDeletedVis = Visibility.Collapsed
				};

				this.Add(AI);

			}

		}

		public void Sort<TKey>(Func<ActivityItem2, TKey> keySelector) {
			InternalSort(this.Items.OrderBy(keySelector));
		}

		public void SortDescending<TKey>(Func<ActivityItem2, TKey> keySelector) {
			InternalSort(this.Items.OrderByDescending(keySelector));
		}

		public void Sort<TKey>(Func<ActivityItem2, TKey> keySelector, IComparer<TKey> comparer) {
			InternalSort(this.Items.OrderBy(keySelector, comparer));
		}

		/// <summary>
		/// Each Move puts an item at its final index, and the items before it are already placed.
		/// Example: [A,B,C] sorted to [C,A,B] moves C from 2 to 0, giving [C,A,B], and the moves
		/// for A and B then stay in place.
		/// </summary>
		private void InternalSort(IEnumerable<ActivityItem2> sortedItems) {
			lock (Items) {
				var sortedItemsList = sortedItems.ToList();
				foreach (var item in sortedItemsList) {
					Move(IndexOf(item), sortedItemsList.IndexOf(item));
				}
			}
		}

    }
}
