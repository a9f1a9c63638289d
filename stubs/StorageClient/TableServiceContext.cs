// Replacement for the Windows Azure SDK 1.x storage client, which no registry serves:
// the table context, entity and query, only as far as src/ uses them, on the real WCF Data Services client.
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Globalization;
using System.Linq;

namespace Microsoft.WindowsAzure.StorageClient
{
    /// <summary>
    /// A data service context whose every request carries a SharedKeyLite signature of the account.
    /// </summary>
    public class TableServiceContext : DataServiceContext
    {
        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
            IgnoreMissingProperties = true;
            SendingRequest += (sender, e) =>
            {
                string date = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
                string signature = credentials.Sign(
                    date + "\n/" + credentials.AccountName + e.Request.RequestUri.AbsolutePath);
                e.Request.Headers["x-ms-date"] = date;
                e.Request.Headers["x-ms-version"] = "2009-09-19";
                e.Request.Headers["Authorization"] = "SharedKeyLite " + credentials.AccountName + ":" + signature;
            };
        }
    }

    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity()
        {
        }

        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        public string PartitionKey { get; set; }

        public string RowKey { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public class CloudTableQuery<T>
    {
        private readonly IQueryable<T> _query;

        internal CloudTableQuery(IQueryable<T> query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs the query when the returned sequence is enumerated.
        /// </summary>
        public IEnumerable<T> Execute()
        {
            foreach (T item in _query)
            {
                yield return item;
            }
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<T> AsTableServiceQuery<T>(this IQueryable<T> query)
        {
            return new CloudTableQuery<T>(query);
        }
    }
}
