/*
 * Starts the reader application and picks its branding colours. OnStartup runs in a fixed order.
 * It registers the book formats, shows the splash screen and sets the locale from the cached
 * language or the system UI culture. Then it builds the application from its product
 * configuration, creates the shared item lists, attaches the main window and finally hands over
 * the command-line arguments. GetBrandingColor uses the server's colour when one is set and
 * parses, and otherwise falls back to the built-in brand colours.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DalreNor;
using FenbeTor.Configuration;
using FenbeTor.Localization;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Presentation.Associations;
using FenbeTor.Views;

namespace FenbeTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // The brand's own colours, used until the server sends its branding.
        private static readonly Color BrandPrimaryColor = Color.FromRgb(0x1F, 0x4E, 0x79);
        private static readonly Color BrandSecondaryColor = Colors.White;

        // The book formats the reader opens.
        private static readonly string[] BookFileTypes = { "epub", "pdf" };

        /// <summary>
        /// Branding colour "primary" or "secondary" from the validation result, else the brand's own.
        /// </summary>
        public static Color GetBrandingColor(string key)
        {
            string rgb = URLRequest.validationResult.GetColor(key);
            if (!string.IsNullOrEmpty(rgb))
            {
                try
                {
                    // The value may come with or without a leading '#', so "1F4E79" is read as
                    // "#1F4E79". A value the converter rejects with FormatException is ignored and
                    // falls through to the defaults.
                    return (Color)ColorConverter.ConvertFromString(rgb.StartsWith("#") ? rgb : "#" + rgb);
                }
                catch (FormatException)
                {
                }
            }
            // Any key other than "secondary", including an unknown one, gets the primary colour.
            return "secondary".Equals(key) ? BrandSecondaryColor : BrandPrimaryColor;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The same two formats are both the ones the program supports and the ones it
            // registers.
            FileAssociation.SupportedFileTypes = BookFileTypes;
            FileAssociation.FileTypesToRegister = BookFileTypes;

            Splasher.Splash = new FenbeTor.Views.SplashScreen();
            Splasher.ShowSplash();

            string language = CacheHolder.Instance.GetLanguage();
            // An empty cached language means none was chosen, so the current UI culture's name is
            // used, for example "de-DE".
            Localizer.ChangeLocale(string.IsNullOrEmpty(language) ? CultureInfo.CurrentUICulture.Name : language);

            FenbeTorApplication application = new FenbeTorApplication(new AppConfiguration(FenbeTorApplication.GetProductName()));

            // The lists the views read through their _self.
            new RC_GlobalData();
            new CloudItems();
            new PagesCloudItems();
            new ActivityItems();
            new ExtensibleActionItems();
            new Comments();
            new FilterItemList();

            FenbeTor.Views.MainWindow mainWindow = new FenbeTor.Views.MainWindow(application);
            application.View = mainWindow;
            MainWindow = mainWindow;
            // The program ends when the main window closes, even if other windows are still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // The arguments are handled last, once the window is the application's view and
            // MainWindow.
            mainWindow.ProcessArguments(e.Args);
        }
    }
}
