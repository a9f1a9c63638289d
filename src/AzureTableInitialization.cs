using System;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;


namespace FENNELIN.RegionDataAllocations
{
    /// <summary>
    /// Handles the setup of the Azure table environment for the monitoring application.
    /// 
    /// Inspirational references (accessed 5/20/2011):
    /// http://social.msdn.microsoft.com/Forums/en-US/windowsazure/thread/0bd1dca4-d19e-4338-a597-6fce1e263c9d
    /// http://archive.msdn.microsoft.com/tabletoplinqpad/Thread/View.aspx?ThreadId=793
    /// 
    /// </summary>
    public class AzureTableInitialization
    {
        /// <summary>
        /// This is the only table name ever assigned by SetAzureTableContextDefaults.
        /// </summary>
        internal const string HardCodeTableName = "Allocations";

  
        //
        // The following are used to access the defaults that are set
        // in web.congfig. For a CLOUD application, the AzureTableDataConnectionString
        // is set in the WebRole.cs, using the Roleenvironment method.
        // (Because web.config AppSettings do not hold in emulator or
        // Azure instances.) For a LOCAL application, the
        // AzureTableDataConnectionString is set in the web.config.
        //
        internal static string AzureTableDataConnectionString;
        /// <summary>
        /// Stays null until SetAzureTableContextDefaults runs or the value is set through
        /// IAzureSettings.
        /// </summary>
        internal static string AllocationsTableName;
      

        /// <summary>
        /// Defaults to true, so GetAccount reads the configuration setting unless a caller sets
        /// this to false.
        /// </summary>
        private static bool _isCloudApplication = true;


        /// <summary>
        /// A value used to control how the object sets up and executes queries
        /// against the Azure tables.
        /// </summary>
        public static bool IsCloudApplication
        {
            get
            {
                return _isCloudApplication;
            }
            set
            {
                _isCloudApplication = value;
            }
        }


        private static string _accountName;
        private static string _accountKey;

        /// <summary>
        /// Used for local usage with a secondary credentialed account.
        /// Local only property because the cloud automatically handles
        /// credentials through the Azure interfaces.
        /// </summary>
        public static string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; }
        }


        /// <summary>
        /// Used for local usage with a secondary credentialed account.
        /// Local only property because the cloud automatically handles
        /// credentials through the Azure interfaces.
        /// </summary>
        public static string AccountKey
        {
            get { return _accountKey; }
            set { _accountKey = value; }
        }


        /// <summary>
        /// This is intended to be called by the Landing Page controller.
        /// It sets the default values for the various non-web.config values.
        /// </summary>
        public static void SetAzureTableContextDefaults(string azureDataConnectionString)
        {
            // A missing connection string throws to the caller. The table name is still assigned in
            // that case.
            try
            {
                AzureTableDataConnectionString = azureDataConnectionString;
                // The table name is set before the connection string check, so it gets a value
                // even when the connection string is empty.
                AllocationsTableName = HardCodeTableName;
                
                if (string.IsNullOrEmpty(AzureTableDataConnectionString))
                {
                    throw new NullReferenceException(
                                    "The azure DataConnectionString is missing or there is " +
                                    "no table name given. Additionally the " +
                                    "DataConnectionString must match your service " +
                                    "configuration.");
                }
            }
            catch (NullReferenceException)
            {
                throw;
            }
        }


        /// <summary>
        /// Passes back an Account (including table endpoints and credentials) used in
        /// the connection to the tables in Azure.
        ///
        /// Based on the "IsCloudApplication" value, this method builds the account
        /// differently.
        ///
        /// If the cloud is false (or the application is local), the scan uses
        /// the two given table endpoints (set in the web.config) to handle the
        /// connection. This is appropriate when connecting to local (development) tables.
        ///
        /// If the cloud application is true, the scan uses the connection string in
        /// the application (also set in web.config.)
        /// </summary>
        public static CloudStorageAccount GetAccount()
        {
            // A null or empty connection string gives a null account, and callers that use the
            // account without checking will fail.
            if (string.IsNullOrEmpty(AzureTableDataConnectionString)) { return null; }

            // In a cloud application we use the "FromConfiguration"
            // method pulling the needed account information from the
            // Azure framework.
            //
            // This is grabbed from the web.config according to the
            // published variable of
            //
            //      "AzureTableDataConnectionString"
            //
            // This variable requires access to the Roleenvironment object in
            // the interface which is globallly set by the Webrole start routine.
            //
            if (_isCloudApplication)
            {
                // In the cloud case the value is treated as the name of a configuration setting,
                // not as a connection string. The configuration setting publisher must be
                // registered before this call, or the library throws.
                return
                    CloudStorageAccount.FromConfigurationSetting(
                                        AzureTableDataConnectionString);
            }
            else
            {
                // For a non-cloud application we want to pass in the account
                // construct with the account name and account key.
                var credentials = new StorageCredentialsAccountAndKey(AccountName,
                                                       AccountKey);

                // The true argument selects HTTPS endpoints. Endpoints are derived from the
                // account name, so this branch never uses the connection string's content, only
                // checks that it is present.
                return new CloudStorageAccount(credentials, true);
            }
        }
    }
}
