/*
 * A tile that shows one book's cover, sized from the cached tile-size setting. Tag holds one id
 * and bookGrid.Tag another, and both are passed to ActionPerformer.ReadBook and BookOptionsWindow.
 * The tile has no mouse handlers of its own. Instead, while loaded, it listens to static click and
 * move events from HomePage2 and PagesPage and hit-tests the reported point against its own grids
 * in the coordinates of a matching ancestor, so every loaded tile receives every event. Covers
 * come from BookCoverMgr on load, once more after one second, and whenever DownloadManager reports
 * a cover for this tile's Tag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;

namespace DalreNor {
    /// <summary>
    /// Interaction logic for bookListItem.xaml
    /// </summary>
    public partial class BookListItem : UserControl
    {
        public Guid InstanceID { get; private set; }
        public BookListItem()
        {
            InitializeComponent();
            // Every instance gets a fresh Guid.
            InstanceID = Guid.NewGuid();

            String tilesSize = FenbeTor.Logic.RCLibrary.CacheHolder.Instance.GetTilesSize();
            // Small is 100×163 and Large is 226×348; any other value falls through to the medium
            // size.
            if (tilesSize.Equals("Small")) {
                this.Height = 163;
                this.Width = 100;
            } else if (tilesSize.Equals("Large")) {
                this.Height = 348;
                this.Width = 226;
            } else { // Medium is default
                this.Height = 237;
                this.Width = 151;
            }

        }

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			// These static subscriptions are removed on unload, so tiles that are no longer shown
			// stop reacting to clicks and downloads.
			HomePage2.SendMouseMove += new HomePage2.MouseMoveDelegate(OnMouseMove);
			HomePage2.SendClick += new HomePage2.ClickDelegate(OnClick);
			PagesPage.SendClick += new PagesPage.ClickDelegate(OnClickPages);
			FenbeTor.Logic.RCLibrary.DownloadManager.SendMessage += OnDownloadManagerMessage;
			tbTitle.Visibility = Visibility.Visible;
			this.SetCoverImg();

			// A one-shot timer tries the cover again after one second and then stops, ignoring any
			// error it hits.
			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(1);
			timer.Tick += (s, e2) => {
				try {
					this.SetCoverImg();
				}
				catch (Exception) { }
				timer.Stop();
			};
			timer.Start();

		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
			HomePage2.SendMouseMove -= new HomePage2.MouseMoveDelegate(OnMouseMove);
			HomePage2.SendClick -= new HomePage2.ClickDelegate(OnClick);
			PagesPage.SendClick -= new PagesPage.ClickDelegate(OnClickPages);
			FenbeTor.Logic.RCLibrary.DownloadManager.SendMessage -= OnDownloadManagerMessage;
			this.coverImg.Source = null;
		}

		private void OnClick(Visual wnd, Point p, bool isLongPress) {

			// find parent window
			wnd = Utility.GetParentByType(gridNoCover, wnd.GetType());
			if (wnd == null)
				return;

			try {
				Point pOfGrid = gridNoCover.TransformToAncestor(wnd).Transform(new Point(0, 0));

				// Strict comparisons mean a point exactly on the grid's edge is a miss.
				if (p.X > pOfGrid.X && p.X < pOfGrid.X + gridNoCover.ActualWidth &&
				p.Y > pOfGrid.Y && p.Y < pOfGrid.Y + gridNoCover.ActualHeight) {
					String tid = this.Tag as String;
					// A short click opens the book, and a long press opens the options dialog
					// unless the tile's Tag is "add_media".
					if (!isLongPress) {
						ActionPerformer ap = new ActionPerformer();
						ap.ReadBook(bookGrid.Tag as String, this.Tag as String);
					} else {
						if (tid.CompareTo("add_media") != 0) {
							BookOptionsWindow mw = new BookOptionsWindow(tid, bookGrid.Tag as String);
							mw.ShowDialog();
						}
					}
				}

				pOfGrid = gridBottom.TransformToAncestor(wnd).Transform(new Point(0, 0));
				// Example: gridBottom at x 0 and 151 wide gives a hit strip from x 121 to 151.
				// This check runs even when the cover check above has already matched.
				pOfGrid.X = pOfGrid.X + gridBottom.ActualWidth - 30;  // 30 is the width of the 3dots
				if (p.X > pOfGrid.X && p.X < pOfGrid.X + 30 &&
				p.Y > pOfGrid.Y && p.Y < pOfGrid.Y + gridBottom.ActualHeight) {
					string tid = this.Tag as String;

					BookOptionsWindow mw = new BookOptionsWindow(tid, bookGrid.Tag as String);
					mw.ShowDialog();
				}
			}
			catch (Exception) {

			}
		}

		private void OnClickPages(Visual wnd, Point p, bool isLongPress) {

			// find parent window
			wnd = Utility.GetParentByType(bookGrid, wnd.GetType());
			if (wnd == null)
				return;

			Point pOfGrid = bookGrid.TransformToAncestor(wnd).Transform(new Point(0, 0));

			if (p.X > pOfGrid.X && p.X < pOfGrid.X + this.bookGrid.ActualWidth &&
				p.Y > pOfGrid.Y && p.Y < pOfGrid.Y + this.bookGrid.ActualHeight) {
				// On the pages view only short clicks inside bookGrid navigate; a long press does
				// nothing.
				if (!isLongPress) {
					FenbeTorApplication._self.GotoPagesForBookView(this.bookGrid.Tag as String, this.Tag as String);
				}
			}
		}

		private void OnDownloadManagerMessage(string category, string message) {
			FenbeTorApplication.dispatcher.Invoke(new Action(() => {
				// "Cover downloaded" for this Tag reloads the image. "Cover reload" clears the
				// image and asks BookCoverMgr to drop its cover, but loads nothing new.
				if (category.CompareTo("Cover downloaded") == 0) {
					if (message.CompareTo(this.Tag) == 0) {
						this.SetCoverImg();
					}
				} else if (category.CompareTo("Cover reload") == 0) {
					if (message.CompareTo(this.Tag) == 0) {
						FenbeTorApplication.dispatcher.Invoke(new Action(() => {
							this.coverImg.Source = null;
							BookCoverMgr.Instance.ClearCover(this.Tag as String);
						}));
					}
				}
			}));
		}

		private void SetCoverImg() {
			FenbeTorApplication.dispatcher.Invoke(new Action(() => {
				String bookId = this.Tag as String;

				BitmapImage image = BookCoverMgr.Instance.LoadCover(bookId);
				// The title text stays visible until a cover loads, so a missing cover leaves the
				// title shown.
				if (image != null) {
					try {
						coverImg.Source = image;
						tbTitle.Visibility = Visibility.Collapsed;
					}
					catch (Exception) { }
				}
			}));
		}

		private void SetCoverImg_old() {
			FenbeTorApplication.dispatcher.Invoke(new Action(() => {

				String filePath = null;
				String bookId = this.Tag as String;

				filePath = CloudItems._self.GetCoverFilePath(bookId);

				if (!String.IsNullOrEmpty(filePath)) {
					try {
						// The bytes are buffered in memory, so the file or resource stream can be
						// closed before the BitmapImage reads them.
						MemoryStream memoryStream = new MemoryStream();
						if (filePath.IndexOf("pack://application:,,,/Resources/Icons") == 0) {
							Uri uri = new Uri(filePath);
							System.Windows.Resources.StreamResourceInfo resourceInfo = System.Windows.Application.GetResourceStream(uri);
							if (resourceInfo != null) {
								using (System.IO.Stream stream = resourceInfo.Stream) {
									stream.CopyTo(memoryStream);
								}
							}
						} else {
							using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
								fileStream.CopyTo(memoryStream);
							}
						}
						// Copying leaves the stream at its end, so it is rewound before the image
						// decodes it.
						memoryStream.Seek(0, SeekOrigin.Begin);

						BitmapImage image = new BitmapImage();
						image.BeginInit();
						image.StreamSource = memoryStream;
						image.EndInit();
						coverImg.Source = image;
						tbTitle.Visibility = Visibility.Collapsed;
					}
					catch (Exception) { }
				}
			}));

		}

		/// <summary>
		/// Uses the same two regions as OnClick and shows the hand cursor over either one; a point
		/// outside both leaves the cursor as it is.
		/// </summary>
		private void OnMouseMove(Visual wnd, Point p) {
			// find parent window
			wnd = Utility.GetParentByType(gridNoCover, wnd.GetType());
			if (wnd == null)
				return;

			Point pOfGrid = gridNoCover.TransformToAncestor(wnd).Transform(new Point(0, 0));

			if (p.X > pOfGrid.X && p.X < pOfGrid.X + gridNoCover.ActualWidth &&
				p.Y > pOfGrid.Y && p.Y < pOfGrid.Y + gridNoCover.ActualHeight) {
				System.Windows.Input.Mouse.OverrideCursor = Cursors.Hand;
				return;
			}

			pOfGrid = gridBottom.TransformToAncestor(wnd).Transform(new Point(0, 0));
			pOfGrid.X = pOfGrid.X + gridBottom.ActualWidth - 30;  // 30 is the width of the 3dots
			if (p.X > pOfGrid.X && p.X < pOfGrid.X + 30 &&
			 p.Y > pOfGrid.Y && p.Y < pOfGrid.Y + gridBottom.ActualHeight) {
				System.Windows.Input.Mouse.OverrideCursor = Cursors.Hand;
				return;
			}

		}
	}
}
