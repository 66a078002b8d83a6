/*
 * Holds a signed-in user's profile and session token as serializable fields. It answers role
 * questions by comparing the role string against fixed role names.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class LoginStruct
    {
        /// <summary>
        /// Every string field starts as the empty string rather than null, except homeStoreID,
        /// which stays null until assigned.
        /// </summary>
        public string token = "";
        public string role = "";
        public string email = "";
        public string firstName = "";
        public string lastName = "";
        public string institution = "";
        public string positionHeld = "";
        public string userID = "";

        public string myPurchasesCloud = "";

        public string language = "";
        public string thumbnailURI = "";

        public string adobeUuid = "";
        public string homeStoreID;

        /// <summary>
        /// Three role names count as admin. The comparison is case-sensitive, so "admin" returns
        /// false, and a null role returns false rather than throwing.
        /// </summary>
        public bool hasAdminRole()
        {
            if (role == null)
            {
                return false;
            }
            return (role.CompareTo("Admin") == 0 || role.CompareTo("ResellerAdmin") == 0 || role.CompareTo("SchoolAdmin") == 0);
        }

        public bool hasTeacherRole()
        {
            if (role == null)
            {
                return false;
            }
            return (role.CompareTo("Teacher") == 0);
        }
    }
}
