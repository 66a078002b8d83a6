/*
 * Code-behind for the activity page, which binds activityList to ActivityItems._self and rebuilds
 * it when annotations or comments change. A reload runs only while the page is visible, on the
 * application dispatcher, with comments included and useAndRule false. Each time the page becomes
 * visible it clears the filters and reloads. Size and scroll changes are forwarded to listeners
 * through static delegates.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;

namespace DalreNor {
	/// <summary>
	/// Interaction logic for ActivityPage.xaml
	/// </summary>
	public partial class ActivityPage: Page {
		/// <summary>
		/// Static hooks for other controls; each one is null-checked before it is invoked.
		/// </summary>
		public static SizeChangedDelegate SendSizeChanged;
		public static VoidDelegate SendScrollChanged;
		public static ActivityPage _self;
		public ActivityPage() {
			InitializeComponent();
			ActivityPage._self = this;

			// Annotation updates and comment updates both route to the same reload.
			Messenger.SendUpdateAnnotations += new Messenger.VoidDelegate(UpdateActivity);
			CommentMgr.SendUpdateComments += new CommentMgr.VoidDelegate(UpdateActivity);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e) {
            ActivityPage._self = this;

			// For the "omx" brand code the header gets an image background from the app resources.
			if ("omx".Equals(StateWatcher.GetBrandData("brand_code"))) {
				this.headerGrid.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/app_icons/om_bg.png")));
			}

			// This handler is added on load and removed on unload. Removing a new delegate works
			// because delegates compare by target and method.
			Messenger.SendOpenExternalUrl += new Messenger.StringDelegate(OnOpenExternalUrl);
		}


		private void Page_SizeChanged(object sender, SizeChangedEventArgs e) {
			if (ActivityPage.SendSizeChanged != null) {
				ActivityPage.SendSizeChanged(e.NewSize);
			}
		}

		private void ManipulationBoundaryFeedbackHandler(Object sender, ManipulationBoundaryFeedbackEventArgs e) {
			// Marking the event handled stops WPF from moving the window when touch scrolling hits
			// the end of the list.
			e.Handled = true;
		}

		private void UpdateActivity() {
			// A hidden page skips the reload; becoming visible triggers one anyway.
			if (!this.IsVisible)
				return;

			// Invoke blocks until the dispatcher has rebuilt the bound collection on its thread.
			FenbeTorApplication.dispatcher.Invoke(new Action(() => {
				ActivityItems._self.ReloadItemsUsingSetFilter(true, false);
				this.activityList.ItemsSource = ActivityItems._self;

			}));
		}

		private void activityList_ScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (ActivityPage.SendScrollChanged != null) {
				ActivityPage.SendScrollChanged();
			}
		}

		private void filterBtn_Click(object sender, RoutedEventArgs e) {
			this.filterControl.Visibility = this.filterControl.IsVisible ? Visibility.Collapsed : Visibility.Visible;
		}

		private void refreshBtn_Click(object sender, RoutedEventArgs e) {
			// Refresh doesn't reload the list itself; it only forces a delta poll.
			PollMgr.Instance.ForceDeltaPolling();
		}

		private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (this.IsVisible) {
				// Showing the page clears every filter before the reload.
				ActivityItems._self.SetFilter();
				UpdateActivity();
			}
		}

		private void Grid_PreviewMouseUp(object sender, MouseButtonEventArgs e) {

			this.bottomControl.HideSettingsPopup();
		}

		private void Grid_MouseUp(object sender, MouseButtonEventArgs e) {
			// A click outside the filter panel hides it.
			if (!filterControl.IsMouseOver) {
				filterControl.Visibility = Visibility.Collapsed;
			}
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e) {
			Messenger.SendOpenExternalUrl -= new Messenger.StringDelegate(OnOpenExternalUrl);

		}

		private void OnOpenExternalUrl(string s) {
			ActionPerformer ap = new ActionPerformer();
			ap.OnOpenExternalUrl(s);
		}

		public delegate void SizeChangedDelegate(Size size);
		public delegate void VoidDelegate();
	}
}
