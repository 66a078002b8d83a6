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
        Search
    }
}
