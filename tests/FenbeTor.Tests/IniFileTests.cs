/*
 * Checks two read rules of IniFile against the settings file on disk. A login held in the static
 * URLRequest.dalreNorLogin is returned before the stored DalreNorLogin value. A plain-text value
 * under a key that is normally encrypted is returned unchanged. Each test removes what it wrote in
 * its finally block.
 */
using System.IO;
using FenbeTor.Logic.RCLibrary;
using Xunit;

namespace FenbeTor.Tests
{
    [Collection("AppData")]
    public class IniFileTests
    {
        [Fact]
        public void LoginOfTheSessionComesBeforeTheStoredOne()
        {
            var ini = new IniFile();
            ini.Write("DalreNorLogin", "stored-user", "Settings");
            try
            {
                URLRequest.dalreNorLogin = "session-user";
                Assert.Equal("session-user", ini.Read("DalreNorLogin", "Settings"));
                URLRequest.dalreNorLogin = null;
                Assert.Equal("stored-user", ini.Read("DalreNorLogin", "Settings"));
            }
            finally
            {
                URLRequest.dalreNorLogin = null;
                ini.DeleteKey("DalreNorLogin", "Settings");
            }
        }

        [Fact]
        public void PlainValueOfAnEncryptedKeyIsReadAsItIs()
        {
            var ini = new IniFile();
            ini.Write("Proxy", "none", "Legacy");
            // The raw line skips Write, so the value reaches the file unencrypted.
            File.AppendAllText(ini.Path, "ProxyPassword=old-password\n");
            try
            {
                Assert.Equal("old-password", ini.Read("ProxyPassword", "Legacy"));
            }
            finally
            {
                ini.DeleteSection("Legacy");
            }
        }
    }
}
