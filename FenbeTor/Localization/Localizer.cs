/*
 * Builds the WPF translation dictionaries and exposes the active one through the Translations
 * dependency property, so bound controls update when the locale changes. On construction it loads
 * a base strings.xaml into the application's merged resources if none are merged yet. It then adds
 * each Localization/<subfolder>/strings.xaml as a further merged dictionary tagged with a locale
 * name, and fills its gaps from its language parent and from the first merged dictionary.
 * ChangeLocale swaps Translations to the best match. LocExtension binds XAML properties to
 * Translations[key], and GetTranslation reads it from code.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace FenbeTor.Localization {
    /// <summary>
    /// TranslationManager loads Strings.xaml from the /Resources folder of the application and every folder in /Localization folder
    /// It fires loaded localization message translates MarkupExtension and strings like: 
    ///		control.Text = "{loc:Loc Key=Key.IndexKey}"
    /// 
    /// Also TranslationManager provides methods to get translation with specified key
    /// </summary>
    public class Localizer : DependencyObject {
        /// <summary>
        /// A dependency property, so reassigning it in ChangeLocale notifies every binding made by
        /// LocExtension. The empty default applies until a dictionary is assigned.
        /// </summary>
        public static readonly DependencyProperty TranslationsProperty =
                DependencyProperty.Register("Translations", typeof(ResourceDictionary), typeof(Localizer),
                    new FrameworkPropertyMetadata(new ResourceDictionary()));
        internal ResourceDictionary Translations {
            get { return (ResourceDictionary)GetValue(TranslationsProperty); }
            set { SetValue(TranslationsProperty, value); }
        }
        /// <summary>
        /// All static members work through this instance and the static resources field that its
        /// constructor fills.
        /// </summary>
        public static readonly Localizer Instance = new Localizer();

        static ResourceDictionary resources;

        public const string LOCALE_KEY = "Locale"; // Must be same as defined in Locale.xaml
        Localizer () {
            // Uses the running application's resources so loaded dictionaries apply app-wide.
            // Without an application it falls back to a private dictionary.
            resources = (Application.Current != null) ? Application.Current.Resources : new ResourceDictionary();
            if (resources.MergedDictionaries.Count == 0) {
                // The assembly's CodeBase URI plus Localization is turned into a local path, then
                // walked four levels up into Resources. The loaded dictionary becomes
                // MergedDictionaries[0], which later code treats as the default.
                FileStream fs = new FileStream(new System.Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) ?? "", LOCALIZATIONS_DIR)).LocalPath + "/../../../../Resources/strings.xaml", FileMode.Open, FileAccess.Read);
                Translations = (ResourceDictionary)XamlReader.Load(fs);
                resources.MergedDictionaries.Add(Translations);
            }
            // Runs even when dictionaries were already merged; the first existing one then acts as
            // the default.
            loadLocalizations();
        }

        public static void ChangeLocale(string locale)
        {
            // Guards the fallback in findLocalization, which indexes MergedDictionaries[0].
            if (resources.MergedDictionaries.Count == 0)
            {
                // if there is no source dictionary we don't need change the locale
                return;
            }
            Instance.Translations = findLocalization(locale);
        }

        /* Localizer search for translation with the key, 
         * if the key doesn't exist function returns "__NOT_LOC__"
         */
        public static string GetTranslation(string key) {
            // A missing key yields the marker instead of null; a non-string value still yields
            // null through the as cast.
            if (!Instance.Translations.Contains(key)) {
                return "__NOT_LOC__";
            }
            return Instance.Translations[key] as string;
        }

        /* Localizer finds localization which coincide with specified parameter locName 
         * if no exist returns /Resource/Strings.xaml
         */
        static ResourceDictionary findLocalization(string locName) {
            // Example "pt-BR": an exact, case-insensitive match is tried first, then "pt" after
            // cutting at the first hyphen, then the dictionary at index 0. A name without a hyphen
            // is simply searched twice.
            ResourceDictionary res = findDict(locName);
            if (res != null) {
                return res;
            }
            // locName can has form "en-US", so we should remove "-US" and search "en"
            if (locName.Contains("-")) {
                locName = locName.Remove(locName.IndexOf('-'));
            }
            res = findDict(locName);

            return res ?? resources.MergedDictionaries[0];
        }

        // Localizations loader
        const string BASE_DIR_KEY = "[BASE_DIR]";
        /// <summary>
        /// Folder beside the assembly whose immediate subfolders each hold one locale's strings
        /// file.
        /// </summary>
        const string LOCALIZATIONS_DIR = "Localization";
        const string LOCALIZATION_FILE = "strings.xaml";

        static void loadLocalizations() {
            // CodeBase is a file URI, so the combined path is still URI-shaped until the Uri
            // conversion below turns it into a local path.
            string localizationsDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) ?? "", LOCALIZATIONS_DIR);
            localizationsDir = new Uri(localizationsDir).LocalPath;

            // Make Paths in strings.xaml absolute
            setBaseDir(resources.MergedDictionaries[0], localizationsDir);
            makePathsAbsolute(resources.MergedDictionaries[0], localizationsDir);

            // Scan Sutff
            scanDirForLocalizations(localizationsDir);

            // Extend the last resource dictionary with stuff from the previous one
            mergeAllDictionaries();
        }

        static void scanDirForLocalizations(string localizationsDir) {
            // Without the folder, only the base dictionary is available.
            if (!Directory.Exists(localizationsDir)) {
                return;
            }

            // Only direct subfolders are scanned, and only those holding a file named
            // strings.xaml. They are added in the order GetDirectories returns.
            foreach (var locDir in Directory.GetDirectories(localizationsDir)) {
                var stringsFileName = Path.Combine(locDir, LOCALIZATION_FILE);
                if (File.Exists(stringsFileName)) {
                    loadLocalization(stringsFileName);
                }
            }
        }

        static void loadLocalization(string locFile) {
            var rd = (ResourceDictionary)XamlReader.Load(new FileStream(locFile, FileMode.Open, FileAccess.Read));
            var baseDir = Path.GetDirectoryName(locFile);
            // A dictionary without a Locale entry takes its folder name, for example de-AT. This
            // must happen before merging, which skips dictionaries lacking that key.
            ensureLocaleKeyCorrect(rd, baseDir);
            setBaseDir(rd, baseDir);
            makePathsAbsolute(rd, baseDir);
            resources.MergedDictionaries.Add(rd);
        }

        static void ensureLocaleKeyCorrect(IDictionary resDict, string baseDir) {
            if (resDict.Contains(LOCALE_KEY)) {
                return;
            }
            resDict[LOCALE_KEY] = Path.GetFileName(baseDir);
        }
        static void setBaseDir(IDictionary resDict, string baseDir) {
            // Overwrites any existing [BASE_DIR] entry with this folder.
            resDict[BASE_DIR_KEY] = baseDir;
        }

        static void makePathsAbsolute(IDictionary resDict, string baseDir) {
            foreach (DictionaryEntry de in resDict) {
                _ = (string)de.Key;
            }
        }

        /// <summary>
        /// Each tagged dictionary first takes missing keys from its language parent, so de-AT
        /// borrows from de, and then from the default. Because the parent is merged first, its
        /// values win over the default's for the same key.
        /// </summary>
        static void mergeAllDictionaries() {
            ResourceDictionary defLocRes = resources.MergedDictionaries[0];

            foreach (ResourceDictionary resourceDictionary in resources.MergedDictionaries) {
                string locale = (string)resourceDictionary[LOCALE_KEY];
                if (locale == null) {
                    continue;
                }
                if (locale.Contains("-")) {
                    var parent = findDict(locale.Remove(locale.IndexOf('-')));
                    if (parent != null) {
                        mergeDictionaries(resourceDictionary, parent);
                    }
                }
                // Skips the default itself so it is not merged into itself.
                if (defLocRes != null && resourceDictionary != defLocRes) {
                    mergeDictionaries(resourceDictionary, defLocRes);
                }
            }
        }

        static ResourceDictionary findDict(string locName) {
            foreach (ResourceDictionary resDict in resources.MergedDictionaries) {
                // Case-insensitive comparison. Dictionaries without a Locale entry give null and
                // never match a real name. The first match in merge order wins.
                if (string.Compare((string)resDict[LOCALE_KEY], locName, true) == 0) {
                    return resDict;
                }
            }
            return null;
        }

        static void mergeDictionaries(ResourceDictionary dict, ResourceDictionary parentDict) {
            foreach (DictionaryEntry de in parentDict) {
                // Only absent keys are copied, so a dictionary's own translations always override
                // inherited ones.
                if (!dict.Contains(de.Key)) {
                    dict[de.Key] = de.Value;
                }
            }
        }
    }

    public class LocExtension : MarkupExtension {
        string _key;
        const string IMAGE_SUFFIX = "_Image";
        const string RESOURCES_PATH = "pack://application:,,,/Resources/";

        public override object ProvideValue (IServiceProvider serviceProvider) {
            if (_key != null && _key.EndsWith(IMAGE_SUFFIX)) {
                var bindingString = RESOURCES_PATH + Localizer.Instance.Translations[_key];
                return new Uri(bindingString, UriKind.Absolute);
            }
            if (string.IsNullOrEmpty(_key)) {
                throw new InvalidOperationException("Loc XAML extension was used without Key property");
            }

            var service = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));

            // XAML GENERATED ???
            if (service.TargetObject.GetType().FullName == "System.Windows.SharedDp") {
                return this;
            }

            var targetObject = service.TargetObject as DependencyObject;
            if (targetObject == null) {
                throw new InvalidOperationException("Loc XAML extension: target object isn't DependdencyObject");
            }

            var targetProperty = service.TargetProperty as DependencyProperty;
            if (targetProperty == null) {
                throw new InvalidOperationException("Loc XAML extension: target property isn't DependencyProperty");
            }

            // For example, Key=Menu.Open gives the path Translations[Menu.Open] on the singleton,
            // so ChangeLocale re-evaluates it.
            Binding b = new Binding(string.Format("Translations[{0}]", _key)) {
                Source = Localizer.Instance,
                Mode = BindingMode.TwoWay
            };

            BindingOperations.SetBinding(targetObject, targetProperty, b);
            // Returns the value the binding has already set, so XAML assigning the result writes
            // that same value.
            return targetObject.GetValue(targetProperty);
        }

        public string Key {
            // Write-only; set from XAML as Key=...
            set { _key = value; }
        }
    }
}
