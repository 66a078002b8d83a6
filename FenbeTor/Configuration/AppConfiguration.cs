/*
 * Exposes the application's user settings as typed properties stored under HKCU\SOFTWARE\<product
 * name>, through a registry-backed configuration object built once in the constructor. Most
 * getters ask that store for a named value and supply a constant default, which comes back when
 * the value is absent or cannot be read. Setters write at once under the same name. Booleans and
 * the font size are kept as integers. RemoveAll wipes the key so that every getter falls back to
 * its default.
 */
using System;
using FenbeTor.Presentation.Interfaces;
using Microsoft.Win32;
using System.Windows.Controls;
using FenbeTor.Presentation;
using FenbeTor.Logic;

namespace FenbeTor.Configuration {
	// Information stored here should be human-readable.
	// If you change any of the constants defined in this class make sure existing values will
	// be removed according to the new names we are using now.
	internal class AppConfiguration : IAppConfiguration {
		/// <summary>
		/// The single store that every property reads and writes through; it is assigned only here
		/// in the constructor.
		/// </summary>
		private readonly IConfiguration configuration;
		private const string BackgroundColorName = "BackgroundColor";
		private const string HighlightColorName = "HighlightColor";
		private const string MarginName = "Margin";
		private const string BookSortPropertyName = "BookSortProperty";
		private const string ShowLibraryPaneName = "ShowLibraryPane";
		private const string LibraryViewTypeName = "LibraryViewType";
		private const string BookFitTypeName = "BookFitType";
		private const string BookFontSizeName = "BookFontSize";
		private const string BookStoreUrlName = "BookStoreUrl";

		/// <summary>
		/// Colours are packed as red, green and blue bytes in one integer, as the trailing tuples
		/// show.
		/// </summary>
		private const int BackgroundColorDefault = 0xdfeef9; // (223, 238, 249)
		private const int HighlightColorDefault = 0xffffff; // (255, 255, 255)
		private const int MarginDefault = 10;

		private const string BookStoreUrlDefault = "http://www.bookstore.example/reader/store.html";
		private const double BookFontSizeDefault = 12.0;
		private const int ShowLibraryPaneDefault = 1;

		// Product name is needed to get registry key for settings.
		public AppConfiguration (string productName) {
			// A null or empty name would leave the registry path as just the SOFTWARE key, so it
			// is refused up front.
			if (string.IsNullOrEmpty(productName)) {
				throw new ArgumentException("Product name must be specified.");
			}

			// Registry is the only supported storage for current moment.
			string registryPath = $@"SOFTWARE\{productName}";
			// If the current user may not create this key, the store is left without one. Reads
			// then return defaults, and writes throw SecurityException.
			configuration = new RegistryConfiguration(Registry.CurrentUser, registryPath);
		}

		/// <summary>
		/// The store deletes the whole key tree and recreates it, so every getter afterwards yields
		/// its default.
		/// </summary>
		public void RemoveAll () {
			configuration.RemoveAllParameters();
		}

		#region Application settings

		public int BackgroundColor {
			get {
				return configuration.GetParameter(BackgroundColorName, BackgroundColorDefault);
			}

			set {
				configuration.SetParameter(BackgroundColorName, value);
			}
		}

		public int HighlightColor {
			get {
				return HighlightColorDefault;
			}

			set {
				configuration.SetParameter(HighlightColorName, value);
			}
		}

		public double BookFontSize {
			get {
				// The value is stored as an integer, so the default 12.0 is passed as 12 and reads
				// return whole numbers. The setter truncates too, so 14.6 is saved and read back
				// as 14.
				return configuration.GetParameter(BookFontSizeName, (int)BookFontSizeDefault);
			}

			set {
				configuration.SetParameter(BookFontSizeName, (int)value);
			}
		}

		public int Margin {
			get {
				return configuration.GetParameter(MarginName, MarginDefault);
			}

			set {
				configuration.SetParameter(MarginName, value);
			}
		}

		public bool ShowLibraryPane {
			get {
				// True only when the stored integer is 1. The setter writes 1 or 0, and any other
				// stored number, such as 2, reads as false.
				return configuration.GetParameter(ShowLibraryPaneName, ShowLibraryPaneDefault) == ShowLibraryPaneDefault;
			}

			set {
				configuration.SetParameter(ShowLibraryPaneName, value ? 1 : 0);
			}
		}

		public string BookStoreUrl {
			get {
				return configuration.GetParameter(BookStoreUrlName, BookStoreUrlDefault);
			}

			set {
				configuration.SetParameter(BookStoreUrlName, value);
			}
		}

		private TValue GetEnumParameter<TValue> (string parameterName, object defaultValue) {
			// No way to get value of specific underlying type.
			object value = configuration.GetParameter<object>(parameterName, defaultValue);
			if (!Enum.IsDefined(typeof(TValue), value)) {
				return (TValue)defaultValue;
			}

			return (TValue)value;
		}
		#endregion
	}
}
