/*
 * Reads and writes settings in Settings.ini under the app data directory through the Win32
 * private-profile functions. Values of the keys in keysEncrypt pass through Cipher on the way in
 * and out; all other values are stored as plain text. When no section is given, the executing
 * assembly name is used.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace FenbeTor.Logic.RCLibrary
{
    public class IniFile
    {
        public static string defaultIniPath;
        public string Path;
        private static String EXE = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(String Section, String Key, String Value, String FilePath);

        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(String Section, String Key, String Default, System.Text.StringBuilder RetVal,
                                                 int Size, String FilePath);

        /// <summary>
        /// Write encrypts and Read decrypts the values of these keys.
        /// </summary>
        string[] keysEncrypt = new string[8] { "DalreNorLogin", "DalreNorPassword", "ProxyPassword", "SavedProxyPassword", "QuarorenLogin", "QuarorenPassword", "AccessToken", "RefreshToken" };

        public IniFile(string IniPath = null)
        {
            Path = Utility.GetAppDataDalreNorDir() + "\\Settings.ini";
        }

        public string Read(String Key, String Section = null)
        {
            // A login held in URLRequest.dalreNorLogin takes precedence, so it is returned without
            // reading the file.
            if (Key.CompareTo("DalreNorLogin") == 0 && !String.IsNullOrEmpty(URLRequest.dalreNorLogin))
                return URLRequest.dalreNorLogin;
            var RetVal = new StringBuilder(512);
            // A missing key yields the empty default; values longer than 511 characters come back
            // cut to fit the 512-character buffer.
            GetPrivateProfileString(Section ?? EXE, Key, "", RetVal, 512, Path);
            string s = RetVal.ToString();
            if (Array.IndexOf(keysEncrypt, Key) > -1)
                s = Cipher.Decrypt(s);
            // When decryption yields nothing, the raw stored text is returned, so a value that was
            // never encrypted still reads back.
            if (String.IsNullOrEmpty(s))
                s = RetVal.ToString();
            return s;
        }

        //Write Data to the INI File
        public void Write(string Key, string Value, string Section = null)
        {
            if (Array.IndexOf(keysEncrypt, Key) > -1 && Value != null)
                Value = Cipher.Encrypt(Value);
            // A null Value makes WritePrivateProfileString delete the key and a null Key deletes
            // the whole section, which DeleteKey and DeleteSection rely on.
            WritePrivateProfileString(Section ?? EXE, Key, Value, Path);
        }

        //Delete Key from INI File
        public void DeleteKey(string Key, string Section = null)
        {
            Write(Key, null, Section ?? EXE);
        }

        //Delete Section
        public void DeleteSection(string Section = null)
        {
            Write(null, null, Section ?? EXE);
        }

        //Check if the Key Exists in INI file
        public bool KeyExists(string Key, string Section = null)
        {
            // A key stored with an empty value counts as absent.
            return Read(Key, Section).Length > 0;
        }
    }
}
