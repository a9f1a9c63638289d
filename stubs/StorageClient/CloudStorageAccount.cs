// Replacement for the Windows Azure SDK 1.x storage client, which no registry serves:
// the account, its credentials and the configuration setting publisher, only as far as src/ uses them.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private static Action<string, Func<string, bool>> _publisher;

        /// <summary>
        /// Only a table endpoint is built here, while the SDK's account also exposes blob and queue
        /// endpoints.
        /// </summary>
        public CloudStorageAccount(StorageCredentials credentials, bool useHttps)
            : this(credentials, new Uri((useHttps ? "https" : "http") + "://" + credentials.AccountName + ".table.core.windows.net"))
        {
        }

        private CloudStorageAccount(StorageCredentials credentials, Uri tableEndpoint)
        {
            Credentials = credentials;
            TableEndpoint = tableEndpoint;
        }

        public Uri TableEndpoint { get; private set; }

        public StorageCredentials Credentials { get; private set; }

        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> publisher)
        {
            _publisher = publisher;
        }

        /// <summary>
        /// Asks the registered publisher for the setting's value and reads it as a connection string.
        /// </summary>
        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            if (_publisher == null)
            {
                throw new InvalidOperationException(
                    "SetConfigurationSettingPublisher must be called before FromConfigurationSetting.");
            }
            string value = null;
            _publisher(settingName, v => { value = v; return true; });

            // Only plain key=value pairs are read here. A string such as
            // UseDevelopmentStorage=true, which the SDK accepts, fails with KeyNotFoundException
            // at the AccountName lookup.
            var settings = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
            string protocol, endpoint;
            if (!settings.TryGetValue("DefaultEndpointsProtocol", out protocol)) { protocol = "https"; }
            if (!settings.TryGetValue("TableEndpoint", out endpoint))
            {
                endpoint = protocol + "://" + settings["AccountName"] + ".table.core.windows.net";
            }
            return new CloudStorageAccount(
                new StorageCredentialsAccountAndKey(settings["AccountName"], settings["AccountKey"]),
                new Uri(endpoint));
        }
    }

    public abstract class StorageCredentials
    {
        internal string AccountName { get; set; }

        internal byte[] Key { get; set; }

        internal string Sign(string text)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }

    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            AccountName = accountName;
            Key = Convert.FromBase64String(key);
        }
    }
}
