namespace FenbeTor.Presentation
{
    /// <summary>Advised window state.</summary>
    public enum ApplicationViewType
    {
        /// <summary>Login view.</summary>
        Login,
        /// <summary>Main information view.</summary>
        HomePage,
        ActivityPage,
        PagesPage,
        Clouds,
        /// <summary>User's personal book orders.</summary>
        Books,
        /// <summary>Virtual shelf.</summary>
        Library,
        /// <summary>Cover and achievements.</summary>
        Book,
        /// <summary>Embedded browser.</summary>
        WebBrowser,
        AddMediaBrowser,
        PagesForBookView,
        /// <summary>Embedded back-end to buy new books.</summary>
        Store,
        /// <summary>Browser with url line.</summary>
        Browser,
        Search,

        // Names the main window uses for the same views.
        LOGIN_VIEW = Login,
        HOME_PAGE = HomePage,
        ACTIVITY_PAGE = ActivityPage,
        PAGES_PAGE = PagesPage,
        STORE_VIEW = Clouds,
        BOOKS_VIEW = Books,
        BOOK_VIEW_EPUB = Book,
        BROWSER_VIEW = WebBrowser,
        BROWSER_ADD_MEDIA_VIEW = AddMediaBrowser,
        BROWSER_ADD_BOOK_VIEW = AddMediaBrowser,
        PAGES_FOR_BOOK_VIEW = PagesForBookView
    }
}
