/*
 * Carries branding, the user id and SSO providers, and builds per-user directories under the
 * application data folder, creating them as needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using System.Management;
using System.Security.Cryptography;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCValidationResult
    {
        public RCBranding branding;
        public string userId;
        public Dictionary<string, List<SSOProvider>> ssoParams;

        public string GetUserSettingsDir()
	    {
			// Creates UserSettings\<userId> under the app data folder. Any failure, such as a null
			// userId making Path.Combine throw, falls back to the app data folder itself.
			try {
				var candidateFilePath = Path.Combine(Utility.GetAppDataDalreNorDir(),
				"UserSettings", userId);
				Directory.CreateDirectory(candidateFilePath);
				return candidateFilePath;
			} catch (Exception) {
			}
			return Utility.GetAppDataDalreNorDir();
	    }

	    public string GetUserBrandingDir()
	    {
			try {
			    // Nested under the user settings directory. On failure it falls back to the app
			    // data root, not to the settings directory.
			    var candidateFilePath = Path.Combine(GetUserSettingsDir(), "branding");
			    Directory.CreateDirectory(candidateFilePath);
			    return candidateFilePath;
			} catch (Exception) {
			}
			return Utility.GetAppDataDalreNorDir();
	    }

        public string GetColor(string name)
        {
            // Only "primary" and "secondary" are recognised. name must be non-null, and the
            // indexer throws if colors lacks the requested key.
            if (name.Equals("primary") && branding != null && branding.colors != null)
            {
                return branding.colors["primary"].rgb;
            }
            else if (name.Equals("secondary") && branding != null && branding.colors != null)
            {
                return branding.colors["secondary"].rgb;
            }

            return null;
        }
    }
}
