/*
 * Institution name paired with its reseller's name.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
    public class RCInstitution
    {
        public string name = "";
        public string resellerInstitutionName = "";

        /// <summary>
        /// Gives the name alone when both names are equal; otherwise name and reseller, e.g. "A"
        /// and "B" give "A (B)".
        /// </summary>
        public string FriendlyName()
        {
            if (name.CompareTo(resellerInstitutionName) == 0)
                return name;
            else
                return name + " (" + resellerInstitutionName + ")";
        }
    }
}
