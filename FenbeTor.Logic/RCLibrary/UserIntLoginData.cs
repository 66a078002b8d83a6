using System;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Credentials the server gives the user for a media item (book.userIntLoginData), both Base64.
    /// </summary>
    [Serializable]
    public class UserIntLoginData
    {
        /// <summary>
        /// Plain public fields; the values stay encoded until a caller decodes them.
        /// </summary>
        public string userName;
        public string password;
    }
}
