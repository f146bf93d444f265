/*
 * Keeps one username and password pair as JSON in the login file under the app folder. Save writes
 * it, Load reads it back, and Delete removes it, so an absent file means nothing is saved.
 */
using System.IO;
using Newtonsoft.Json;
using LorbeLia.Entities;

namespace LorbeLia.Account
{
    /// <summary>
    /// The saved credentials that sign the user in at the next start.
    /// </summary>
    public class LoginInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Null when nothing is saved.
        /// </summary>
        public static LoginInfo Load()
        {
            if (!File.Exists(AppConstants.LoginPath))
            {
                return null;
            }
            // A file that holds only the JSON literal null also makes this return null, so callers
            // meet null in both cases.
            return JsonConvert.DeserializeObject<LoginInfo>(File.ReadAllText(AppConstants.LoginPath));
        }

        public static void Save(string aUsername, string aPassword)
        {
            // WriteAllText cannot create folders, so the app folder must exist first; creating it
            // again when it already exists does nothing.
            Directory.CreateDirectory(AppConstants.AppFolder);
            File.WriteAllText(AppConstants.LoginPath, JsonConvert.SerializeObject(new LoginInfo { Username = aUsername, Password = aPassword }));
        }

        public static void Delete()
        {
            if (File.Exists(AppConstants.LoginPath))
            {
                File.Delete(AppConstants.LoginPath);
            }
        }
    }
}
