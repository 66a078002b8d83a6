/*
 * Sets up the process environment, handles command-line startup and switches the main window
 * between views. The constructor points the working directory at the executable's folder, prunes
 * old log files, and then publishes itself and the current thread's dispatcher through static
 * fields. ProcessArguments needs View to be set first, because it passes the arguments to
 * StartupCommandHandler, whose shutdown request closes the window. After that it loads the first
 * view once. Folder helpers build product-named folders under common application data or under a
 * configurable library location, creating each directory as they go.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using FenbeTor.Logic.RCLibrary.controllers;
using FenbeTor.Presentation.Interfaces;
using FenbeTor.Presentation.Startup;
using FenbeTor.Logic.RCLibrary;
using System.Windows.Threading;

namespace FenbeTor.Presentation
{
	public class FenbeTorApplication : IApplication
	{
        /// <summary>
        /// Holds the most recently constructed instance; LoadApplication navigates through it.
        /// </summary>
        public static FenbeTorApplication _self;
        /// <summary>
        /// Captured in the constructor, so it is the dispatcher of the thread that created the
        /// application object.
        /// </summary>
        public static Dispatcher dispatcher;
        
        private bool isLoaded;
		private StateWatcher stw = new StateWatcher();
		public  IMainWindow mainWindow;
		private readonly IAppConfiguration configuration;

        public enum SETTINGS_PAGE
        {
            MAIN_PAGE = 0,
            CHANGE_PWD_PAGE = 1,
            NETWORK_PAGE = 2
        }

	    public FenbeTorApplication(IAppConfiguration configuration)
		{
			InitBookEngine();
			ConfigureWorkingDir();
			ConfigureLogOutput();
		    
			this.configuration = configuration;
            _self = this;
            dispatcher = Dispatcher.CurrentDispatcher;
		}

	    public IMainWindow View
	    {
            get { return mainWindow; }
            set { mainWindow = value; }
	    }

	    public IAppConfiguration Configuration
	    {
	        get { return configuration; }
	    }

	    public void ProcessArguments(string[] arguments)
		{
            // The handler works in CommonApplicationData plus the product name. Computing the user
            // library path already creates its folders.
            StartupCommandHandler handler = new StartupCommandHandler(PrepareAppFolderInCommonApplicationData(), GetLibraryPath(), Configuration);
			handler.ShutdownNeeded += (sender, args) => mainWindow.Shutdown();
			handler.BookAddingRequest += (sender, args) => { };
			handler.BookOpeningRequest += (sender, args) =>{ };
			
			// Errors stop here, so the application still loads after a rejected argument.
			// Installation and uninstall batches have already asked the window to shut down by
			// this point.
			try
			{
				handler.Process(arguments);
			}
			catch (ArgumentException)
			{
				//command line processing errors are ignored here
			}
			catch (InvalidOperationException)
			{
				//command line processing errors are ignored here
			}

		    LoadApplication();

		    mainWindow.ActivateWindow();
		}

		public void Deinit()
		{
			FreeSearch();
		}

		/// <summary>
		/// Login, home, clouds, books and library views turn drag and drop on. Book, store, browser
		/// and search turn it off. The remaining Goto methods keep whatever setting was there
		/// before.
		/// </summary>
		public void GotoLoginView(string email)
		{
            View.DragAndDropEnabled = true;
            View.SetViewType(ApplicationViewType.Login, email);
        }

		public void GotoHomePage()
		{
            View.DragAndDropEnabled = true;
            View.SetViewType(ApplicationViewType.HomePage, null);
		}

        public void GotoActivityPage()
		{
            View.SetViewType(ApplicationViewType.ActivityPage, null);
        }

        public void GotoPagesPage()
        {
            View.SetViewType(ApplicationViewType.PagesPage, null);
        }

		public void GotoCloudsView()
		{
		    View.DragAndDropEnabled = true;
            View.SetViewType(ApplicationViewType.Clouds, null);
		}

	    public void GotoBooksView()
        {
            View.DragAndDropEnabled = true;
            View.SetViewType(ApplicationViewType.Books, null);
        }

	    public void GotoLibView()
	    {
	        View.DragAndDropEnabled = true;
            View.SetViewType(ApplicationViewType.Library, null);
            CloseOpenedBook();
	    }

	    public void GotoBookView()
	    {
	        View.DragAndDropEnabled = false;
            View.SetViewType(ApplicationViewType.Book, null);
        }

        public void GotoWebBrowserView(Dictionary<string,string> param) {
            View.SetViewType(ApplicationViewType.WebBrowser, param);
        }

        public void GotoAddMediaBrowser(string word) {
			View.SetViewType(ApplicationViewType.AddMediaBrowser, word);
		}

        /// <summary>
        /// Passes both ids as one dictionary keyed cloudId and bookId.
        /// </summary>
        public void GotoPagesForBookView(string cloudId, string bookId)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("cloudId", cloudId);
            param.Add("bookId", bookId);
            View.SetViewType(ApplicationViewType.PagesForBookView, param);
        }

        public void GotoStoreView()
        {
			View.DragAndDropEnabled = false;
            View.SetViewType(ApplicationViewType.Store, null);
            CloseOpenedBook();
        }

        public void GotoBrowserView(String url)
		{
			View.DragAndDropEnabled = false;
			View.SetViewType(ApplicationViewType.Browser, url);
		}

	    public void GotoSearchView(string word)
		{
			View.DragAndDropEnabled = false;
			View.SetViewType(ApplicationViewType.Search, word);
		}
	    
         /// <summary>
         /// Does its work once per instance. A non-empty cached DalreNorLogin value leads to the
         /// home page; otherwise the login view opens with no preset email. In both cases the
         /// splash dialog is closed afterwards.
         /// </summary>
         public void LoadApplication() {
            if (isLoaded) {
                return;
            }

             if (!string.IsNullOrEmpty(CacheHolder.Instance.GetValue("DalreNorLogin")))
             {
                 if (!CacheHolder.Instance.GetUseCloudsBrowser())
                 {
                     ControllerLogin.SendActivityAutoLogin();
                 }
                 _self.GotoHomePage();
                
             }
            else
	        {
                GotoLoginView(null);
            }
		    
			mainWindow.Dialogs.CloseSplash();
			
            isLoaded = true;
		}

		/// <summary>
		/// Reads AssemblyProductAttribute from the entry assembly. With no entry assembly, or no
		/// such attribute, the result is an empty string.
		/// </summary>
		public static string GetProductName()
		{
			var att = Assembly.GetEntryAssembly() != null ?
				Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false) :
				null;
			return (att != null && att.Length > 0) ? (att[0] as AssemblyProductAttribute).Product : String.Empty;
		}

		/// <summary>
		/// With an empty product name, Path.Combine returns the parent folder itself, so no product
		/// subfolder is made.
		/// </summary>
		private static string PrepareAppFolder(string parentFolder)
		{
			var appFolder = Path.Combine(parentFolder, GetProductName());
			Directory.CreateDirectory(appFolder);
			return appFolder;
		}

        /// <summary>
        /// The LibraryPath value in the Settings section picks the parent folder. The value appdata
        /// maps to Books under Utility.GetAppDataDalreNorDir, and a path that is empty or cannot be
        /// created falls back to the user's Documents folder.
        /// </summary>
        private static string PrepareAppFolderInDocuments()
        {
            string _path = new IniFile(IniFile.defaultIniPath).Read("LibraryPath", "Settings");

            if(_path.CompareTo("appdata") == 0)
            {
                _path = Utility.GetAppDataDalreNorDir() +"\\Books";
            }
            
            try
            {
                Directory.CreateDirectory(_path);

            }catch (Exception e){
                _path = null;
            }

            if(_path == null || _path == "")
            {
                _path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            return PrepareAppFolder(_path);
        }

        private static string PrepareAppFolderInCommonApplicationData()
        {
            return PrepareAppFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

		private static string PrepareLogsFolder(string appFolder)
		{
			var logsFolder = Path.Combine(appFolder, "Logs");
			Directory.CreateDirectory(logsFolder);
			return logsFolder;
		}
		
		private void FreeBookmarks()
		{
			
		}

		private void FreeSearch()
		{
			
		}

		private void InitBookEngine()
		{
			
		}

		private void CloseOpenedBook()
		{

		}

		private static string GetLibraryPath()
		{
			var libraryPath = Path.Combine(PrepareAppFolderInDocuments(), "library");

			Directory.CreateDirectory(libraryPath);
			return libraryPath;
		}

		/// <summary>
		/// Keeps at most four existing .log files. With seven files, sorting newest first by
		/// creation time and deleting from index 4 onward removes the three oldest; fewer than five
		/// are left alone.
		/// </summary>
		private static void ConfigureLogOutput()
		{
			var logsFolder = PrepareLogsFolder(PrepareAppFolderInCommonApplicationData());
			try
			{
				var logFiles = Directory.GetFiles(logsFolder, "*.log");
				if (logFiles.Length >= 5)
				{
					Array.Sort(logFiles, (one, two) => File.GetCreationTimeUtc(two).CompareTo(File.GetCreationTimeUtc(one)));
					for (var i = 4; i < logFiles.Length; i++)
					{
						try
						{
							File.Delete(logFiles[i]);
						}
						catch (IOException)
						{
							// too late to do something
						}
					}
				}
			}
			catch (UnauthorizedAccessException) {}
			catch (DirectoryNotFoundException) {}
			catch (IOException) {}
		}

		/// <summary>
		/// Converts the CodeBase URI of the entry assembly, or of this class's assembly when there
		/// is no entry assembly, to a local folder path. If that fails, the current directory stays
		/// as it was.
		/// </summary>
		private void ConfigureWorkingDir()
		{
			try
			{
				var executingAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetAssembly(GetType());
				Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(new Uri(executingAssembly.CodeBase).LocalPath));
			}
			catch (ArgumentException) {}
			catch (DirectoryNotFoundException) {}
		}

	}
}
