/*
 * Keeps the known users and looks them up by id, email or display name. It can serialize the list
 * to JSON and merge a server list into it with Synchronize.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCUserResult
    {
        public List<RCUser> user = new List<RCUser>();
        public List<string> deletedIDs = new List<string>();

        public RCUser FindById(string uid)
        {
            if (user == null || user.Count == 0)
                return null;

            foreach (RCUser c in user)
            {
                // Returns the first user whose id compares equal, or null when the list is empty
                // or has no match.
                if (c.id.CompareTo(uid) == 0)
                    return c;
            }

            return null;
        }

        public RCUser FindByEmail(string email)
        {
            if (user == null || user.Count == 0)
                return null;

            foreach (RCUser c in user)
            {
                // Exact comparison of email, so differences in case count as different addresses.
                if (c.email.CompareTo(email) == 0)
                    return c;
            }

            return null;
        }

        public RCUser FindByName(string name)
        {
            if (user == null || user.Count == 0)
                return null;

            foreach (RCUser c in user)
            {
                // Matches on getFriendlyName, so a user with no names is found by email here.
                if (c.getFriendlyName().Equals(name))
                    return c;
            }

            return null;
        }

        /// <summary>
        /// Serializes the users as compact JSON and returns "[]" if serialization throws.
        /// </summary>
        public string GetJsonString()
        {
            try
            {
                return JsonConvert.SerializeObject(user, Formatting.None);
            }
            catch (Exception)
            { }
            return "[]";
        }

        public bool Synchronize(List<RCUser> newList)
        {
            // Same merge rules as RCCloudResult.Synchronize, but without removing users that are
            // missing from newList.
            bool wasChanged = false;
            if (newList == null)
                return wasChanged;

            foreach (var newUser in newList)
            {
                var oldUser = FindById(newUser.id);

                // Convert.ToBoolean on a string accepts "true" or "false" in any case and treats
                // null as false.
                if (Convert.ToBoolean(newUser.deleted) && oldUser != null)
                {
                    wasChanged = true;
                    user.Remove(oldUser);
                }
                else if (!Convert.ToBoolean(newUser.deleted) && oldUser == null)
                {
                    wasChanged = true;
                    user.Add(newUser);
                }
                else if (!Convert.ToBoolean(newUser.deleted) && oldUser != null)
                {
                    int index = user.IndexOf(oldUser);
                    if (index != -1)
                    {
                        user[index] = newUser;
                        // The user is replaced in place whatever its stamp, but the change is
                        // reported only when updated differs.
                        if (!oldUser.updated.Equals(newUser.updated))
                            wasChanged = true;
                    }
                }
            }

            return wasChanged;
        }
    }
}
