/*
 * Describes an account with its role, status, unit or provider and contact data, and hashes
 * passwords with a per-user salt plus a shared constant. Password and Salt are never serialized.
 * The salt is created lazily on first read, so the salt used by SetPassword must be stored
 * together with the resulting hash. A stored salt must be assigned before GetHashedPassword is
 * used to check a password, or a fresh random one is used instead.
 */
using BrivoVel.Custom;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class User
    {
        /// <summary>
        /// Static arrays shared by all callers; their elements can be changed at run time.
        /// </summary>
        public static int[] RoleIds = { (int)UserRole.Employee, (int)UserRole.Provider, (int)UserRole.Admin };
        public static int[] StatusIds = { (int)UserStatus.Active, (int)UserStatus.Blocked };
        public const string MainSalt = "MAIN_SALT_PLACEHOLDER";
        private string salt = string.Empty;
        [JsonProperty]
        public long Id { get; set; }
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserRole Role { get; set; }
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserStatus Status { get; set; }
        [JsonProperty]
        public Unit Unit { get; set; }
        [JsonProperty]
        public Provider Provider { get; set; }
        [JsonProperty]
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Reading an empty salt generates eight hex characters from a new GUID and keeps them.
        /// Assigning an empty string makes the next read generate a new one, while null is returned
        /// as it is.
        /// </summary>
        public string Salt
        {
            get
            {
                if (salt == string.Empty)
                {
                    salt = Guid.NewGuid().ToString("N").Substring(0, 8);
                }
                return salt;
            }
            set
            {
                salt = value;
            }
        }
        [JsonProperty]
        public string FirstName { get; set; }
        [JsonProperty]
        public string LastName { get; set; }
        [JsonProperty]
        public string PhoneNumber { get; set; }
        [JsonProperty]
        public string Email { get; set; }
        public int NumberOfCRs { get; set; }

        /// <summary>
        /// Hashes password plus MainSalt with Text.GetMd5Hash, appends Salt to that result and
        /// hashes the whole with Text.GetSha1Hash. The same password therefore gives a different
        /// result for each salt.
        /// </summary>
        public string GetHashedPassword(string password)
        {
            return Text.GetSha1Hash(Text.GetMd5Hash(password + MainSalt) + Salt);
        }

        /// <summary>
        /// Joins first and last name with a space; a null part becomes empty, so the space is
        /// always present.
        /// </summary>
        public override string ToString()
        {
            return FirstName + " " + LastName;
        }

        public void SetPassword(string password)
        {
            Password = GetHashedPassword(password);
        }
    }
}
