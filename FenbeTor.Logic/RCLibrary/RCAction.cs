/*
 * Serializable record of four strings (entity, name, url and type), each defaulting to empty.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCAction
    {
        public string entity = "";
        public string name = "";
        public string url = "";
        public string type = "";
    }
}
