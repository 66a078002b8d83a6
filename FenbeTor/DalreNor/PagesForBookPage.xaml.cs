/*
 * A page that lists the pages of one cloud book. Init must run first: it stores the cloud and book
 * ids and fills the list. Page_Loaded then sets the title and binds the list. The close button
 * goes back in the main window's navigation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views;
namespace DalreNor {
    public partial class PagesForBookPage : Page {

        /// <summary>
        /// Static fields, shared by every instance; Init writes them and Page_Loaded reads them.
        /// </summary>
        public static string cloudId;
        public static string bookId;

        private AsyncObservableCollection<PageItem> pagesList = new AsyncObservableCollection<PageItem>();
        public PagesForBookPage() {
            InitializeComponent();
        }

        // ---------------------------------------------------------------------
        // Init
        // ---------------------------------------------------------------------
        public void Init(string cloudId, string bookId) {
            PagesForBookPage.cloudId = cloudId;
            PagesForBookPage.bookId = bookId;
            // The list is cleared and rebuilt on each Init, so calling Init again replaces the
            // pages instead of adding to them.
            pagesList.Clear();
            foreach (RCPage rcPage in PagesMgr.Instance.GetPagesForCloudBook(cloudId, bookId)) {
                // Copies name, ids and file path into a PageItem for the list.
                PageItem pageItem = new PageItem() { name = rcPage.name, cloudId = rcPage.cloudId, bookId = rcPage.bookId, filePath = rcPage.filePath };
                pagesList.Add(pageItem);
            }
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow._self.GoBack();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            string bookTitle = CloudsHolder.Instance.GetBookTitle(bookId);
            // If the clouds holder gives no title, the title is read from the stored book info.
            if (string.IsNullOrEmpty(bookTitle)) {
                bookTitle = PagesMgr.Instance.GetBookTitleFromInfo(cloudId, bookId);
            }
            title.Text = "Pages for \"" + bookTitle + "\"";
            // The same collection instance is rebound, so later changes from Init show in the
            // list.
            page_list.ItemsSource = pagesList;
            page_list.Items.Refresh();
        }
    }
}
