/*
 * Holds a list of RCAction and selects from it the actions for a given entity.
 */
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCActionResult
    {
        public List<RCAction> result = new List<RCAction>();

        /// <summary>
        /// Returns a new list of the actions whose entity equals the given one, in their original
        /// order. The list is empty when result is null or nothing matches.
        /// </summary>
        public List<RCAction> FindActions(string uid, string entity)
        {
            List<RCAction> list = new List<RCAction>();

            if (result != null)
            {
                foreach (RCAction c in result)
                {
                    if (c.entity.Equals(entity))
                        list.Add(c);
                }
            }

            return list;
        }
    }
}
