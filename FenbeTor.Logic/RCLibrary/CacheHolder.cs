/*
 * Serves settings from an in-memory map that is filled from the ini file on the first read of each
 * key. Defaults for the Settings section are used when a value is empty. Writes go to both the map
 * and the file. One lock, syncRoot, guards singleton creation, the cache and the per-user
 * relations file. Typed preference accessors sit on top: bool.TryParse for flags, and older on-top
 * flags read as "Top" while no position is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenbeTor.Logic.RCLibrary
{
    // Settings.ini values (IniFile, section "Settings" unless given) kept in memory after the first read,
    // plus the typed UI preferences and the per-user clouds relations file.
    public class CacheHolder
    {
        /// <summary>
        /// Double-checked lazy singleton; syncRoot is also the lock for all cache and file access
        /// below.
        /// </summary>
        private static volatile CacheHolder instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Keys are section + "\" + key, e.g. "Settings\Proxy". Values stored here are never null:
        /// a missing or unreadable ini value is cached as "".
        /// </summary>
        private Dictionary<string, string> cache = new Dictionary<string, string>();
        private IniFile iniFile;

        // Values returned for keys that are not in the ini file (callers parse or compare these)
        private static Dictionary<string, string> defaults = new Dictionary<string, string>()
        {
            { "EnableExtendedLogging", "False" },
            { "BypassWindowsConnectivity", "False" },
            { "Proxy", "auto" },
            { "SaveTraffic", "False" },
            { "TilesSize", "Medium" },
            { "MyPurchasesPosition", "Normal" },
            { "MyIntLoginPosition", "Normal" },
            { "LocalBooksPosition", "Normal" }
        };

        private CacheHolder() { }

        public static CacheHolder Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CacheHolder();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Created on first use. Every use in this class is inside lock(syncRoot), so only one
        /// IniFile is built.
        /// </summary>
        private IniFile Ini
        {
            get
            {
                if (iniFile == null)
                    iniFile = new IniFile(IniFile.defaultIniPath);
                return iniFile;
            }
        }

        public string GetValue(string key, string section = "Settings")
        {
            string value = ReadCached(key, section);
            // Defaults apply only to the Settings section and only to an empty value, so a key
            // saved as "" still reads its default. Example: an empty Proxy returns "auto".
            if (string.IsNullOrEmpty(value) && section == "Settings" && defaults.ContainsKey(key))
                return defaults[key];
            return value;
        }

        private string ReadCached(string key, string section)
        {
            string value;
            lock (syncRoot)
            {
                // Only a cache miss touches the file; later reads of the key come from memory
                // until ClearValues.
                if (!cache.TryGetValue(section + "\\" + key, out value))
                {
                    try
                    {
                        value = Ini.Read(key, section);
                    }
                    catch (Exception)
                    {
                        // A failed read is cached as "" and is not retried until ClearValues.
                        value = "";
                    }
                    cache[section + "\\" + key] = value ?? "";
                }
            }
            // Ini.Read may return null, so null is turned into "" here as well.
            return value ?? "";
        }

        public void SetValue(string key, string value, string section = "Settings")
        {
            lock (syncRoot)
            {
                // The cache is set before the file write, so a failed write still changes the
                // value for this run while the file keeps the old one. The error is only logged.
                cache[section + "\\" + key] = value ?? "";
                try
                {
                    Ini.Write(key, value, section);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog("CacheHolder.SetValue " + key + ": " + e.Message);
                }
            }
        }

        public void ClearValues()
        {
            lock (syncRoot)
            {
                // Only the memory copy is dropped; the next reads go back to the file.
                cache.Clear();
            }
        }

        // After a failed request through a manually set proxy fall back to the system proxy;
        // the manual one stays in SavedProxy for the options page.
        public void SwitchProxyAuto()
        {
            string proxy = GetValue("Proxy");
            // Example: Proxy "proxy:3128" is copied to SavedProxy along with the username and
            // password, and Proxy becomes "auto". The values "auto", "auto:" and "none" are left
            // as they are.
            if (proxy.Equals("auto") || proxy.Equals("auto:") || proxy.Equals("none"))
                return;
            SetValue("SavedProxy", proxy, "Settings");
            SetValue("SavedProxyUsername", GetValue("ProxyUsername"), "Settings");
            SetValue("SavedProxyPassword", GetValue("ProxyPassword"), "Settings");
            SetValue("Proxy", "auto", "Settings");
            LogWriter.Instance.WriteToLog("CacheHolder.SwitchProxyAuto: proxy " + proxy + " replaced by auto");
        }

        #region clouds relations (JSON list of CloudsHolder.Rel, per user)

        private string GetCloudsRelationsPath()
        {
            // Needs a logged-in user, since the folder comes from the login result.
            return Path.Combine(URLRequest.loginResult.GetUserSettingsDir(), "relations.json");
        }

        public string GetCloudsRelations()
        {
            lock (syncRoot)
            {
                string path = GetCloudsRelationsPath();
                // Returns null, not "", when the file does not exist.
                if (!File.Exists(path))
                    return null;
                return File.ReadAllText(path);
            }
        }

        public void SetCloudsRelations(string json)
        {
            lock (syncRoot)
            {
                // Replaces the whole file.
                File.WriteAllText(GetCloudsRelationsPath(), json);
            }
        }

        #endregion

        #region UI preferences

        private bool GetBool(string key)
        {
            bool b;
            // Missing, empty or unparsable values read as false. bool.TryParse ignores case, so
            // "true" and "True" both read as true.
            return bool.TryParse(GetValue(key), out b) && b;
        }

        private void SetBool(string key, bool b)
        {
            // bool.ToString writes "True"/"False", the same form as the defaults table.
            SetValue(key, b.ToString(), "Settings");
        }

        public bool GetUseCloudsBrowser() { return GetBool("UseCloudsBrowser"); }

        public bool SaveTraffic() { return GetBool("SaveTraffic"); }

        public bool GetHideEmptyClouds() { return GetBool("HideEmptyClouds"); }
        public void SetHideEmptyClouds(bool b) { SetBool("HideEmptyClouds", b); }

        public bool GetLoadLastBook() { return GetBool("LoadLastBook"); }
        public void SetLoadLastBook(bool b) { SetBool("LoadLastBook", b); }

        public string GetLanguage() { return GetValue("Language"); }
        public void SetLanguage(string s) { SetValue("Language", s, "Settings"); }

        // "Small" / "Medium" / "Large"
        public string GetTilesSize() { return GetValue("TilesSize"); }
        public void SetTilesSize(string s) { SetValue("TilesSize", s, "Settings"); }

        // Positions: "Top" / "Normal" / "Bottom" / "Hide"; the older on-top flags count as "Top" until a position is saved
        public string GetMyPurchasesPosition()
        {
            // ReadCached is used instead of GetValue so the "Normal" default does not hide an
            // unsaved position. Example: no MyPurchasesPosition and MyPurchasesOnTop "True"
            // returns "Top".
            if (string.IsNullOrEmpty(ReadCached("MyPurchasesPosition", "Settings")) && GetBool("MyPurchasesOnTop"))
                return "Top";
            return GetValue("MyPurchasesPosition");
        }
        public void SetMyPurchasesPosition(string s) { SetValue("MyPurchasesPosition", s, "Settings"); }
        public void SetMyPurchasesOnTop(bool b) { SetBool("MyPurchasesOnTop", b); }

        public string GetMyIntLoginPosition()
        {
            // Same fallback, using the MyIntLoginOnTop flag.
            if (string.IsNullOrEmpty(ReadCached("MyIntLoginPosition", "Settings")) && GetBool("MyIntLoginOnTop"))
                return "Top";
            return GetValue("MyIntLoginPosition");
        }
        public void SetMyIntLoginPosition(string s) { SetValue("MyIntLoginPosition", s, "Settings"); }
        public void SetMyIntLoginOnTop(bool b) { SetBool("MyIntLoginOnTop", b); }

        /// <summary>
        /// This position has no older flag, so it falls back only to the "Normal" default.
        /// </summary>
        public string GetLocalBooksPosition() { return GetValue("LocalBooksPosition"); }
        public void SetLocalBooksPosition(string s) { SetValue("LocalBooksPosition", s, "Settings"); }

        // Book open in the reader, as an external url (ActionPerformer.OnOpenExternalUrl form); "" when none
        public void SetLastBookUrl(string cloudId, string bookId)
        {
            string url = "";
            // When both ids are empty, "" is stored to mean no book. Otherwise both ids are
            // URL-escaped, with null treated as "".
            if (!string.IsNullOrEmpty(cloudId) || !string.IsNullOrEmpty(bookId))
                url = "dalrenor://open?cid=" + Uri.EscapeDataString(cloudId ?? "") + "&bid=" + Uri.EscapeDataString(bookId ?? "");
            SetValue("LastBookUrl", url, "Settings");
        }

        #endregion
    }
}
