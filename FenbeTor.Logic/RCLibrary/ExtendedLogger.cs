/*
 * Passes a message to LogWriter only when the cached EnableExtendedLogging value parses as true;
 * bool.Parse throws when that value is null or not a boolean.
 */
using FenbeTor.Logic.RCLibrary;

namespace FenbeTor.Logic.RCLibrary
{
    public class ExtendedLogger
    {
        public static void WriteLog(string s){
            bool b=bool.Parse(CacheHolder.Instance.GetValue("EnableExtendedLogging"));
            if (!b)
                return;
            LogWriter.Instance.WriteToLog(s);
        }
    }
}
