namespace FenbeTor.Logic.RCLibrary
{
    // Key names of Settings.ini (section "Settings"); used with .ToString(), so the names must stay equal to the keys.
    public enum ConstsFileParams
    {
        /// <summary>
        /// Members carry no explicit values; the file stores their names, not numbers.
        /// </summary>
        DalreNorLogin,
        DalreNorPassword,
        AccessToken
    }
}
