// Stand-in for the maker's CloudFactory client library and sign-in service. The "service" is the
// folder that DefaultApiUrl.Value names: its CloudFactory.json holds the users (e-mail, password,
// roles, site IDs) and the sites (ID -> name). Written from its callers in this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using Newtonsoft.Json;

namespace Brironix.CloudFactory.ClientAPI
{
    public static class DefaultApiUrl
    {
        /// <summary>
        /// The CloudFactory folder beside the program.
        /// </summary>
        public static string Value => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudFactory");
    }

    public class CloudFactoryAuth
    {
        public string Access_Token { get; set; }
        public string Id_Token { get; set; }
    }

    /// <summary>
    /// The stand-in's ID token is this class as JSON.
    /// </summary>
    public class CloudFactoryIdToken
    {
        public string EmailAddress { get; set; }
        public IList<string> Roles { get; set; } = new List<string>();
        public IList<string> SiteIDs { get; set; } = new List<string>();

        public static CloudFactoryIdToken Parse(string idToken)
        {
            return JsonConvert.DeserializeObject<CloudFactoryIdToken>(idToken);
        }
    }

    /// <summary>
    /// Stand-in for the sign-in service: signs in the first user of the stand-in's data, as if
    /// that user had typed their e-mail address and password.
    /// </summary>
    public static class CloudFactorySignIn
    {
        public static CloudFactoryAuth SignIn(out SecureString password)
        {
            var data = CloudFactoryData.Read(DefaultApiUrl.Value);
            var user = data.Users.First();

            password = new SecureString();
            foreach (var character in user.Password)
            {
                password.AppendChar(character);
            }
            password.MakeReadOnly();

            var idToken = new CloudFactoryIdToken { EmailAddress = user.EmailAddress, Roles = user.Roles, SiteIDs = user.SiteIDs };
            return new CloudFactoryAuth { Access_Token = Guid.NewGuid().ToString("N"), Id_Token = JsonConvert.SerializeObject(idToken) };
        }
    }

    /// <summary>
    /// The contents of CloudFactory.json.
    /// </summary>
    internal class CloudFactoryData
    {
        public class User : CloudFactoryIdToken
        {
            public string Password { get; set; }
        }

        public List<User> Users { get; set; } = new List<User>();
        public Dictionary<string, string> Sites { get; set; } = new Dictionary<string, string>();

        public static CloudFactoryData Read(string apiUrl)
        {
            return JsonConvert.DeserializeObject<CloudFactoryData>(File.ReadAllText(Path.Combine(apiUrl, "CloudFactory.json")));
        }

        /// <summary>
        /// Wrong credentials fail as the real service's HTTP client does, with the status code in
        /// the message.
        /// </summary>
        public void CheckCredentials(string emailAddress, string password)
        {
            if (!Users.Any(user => string.Equals(user.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase) && user.Password == password))
            {
                throw new HttpRequestException("Response status code does not indicate success: 401 (Unauthorized).");
            }
        }

        public string SiteName(string siteID)
        {
            if (!Sites.TryGetValue(siteID, out var siteName))
            {
                throw new HttpRequestException("Response status code does not indicate success: 404 (Not Found).");
            }
            return siteName;
        }
    }
}
