/*
 * Serializable user record whose fields are all strings. It can build a display name from the
 * user's name or email.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCUser
    {
        public string username;
        public string photo;
        public string firstName;
        public string lastName;
        public string thumbnailURI;
        public string institution;
        public string role;
        public string id;
        public string email;
        public string created;
        public string updated;
        /// <summary>
        /// Kept as a string; RCUserResult.Synchronize reads it with Convert.ToBoolean.
        /// </summary>
        public string deleted;

        /// <summary>
        /// Joins first and last name with a space and trims, so a last name alone loses the leading
        /// space. Only when both are null or empty is the email returned, which may itself be null.
        /// </summary>
        public string getFriendlyName()
        {
            string result = "";
            if (!String.IsNullOrEmpty(firstName) || !String.IsNullOrEmpty(lastName)) {
                if (!String.IsNullOrEmpty(firstName))
                    result = firstName;
                if (!String.IsNullOrEmpty(lastName))
                    result += " " + lastName;

                result = result.Trim();
            } else {
                result = email;
            }
            return result;
        }
    }
}
