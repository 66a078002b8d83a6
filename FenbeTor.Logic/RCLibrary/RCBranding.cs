/*
 * Holds server-supplied branding colours and logo images, and finds a logo's local copy in the
 * per-user branding directory. The two getters differ only in the image key they read.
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
	public class RCBranding
	{
		[Serializable]
		public class BrandingColor
		{
			public string rgb;
		}

		[Serializable]
		public class BrandingImg
		{
			public string fileName;
			public string mimeType;
			public string url;
		}

		public Dictionary<string, BrandingColor> colors;   // currently only primary and secondary
		public Dictionary<string, BrandingImg> images;   // logo-big and logo-small

		public string GetDownloadedImgBig(bool getUrlOnly = false)
		{
			string url = "";
			BrandingImg img;
			// With getUrlOnly set, the stored URL is returned as it is, even if null. When the key
			// is absent, the URL stays empty and the method returns null.
			if (images != null && images.ContainsKey("logo-big") && images.TryGetValue("logo-big", out img))
			{
				url = img.url;
				if (getUrlOnly)
                {
					return url;
                }
			}
			if (!string.IsNullOrEmpty(url))
			{
				// The local copy is looked up by the URL's file name inside the branding directory
				// from the static URLRequest.validationResult, which must be set. Null means no
				// copy exists yet.
				var fileName = Path.GetFileName(url);
				var userBrandingDir = URLRequest.validationResult.GetUserBrandingDir();
				var candidateFilePath = Path.Combine(userBrandingDir, fileName);
				if (File.Exists(candidateFilePath))
				{
					return candidateFilePath;
				}
			}
			
			return null;
		}

		public string GetDownloadedImgSmall(bool getUrlOnly = false)
		{
			string url = "";
			BrandingImg img;
			// Same lookup as GetDownloadedImgBig, but reading the logo-small entry.
			if (images != null && images.ContainsKey("logo-small") && images.TryGetValue("logo-small", out img))
			{
				url = img.url;
				if (getUrlOnly)
                {
					return url;
                }
			}
			if (!string.IsNullOrEmpty(url))
			{
				var fileName = Path.GetFileName(url);
				var userBrandingDir = URLRequest.validationResult.GetUserBrandingDir();
				var candidateFilePath = Path.Combine(userBrandingDir, fileName);
				if (File.Exists(candidateFilePath))
				{
					return candidateFilePath;
				}
			}
			
			return null;
		}
	}
}
