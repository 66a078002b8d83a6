using System;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Interactive login of a media item (book.intLoginData): the script that fills in the credentials
    /// (%U% and %P% are replaced) and the LTI launch variants.
    /// </summary>
    [Serializable]
    public class IntLoginData
    {
        /// <summary>
        /// The field names are also the serialized member names, so renaming one changes the
        /// serialized form.
        /// </summary>
        public bool ltiWinLaunch;
        public string injectableJS;
        public bool nonRealLti;
        public bool lti;
        public string dialogText;
    }
}
