/*
 * Serializable token reply holding a TokenResult and an error string.
 */
namespace FenbeTor.Logic.RCLibrary
{
    [System.Serializable]
    public class TokenResponse
    {
        public TokenResult result;
        public string error;
    }
}
