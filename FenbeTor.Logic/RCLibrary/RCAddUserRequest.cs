/*
 * Plain data holder with the account fields for creating a user, taken by URLRequest.RegisterUser.
 */
using System;
using System.Runtime.Serialization.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class AddUserRequest
    {
        public string email;
        public string password;
        public string role;
        public string firstName;
        public string lastName;
        public string institution;
    }
}
