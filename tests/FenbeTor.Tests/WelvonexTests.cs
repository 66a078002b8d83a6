/*
 * Runs the welvonex program's Main in-process by reflection and checks its exit codes and the
 * settings it leaves in the IniFile. The password reads back through IniFile but never appears as
 * plain text in the file.
 */
using System.IO;
using System.Reflection;
using FenbeTor.Logic.RCLibrary;
using Xunit;

namespace FenbeTor.Tests
{
    [Collection("AppData")]
    public class WelvonexTests
    {
        static int Welvonex(params string[] args)
        {
            // Main must be a static non-public method that takes the string array and returns an
            // int, or the cast fails.
            var main = Assembly.Load("welvonex").GetType("welvonex.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void SetKeepsProxyCredentialsAndClearRemovesThem()
        {
            var ini = new IniFile();

            Assert.Equal(0, Welvonex("-set", "-username", "proxyuser", "-password", "s3cret"));
            Assert.Equal("proxyuser", ini.Read("ProxyUsername", "Settings"));
            Assert.Equal("s3cret", ini.Read("ProxyPassword", "Settings"));
            string text = File.ReadAllText(ini.Path);
            Assert.Contains("ProxyUsername=proxyuser", text);
            Assert.DoesNotContain("s3cret", text);

            Assert.Equal(1, Welvonex("-set", "-username", "other"));
            // A failed set leaves the file exactly as it was.
            Assert.Equal(text, File.ReadAllText(ini.Path));

            Assert.Equal(0, Welvonex("-clear"));
            Assert.False(ini.KeyExists("ProxyUsername", "Settings"));
            Assert.False(ini.KeyExists("ProxyPassword", "Settings"));
        }
    }
}
