/*
 * A modal options window for one book that shows its title, format, DRM, ISBN and download state
 * and offers edit, delete, cover reload, stored-login and extra-action commands. The constructor
 * stores the book and cloud ids, and the Loaded handler reads them to look the book up in DataMgr
 * or LocalCloudMgr and decide which buttons to show. The click handlers mostly close this window
 * and then hand off to another dialog, a server request or a download manager. For the
 * newer-version download, the window passes itself as the ICallback, so the progress window
 * reports its outcome through the three callback methods at the end.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Resources;
using FenbeTor.Views.Dialogs;

using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenbeTor.Views;
using System.IO;

namespace DalreNor {
	public partial class BookOptionsWindow : Window, ICallback {

		private string cloudId = null;
		private string bookId = null;
		
		/// <summary>
		/// Note the argument order: the book id comes first and the cloud id second.
		/// </summary>
		public BookOptionsWindow(string bookId, string cloudId) : base() {
			
			this.InitializeComponent();
			
			Owner = MainWindow._self;
			
			this.cloudId = cloudId;
			this.bookId = bookId;
		}

		private void Window_Loaded (object sender, RoutedEventArgs e) {

			Mouse.OverrideCursor = null; // force show cursor
			actionsBorder.Visibility = Visibility.Collapsed;

			string type = "Unknown";
			string isbn = null;
			titleText.Text = FenbeTor.Resources.Resources.STR_TITLE + ": ";
			
			try {
				editLoginData.Visibility = Visibility.Collapsed;
				updateAvailable.Visibility = Visibility.Collapsed;
				// Every lookup below sits in one try block, so any exception stops filling the
				// fields, and the type text keeps "Unknown" with no ISBN.
				RCBookResult res = DataMgr.Instance.GetBookResult ();
				if (res != null) {
					RCBook book = res.FindById(bookId);
					// A book whose ISBN contains the internal-login marker gets no extensible
					// actions button, even when actions exist for it.
					bool isDummyBook = book != null && book.isbn != null && book.isbn.Contains("RC_INTLOGIN");
					var actions = DataMgr.Instance.GetActionResult();
					if (book != null && !isDummyBook && actions != null && actions.FindActions(bookId, "Book").Count > 0) {
						//Show extensible actions button when there is at least 1 Book action
						more.Visibility = Visibility.Visible;
					} else {
						// otherwise hide actions extensible button
						more.Visibility = Visibility.Collapsed;
					}
					
					// This falls back to the local cloud only when DataMgr returned a book result
					// but that result lacks this id.
					if(book == null) {
						book = LocalCloudMgr.Instance.FindById(bookId);
					}
					
					if (book != null) {
						titleText.Text += book.title;
						
						Dictionary<string, object> props = book.rcGetProperties();

						// Book format and type
						string bookType = Utility.GetValueDictStr(props, "k_bookbytesType") as string;
						if (!string.IsNullOrEmpty(bookType)) {
							type = bookType;
						}
						// The DRM type is appended in brackets; if only the DRM type is set, the
						// text becomes "Unknown (drmType)".
						string drmType = Utility.GetValueDictStr(props, "k_drmType") as string;
						if (!string.IsNullOrEmpty(drmType)) {
							type = type + $" ({drmType})";
						}
						// isbn identifier
						if (!string.IsNullOrEmpty(book.isbn)) {
							isbn = book.isbn;
						}

						editLoginData.Visibility = book.UseIntLoginCredentials() ? Visibility.Visible : Visibility.Collapsed;

						// if book epub is downloaded
						if (Utility.GetValueDictStr(props, "k_downloadedFilePath") != null || LocalCloudMgr.Instance.FindById(bookId) != null) {
							downloadedText.Text = FenbeTor.Resources.Resources.STR_DOWNLOADED + ": " + FenbeTor.Resources.Resources.STR_YES;
							deleteLocalBtn.Visibility = Visibility.Visible;
						} else {
							downloadedText.Text = FenbeTor.Resources.Resources.STR_DOWNLOADED + ": " + FenbeTor.Resources.Resources.STR_NO;
							deleteLocalBtn.Visibility = Visibility.Collapsed;
						}
						// Convert.ToBoolean returns false for a null property, so a missing lock
						// flag leaves the downloaded line visible unless the type is "Media".
						if ("Media".Equals(bookType) || Convert.ToBoolean(Utility.GetValueDictStr(props, "k_isLocked"))) {
							downloadedText.Visibility = Visibility.Collapsed;
						}

						openWebReader.Visibility = Visibility.Collapsed;
					}
				}

			} catch(Exception) {
			}
			// This runs after the try block whether or not it failed, so the type line is always
			// filled in.
			typeText.Text = FenbeTor.Resources.Resources.STR_TYPE + ": " + type;
			if (isbn != null) {
				typeText.Text += " ISBN: " + isbn;
			}

			// Both buttons start hidden and can become visible only when a login result exists.
			editBtn.Visibility = deleteFromCloudBtn.Visibility = Visibility.Collapsed;
			if (URLRequest.loginResult != null) {
				try {
					// Editing is allowed to the owner of a cloud book outside the user's purchases
					// cloud, or to the owner of a local book; a null cloudId throws here and the
					// catch leaves the button hidden.
					if ((CloudsHolder.Instance.IsBookOwner(URLRequest.loginResult.GetUserId(), this.bookId) && !cloudId.Equals(URLRequest.loginResult.GetMyPurchasesCloud()))
					 || LocalCloudMgr.Instance.IsBookOwner(URLRequest.loginResult.GetUserId(), this.bookId)) {
						editBtn.Visibility = Visibility.Visible;
					}
				} catch (Exception) {
				}

				try {
					// This reads the edit button's visibility as set just above, so the ownership
					// check must run first.
					if (CloudsHolder.Instance.IsAdmin(URLRequest.loginResult.GetUserId(), cloudId) || editBtn.IsVisible || URLRequest.loginResult.hasAdminRole()) {
						if (!cloudId.Equals(URLRequest.loginResult.GetMyPurchasesCloud())) {
							deleteFromCloudBtn.Visibility = Visibility.Visible;
						}
					}
				} catch (Exception) {
				}

				// This check runs last so that it overrides any earlier decision to show cloud
				// deletion for a book found in the local cloud.
				try { // always hide this function for local books
					if (LocalCloudMgr.Instance.FindById(bookId) != null) {
						deleteFromCloudBtn.Visibility = Visibility.Collapsed;
					}
				} catch (Exception) {
				}
			}
		}

		private void EditBtn_Click (object sender, RoutedEventArgs e) {

			Close();

			// The edit dialog gets mode 0x06 for a book found in the local cloud and 0x02
			// otherwise.
			int mode = 0x02;
			if (LocalCloudMgr.Instance.FindById(bookId) != null) {
				mode = 0x06;
			}

			EditBookDlg editBookDlg = new EditBookDlg (mode) {
				cloudId = cloudId,
				bookId = bookId
			};
			editBookDlg.ShowDialog();
		}

		private void DeleteFromCloudBtn_Click (object sender, RoutedEventArgs e) {

			Window infoMsgWin = new InfoMsgWindow (
				FenbeTor.Resources.Resources.STR_WARNING,
				FenbeTor.Resources.Resources.STR_Q_DELETE_ITEM,
				FenbeTor.Resources.Resources.STR_YES,
				FenbeTor.Resources.Resources.STR_NO,
				null,
				true
			);

			infoMsgWin.ShowDialog();

			if (infoMsgWin.DialogResult == false) {
				return;
			}
			
			URLRequest urlRequest = new URLRequest ();
			// DeleteBook returns the raw response, and ReqParser decides success and supplies the
			// error text shown on failure.
			string rc = urlRequest.DeleteBook(bookId, cloudId, null, null);
			if (!ReqParser.IsResponceOk(rc, out string errorMsg)) {
				Window infoMsgWin2 = new InfoMsgWindow (
					FenbeTor.Resources.Resources.STR_ERROR,
					FenbeTor.Resources.Resources.STR_COULDNT_DELETE_BOOK + " " + errorMsg,
					FenbeTor.Resources.Resources.STR_OK,
					null,
					null,
					true
				);
				infoMsgWin2.ShowDialog();

			} else {

				// After a successful delete, a delta poll is forced before closing, and the window
				// stays open when the delete fails.
				PollMgr.Instance.ForceDeltaPolling();
				Close();
			}
		}

		private void DeleteLocalBtn_Click (object sender, RoutedEventArgs e) {

			Window infoMsgWin = new InfoMsgWindow(
				FenbeTor.Resources.Resources.STR_WARNING,
				FenbeTor.Resources.Resources.STR_Q_DELETE_LOCAL,
				FenbeTor.Resources.Resources.STR_YES,
				FenbeTor.Resources.Resources.STR_NO,
				null,
				true
			);

			infoMsgWin.ShowDialog();

			if (infoMsgWin.DialogResult == false) {
				return;
			}

			// The book is removed from the library first and then from the local cloud.
			CloudsHolder.Instance.RemoveBookFromLibrary(bookId);
			LocalCloudMgr.Instance.DeleteBookFromLocalCloud(bookId);

			Close();
		}

		private void cancelBtn_Click (object sender, RoutedEventArgs e) {
			Close();
		}

		private void editLoginData_Click (object sender, RoutedEventArgs e) {
			CredentialsWindow credentialsWindow = new CredentialsWindow(bookId, true);
			credentialsWindow.ShowDialog();
		}

		private void reloadCover_Click (object sender, RoutedEventArgs e) {
			RCBookResult res = DataMgr.Instance.GetBookResult();
			if (res != null) {
				RCBook book = res.FindById(bookId);
				if (book != null) {
					string coverFile = book.getDownloadedCoverFilePath();
					// An existing cover file triggers the optional SendMessage hook and is then
					// deleted; the new download starts either way.
					if (!string.IsNullOrEmpty(coverFile) && System.IO.File.Exists(coverFile)) {
						if (DownloadManager.SendMessage != null) {
							DownloadManager.SendMessage("Cover reload", book.id);
						}
						Utility.DeleteLockedFile(coverFile);
					}
					DownloadManager.Instance.StartDownloadCoverAsync(bookId);
				}
			}
			// The window closes even when no book result or book was found.
			Close();
		}

		private void more_Click(object sender, RoutedEventArgs e) {
			actionsBorder.Visibility = Visibility.Visible;
			dialogName.Text = FenbeTor.Resources.Resources.STR_SELECT_BOOK_ACTION;
			// ExtensibleActionItems._self is a shared list, so reloading it for this book's "Book"
			// actions replaces whatever it held before.
			ExtensibleActionItems._self.ReloadItems(bookId, "Book");
			actionsList.ItemsSource = ExtensibleActionItems._self;
		}

		private void cloudsList_SelectionChanged (object sender, SelectionChangedEventArgs e) {
			ExtensibleActionItem item = actionsList.SelectedItem as ExtensibleActionItem;
			// Clearing the selection lets the same item be chosen again, but it also raises this
			// handler again with no selected item, which the null checks absorb.
			actionsList.SelectedIndex = -1;
			if (item != null) Close();
			if (item != null && item.type != null && item.type.Equals("Web")) {
				// The placeholders are filled from this window's ids and the cached access token;
				// for example, with bookId "42", "read/%BID%" becomes "read/42".
				var url = item.url
					.Replace("%CID%", this.cloudId)
					.Replace("%AT%", CacheHolder.Instance.GetValue("AccessToken"))
					.Replace("%BID%", this.bookId);
				FenbeTorApplication._self.GotoWebBrowserView(new Dictionary<string, string>() { { "url", url }, { "displayTitle", item.name } });
			}
		}

		private void cloudsList_MouseWheel(object sender, MouseWheelEventArgs e) {
			var scrollViewer = Utility.GetDescendantByType(actionsList, typeof(ScrollViewer)) as ScrollViewer;
			if (scrollViewer == null) {
				return;
			}
			// A positive delta means the wheel moved up; marking the event handled keeps outer
			// scroll containers from also scrolling.
			if (e.Delta > 0) {
				scrollViewer.LineUp();
			} else {
				scrollViewer.LineDown();
			}
			e.Handled = true;
		}

		private void updateAvailable_Click(object sender, RoutedEventArgs e) {
			Window infoMsgWin = new InfoMsgWindow (
				FenbeTor.Resources.Resources.STR_WARNING,
				FenbeTor.Resources.Resources.STR_Q_DOWNLOAD_NEWER,
				FenbeTor.Resources.Resources.STR_YES,
				FenbeTor.Resources.Resources.STR_NO,
				null,
				true
			);

			infoMsgWin.ShowDialog();

			if (infoMsgWin.DialogResult == false) {
				return;
			}

			Close();

			// The current downloaded file path, if any, is handed to the download as the file to
			// delete once the newer copy arrives.
			string replaceOnSuccessfulDownload = null;
			RCBookResult res = DataMgr.Instance.GetBookResult ();
			if (res != null) {
				RCBook book = res.FindById(bookId);
				if (book != null) {
					Dictionary<string, object> props = book.rcGetProperties();
					if (Utility.GetValueDictStr(props, "k_downloadedFilePath") != null) {
						replaceOnSuccessfulDownload = Utility.GetValueDictStr(props, "k_downloadedFilePath") as string;
					}
				}
			}

			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters.Add("bookId", bookId);
			parameters["cloudId"] = cloudId;
			parameters["bookId"] = bookId;
			parameters["downloadRcsUpdate"] = true;
			parameters["onSuccessfulDownloadDeleteFile"] = replaceOnSuccessfulDownload;

			parameters["operation"] = "downloadBook";

			// Passing this window as the callback routes the download result to the ICallback
			// methods below.
			Window progressWin = new ProgressWindow (
				parameters,
				MainWindow._self,
				FenbeTorApplication.dispatcher,
				this //callback
			);

			progressWin.ShowDialog();
		}

		private void openWebReader_Click (object sender, RoutedEventArgs e) {
			Close();
		}

		//ICallback methods
		public void onDownloadFinished(string cloudId, string bookId, string annotId) {
			// Once the download finishes, the book is opened straight away through
			// ActionPerformer.
			ActionPerformer aPerformer = new ActionPerformer();
			aPerformer.ReadBook(cloudId, bookId, annotId);
		}
		public void onDownloadCancel(string bookId) {
			// A cancelled download reports the value 101d to CloudItems as the book's download
			// percentage.
			CloudItems._self.SetDownlPrc(bookId, 101d);
		}

		public void onDownloadError(string msg) {
			// Download errors are shown as a modal message with just an OK button.
			new InfoMsgWindow (FenbeTor.Resources.Resources.STR_ATTENTION, msg, FenbeTor.Resources.Resources.STR_OK, null, null, true).ShowDialog();
		}

	}
}
