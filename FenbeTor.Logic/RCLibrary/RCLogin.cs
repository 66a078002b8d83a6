/*
 * Serializable record of a login reply: identity and profile strings, role, language, cloud names
 * and the list of available app modules, with no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [System.Serializable]
    public class RCLogin
    {
        public string userID;
        public string lastName;
        public string email;
        public string status;
        public string adobeUuid;
        public string myPurchasesCloud;
        public string myIntLoginsCloud;
        public string role;
        public string language;
        public string thumbnailURI;
        public string firstName;
        public string institution;
        public string primaryCloudName;
        public List<string> availableAppModules;
    }
}
