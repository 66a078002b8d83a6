/*
 * Stores or removes proxy credentials in the "Settings" section of a Settings.ini file in the
 * directory returned by Utility.GetAppDataDalreNorDir. The first argument picks the action: -set,
 * -clear, or -h/-help. A successful write or delete prints "Success" and exits 0. Every other path
 * ends at exit code 1, including help, unknown arguments, incomplete -set input and caught
 * exceptions.
 */
using FenbeTor.Logic.RCLibrary;
namespace welvonex
{
    class Program
    {
        static int Main(string[] args)
        {
            // Missing arguments exit before any settings path is built.
            if (args == null || args.Length == 0)
            {
                System.Console.WriteLine("Arguments are not provided. Use -h for help.");
                return 1;
            }
            try
            {
                var settingsFileLocation = Utility.GetAppDataDalreNorDir() + "\\Settings.ini";
                IniFile ini = new IniFile(settingsFileLocation);
                if (args[0].Equals("-set"))
                {
                    string username = "";
                    string password = "";
                    // Scans every argument, so flags can come in any order and a repeated flag
                    // keeps its last value. For example, "-set -username a -password b" gives
                    // username "a" and password "b". A flag with nothing after it is ignored.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].Equals("-username") && i + 1 < args.Length)
                        {
                            username = args[i + 1];
                        }
                        else if (args[i].Equals("-password") && i + 1 < args.Length)
                        {
                            password = args[i + 1];
                        }
                    }
                    // Both values must be non-empty; otherwise nothing is written and control
                    // falls to the final return 1 with no message.
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && ini != null)
                    {
                        ini.Write("ProxyUsername", username, "Settings");
                        ini.Write("ProxyPassword", password, "Settings");
                        System.Console.WriteLine("Success");
                        return 0;
                    }
                }
                else if (args[0].Equals("-clear"))
                {
                    if (ini != null)
                    {
                        ini.DeleteKey("ProxyUsername", "Settings");
                        ini.DeleteKey("ProxyPassword", "Settings");
                        System.Console.WriteLine("Success");
                        return 0;
                    }
                }
                else if (args[0].Equals("-h") || args[0].Equals("-help"))
                {
                    System.Console.WriteLine("This utility needs to be run from the DalreNor app installation directory.\n" +
                        "Usage:\n 1)Setting proxy credentials: welvonex -set -username <username> -password <password>\n 2)Clearing proxy credentials: welvonex -clear");
                }
                else
                {
                    System.Console.WriteLine("Unknown arguments. Use -h for help.");
                }
            }
            catch (System.Exception e) { System.Console.WriteLine(e.Message); }
            return 1;
        }
    }
}
