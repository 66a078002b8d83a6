/*
 * Wraps the stored login response, made of login plus error text, and answers questions about it
 * so that a missing login never throws. Role checks use a case-sensitive string.Compare against
 * fixed role names. Module checks look for fixed names in login.availableAppModules. The getters
 * return a login field or null. URLRequest.loginResult is the shared instance; URLRequest loads it
 * from and saves it to disk as JSON.
 */
using System;
using System.IO;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCLoginResult
    {
        public RCLogin login;
        public string error;

        /// <summary>
        /// The admin check accepts three role names: Admin, ResellerAdmin and SchoolAdmin. A login
        /// whose role is SchoolAdmin is true here and false in hasTeacherRole.
        /// </summary>
        public bool hasAdminRole()
        {
            if (login == null || login.role == null)
            {
                return false;
            }
            return string.Compare(login.role, "Admin") == 0 || string.Compare(login.role, "ResellerAdmin") == 0 || string.Compare(login.role, "SchoolAdmin") == 0;
        }

        public bool hasTeacherRole()
        {
            if (login == null || login.role == null)
            {
                return false;
            }
            return string.Compare(login.role, "Teacher") == 0;
        }

        public bool hasPublicRole()
        {
            if (login == null || login.role == null)
            {
                return false;
            }
            return string.Compare(login.role, "Public") == 0;
        }

        /// <summary>
        /// Every module check follows the same rule. It is false when login or its module list is
        /// null; otherwise it tests whether the list holds that exact name.
        /// </summary>
        public bool hasPages()
        {
            if (login == null || login.availableAppModules == null)
            {
                return false;
            }
            return login.availableAppModules.Contains("Pages");
        }

        public bool hasTabbedBrowser()
        {
            if (login == null || login.availableAppModules == null)
            {
                return false;
            }
            return login.availableAppModules.Contains("TabbedBrowser");
        }

        public bool hasContent()
        {
            if (login == null || login.availableAppModules == null)
            {
                return false;
            }
            return login.availableAppModules.Contains("Content");
        }

        public bool hasOpenExternalUrl()
        {
            if (login == null || login.availableAppModules == null)
            {
                return false;
            }
            return login.availableAppModules.Contains("OpenExternalUrl");
        }

        public bool hasAddUserClouds()
        {
            if (login == null || login.availableAppModules == null)
            {
                return false;
            }
            return login.availableAppModules.Contains("AddUserClouds");
        }

        /// <summary>
        /// Unlike the module checks, bookmarks are reported on for every login, even when login is
        /// null.
        /// </summary>
        public bool hasBookmarks()
        {
            return true;
        }

        /// <summary>
        /// These getters return null when there is no login, so callers must treat null the same
        /// way as a null field.
        /// </summary>
        public string GetAdobeUuid()
        {
            if (login != null)
            {
                return login.adobeUuid;
            }
            return null;
        }

        public string GetEmail()
        {
            if (login != null)
            {
                return login.email;
            }
            return null;
        }

        public string GetUserId()
        {
            if (login != null)
            {
                return login.userID;
            }
            return null;
        }
        
        public string GetMyPurchasesCloud()
        {
            if (login != null)
            {
                return login.myPurchasesCloud;
            }
            return null;
        }
        
        public string GetMyIntLoginsVirtualCloud()
        {
            if (login != null)
            {
                return login.myIntLoginsCloud;
            }
            return null;
        }

        public string GetPrimaryCloudName()
        {
            if (login != null)
            {
                return login.primaryCloudName;
            }
            return null;
        }

        /// <summary>
        /// Returns a per-user folder, UserSettings/userID, under the app data folder and creates it
        /// if needed. With no login, or on any exception, it falls back to the app data folder
        /// itself. For example, a null userID makes Path.Combine throw, and the catch then leads to
        /// that fallback.
        /// </summary>
        public string GetUserSettingsDir()
        {
            try
            {
                if (login != null)
                {
                    string userSettingsDirPath = Path.Combine(Utility.GetAppDataDalreNorDir(), "UserSettings", login.userID);
                    Directory.CreateDirectory(userSettingsDirPath);
                    return userSettingsDirPath;
                }
            }
            catch (Exception)
            {
            }
            return Utility.GetAppDataDalreNorDir();
        }

        /// <summary>
        /// Returns the UserSettings.ini path inside the folder chosen by GetUserSettingsDir. It is
        /// null only if building the path throws.
        /// </summary>
        public string GetUserSettingsIniPath()
        {
            try
            {
                return Path.Combine(GetUserSettingsDir(), "UserSettings.ini");
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
