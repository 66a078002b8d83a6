/*
 * Serializable pair of refresh and access tokens, plus an error field.
 */
namespace FenbeTor.Logic.RCLibrary
{
	[System.Serializable]
	public class TokenResult
	{
		public string refreshToken;
		public string accessToken;
		public string error;
	}
}
