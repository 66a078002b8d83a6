/*
 * Holds one process-wide configuration object that is fetched as JSON from the API, mirrored to a
 * cache file, and read back from that file when nothing has been fetched yet. requestConfigFromApi
 * parses the response and stores its inner config node. It raises Messenger.SendUpdateConfig when
 * the raw response text differs from the last one seen, then calls saveToCache. Each reader
 * (getParam, getSubParam, GetConfigObject) first calls loadFromCache while config is null, then
 * converts the stored JObject to a dictionary and looks up the key. The config field is the state
 * all these members share.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Класс конфига (singleton). Запрашивает конфиг из АПИ и записывает в кэш. При необходимости читает конфиг из кэша
    /// </summary>
    public class ConfigMgr
    {
        /// <summary>
        /// Volatile, so a thread that skips the lock still sees a fully constructed instance once
        /// another thread has published it.
        /// </summary>
        private static volatile ConfigMgr instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Parsed config node, null until the API or the cache supplies one; every reader casts it
        /// to JObject before use.
        /// </summary>
        private object config;

        private ConfigMgr() { }

        public static ConfigMgr Instance
        {
            get
            {
                // Double-checked locking: the outer check avoids taking the lock on every access,
                // and the inner one stops two threads that both saw null from creating two
                // instances.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ConfigMgr();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Evaluated once, when the singleton is created, giving config.cache inside the directory
        /// returned by Utility.GetAppDataDalreNorDir.
        /// </summary>
        private string cacheFile = Utility.GetAppDataDalreNorDir() + "\\config.cache";

        /// <summary>
        /// Raw text of the last response that raised an update notice; it starts empty, so the
        /// first response that parses always differs and notifies.
        /// </summary>
        private string prevConfigJsonStr = "";

        /// <summary>
        /// Запрашивает конфиг из АПИ
        /// </summary>
        public void requestConfigFromApi()
        {
            string configStr = new URLRequest().GetConfig();

            // An empty or null response is logged only while StateWatcher.isOnline is true, so a
            // failure while offline stays silent; either way nothing is parsed or cached.
            if (string.IsNullOrEmpty(configStr))
            {
                if (StateWatcher.isOnline)
                {
                    LogWriter.Instance.WriteToLog("Exception while getting config: input string is null");
                }
                return;
            }

            try
            {
                ConfigResult result = JsonConvert.DeserializeObject<ConfigResult>(configStr);

                // If deserialization or this member access throws, config keeps its earlier value,
                // and execution still reaches saveToCache after the catch, which rewrites the
                // cache from that earlier value.
                config = result.result.config;

                // The comparison is on the whole raw string, so a response that differs only in
                // spacing or key order still counts as a change and notifies subscribers.
                if (!string.IsNullOrEmpty(configStr) && !prevConfigJsonStr.Equals(configStr))
                {
                    prevConfigJsonStr = configStr;

                    if (Messenger.SendUpdateConfig != null)
                        Messenger.SendUpdateConfig();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while parsing config: string = " + configStr + "\r\nDetails:" + ex.Message);
            }

            saveToCache();
        }

        /// <summary>
        /// Получает значение параметра конфига. Если конфигурация не загружена, то загружает из кэша
        /// </summary>
        /// <param name="key">Имя параметра</param>
        /// <returns>Значение параметра или null, если параметр не существует</returns>
        public object getParam(string key)
        {
            if (config == null)
            {
                loadFromCache();
            }

            object result;
            // The entire config is converted to a new dictionary on every call before TryGetValue;
            // an absent key and a key whose JSON value is null both return null here.
            if (config != null && (config as JObject).ToObject<Dictionary<string, object>>().TryGetValue(key, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Получает значение параметра конфига. Не может вернуть null, если параметр не существует возвращает значение по умолчанию
        /// </summary>
        /// <param name="key">Имя параметра</param>
        /// <param name="defaultValue">Значение по умолчанию</param>
        /// <returns>Значение параметра или значение по умолчанию, если параметр не существует</returns>
        public object getParam(string key, object defaultValue)
        {
            if (config == null)
            {
                loadFromCache();
            }

            object result;
            // Unlike the one-argument overload, a key that is present with a null value also
            // yields defaultValue.
            if (config != null && (config as JObject).ToObject<Dictionary<string, object>>().TryGetValue(key, out result)
                && result != null)
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// Reads config[key1][key2]; for example, with {"a":{"b":5}}, getSubParam("a","b",0)
        /// returns the value 5, while a missing key2 makes the indexer throw KeyNotFoundException,
        /// which the empty catch turns into defaultValue.
        /// </summary>
        public object getSubParam(string key1, string key2, object defaultValue)
        {
            if (config == null)
            {
                loadFromCache();
            }

            if (config != null)
            {
                try
                {
                    object param1;
                    if ((config as JObject).ToObject<Dictionary<string, object>>().TryGetValue(key1, out param1)
                        && param1 != null)
                    {
                        // A nested JSON object comes out of ToObject as a JObject, so the second
                        // conversion is the one normally used; a non-object value such as a number
                        // leaves "param1 as JObject" null, the call throws, and defaultValue is
                        // returned.
                        Dictionary<string, object> temp = param1 as Dictionary<string, object>;
                        if (temp == null)
                        {
                            temp = (param1 as JObject).ToObject<Dictionary<string, object>>();
                        }

                        param1 = temp[key2];
                        if (param1 != null)
                        {
                            return param1;
                        }
                    }
                }
                catch (Exception) { }
            }

            return defaultValue;
        }

        /// <summary>
        /// Загружает конфиг из кэша
        /// </summary>
        public void loadFromCache()
        {
            // Any failure, such as an unreadable file or malformed JSON, is swallowed and leaves
            // config unchanged, so callers then fall through to their null or default result.
            try
            {
                if (File.Exists(cacheFile))
                {
                    // FileShare.Read lets other readers open the cache file at the same time.
                    using (FileStream fs = new FileStream(cacheFile, FileMode.Open, FileAccess.Read,
                        FileShare.Read))
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        string localParamsStr = reader.ReadToEnd();
                        config = JObject.Parse(localParamsStr);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Записывает конфиг в кэш. Производится сразу после запроса конфига с АПИ
        /// </summary>
        public void saveToCache()
        {
            try
            {
                if (config == null)
                {
                    return;
                }

                // The indented JSON written here is what loadFromCache later reads back with
                // JObject.Parse.
                string configStr = (config as JObject).ToString(Formatting.Indented);

                // FileMode.Create truncates an existing cache, so no tail of a longer previous
                // config remains in the file.
                using (FileStream fs = new FileStream(cacheFile, FileMode.Create, FileAccess.Write,
                    FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(configStr);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while saving config to cache: " + ex.Message);
            }
        }

        public Dictionary<string, object> GetConfigObject()
        {
            if (config == null)
            {
                loadFromCache();
            }

            if (config != null)
            {
                // Returns a new dictionary on each call, so adding or removing keys in it does not
                // change the stored config.
                return (config as JObject).ToObject<Dictionary<string, object>>();
            }

            return null;
        }
    }
}
