/*
 * Startup commands, serialized to XML under the type name Command, each with an explicit numeric
 * value.
 */
using System;
using System.Xml.Serialization;

namespace FenbeTor.Presentation.Startup
{
    [Serializable]
    [XmlType("Command")]
    public enum StartupAction
    {
        RegisterFileExtensions = 0,
        FillLibrary = 1,
        UnregisterFileExtensions = 2,
        OpenBook = 3,
        Uninstall = 4,
        ReadConfig = 5
    }
}
