/*
 * Serializable description of one single sign-on option: its button look, destination URL and
 * browser settings.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
	[Serializable]
	public class SSOProvider
	{
		public string buttonText;
		public string color;
		public string destinationUrl;
		public string id;
		public string name;
		public string userAgent;
		public string softInputAdjustMode;
		public bool useInternalBrowser;
	}
}
