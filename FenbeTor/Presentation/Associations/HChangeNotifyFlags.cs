/*
 * Flag values for the uFlags argument of the shell SHChangeNotify call.
 */
using System;

namespace FenbeTor.Presentation.Associations
{
    /// <summary>Flags passed to SHChangeNotify.</summary>
    [Flags]
    public enum HChangeNotifyFlags
    {
        SHCNF_DWORD = 0x0003,
        /// <summary>
        /// Zero; the association notifier passes it with null item pointers.
        /// </summary>
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x2000
    }
}
