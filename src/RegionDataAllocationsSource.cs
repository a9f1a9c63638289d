using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Data.Services.Client;

namespace FENNELIN.RegionDataAllocations
{
    /// <summary>
    /// Wraps one table service context for the life of the instance, and every Read call sets
    /// MergeOption on that shared context.
    /// </summary>
    public class RegionDataAllocationsSource
    {
        private readonly RegionDataAllocationsServiceContext
                                    _allocationsServiceContext;


        public RegionDataAllocationsSource()
        {
            // GetAccount returns null when no connection string has been set. In that case the
            // next statement throws NullReferenceException, so construction fails until
            // SetAzureTableContextDefaults has been given a value.
            CloudStorageAccount account = AzureTableInitialization.GetAccount();

            _allocationsServiceContext =
              new RegionDataAllocationsServiceContext(
                    account.TableEndpoint.ToString(),
                    account.Credentials);
        }


        /// <summary>
        /// Connects to the Azure table holding the allocations data and returns a
        /// collection of data items with a partition key starting with the sent prefix.
        /// </summary>
        /// <param name="prefix">
        /// String: Used in a Where clause to select a collection of items.
        /// </param>
        public IEnumerable<RegionDataAllocationsModel> Read(string prefix)
        {
            // A null or empty prefix returns null, not an empty sequence, so callers must check
            // for null.
            if (string.IsNullOrEmpty(prefix)) { return null; }

            // Needed to override a potential error with the MergeOption that
            // allows for rapid returns of data via the table connections.
            _allocationsServiceContext.MergeOption = MergeOption.NoTracking;

            IEnumerable<RegionDataAllocationsModel> allocationData = null;

            try
            {
                // The table service has no starts-with operator, so the prefix becomes a key range:
                // from the prefix up to, not including, the prefix with its last character raised by one.
                string prefixEnd = prefix.Substring(0, prefix.Length - 1) + (char)(prefix[prefix.Length - 1] + 1);
                var query
                    = _allocationsServiceContext.AllocationsTable.Where(c => c.PartitionKey.CompareTo(prefix) >= 0 && c.PartitionKey.CompareTo(prefixEnd) < 0);

                CloudTableQuery<RegionDataAllocationsModel> cloudTableQuery
                        = query.AsTableServiceQuery<RegionDataAllocationsModel>();

                // Execute follows continuation tokens as the returned sequence is enumerated.
                // Errors raised during enumeration happen after this method has returned, so the
                // catch here does not see them.
                allocationData = cloudTableQuery.Execute();
            }
            catch (Exception) { allocationData = null; }

            return allocationData;
        }


        /// <summary>
        /// Connects to the Azure table holding the allocations data and returns a
        /// collection of data items with the partition key built from the sent prefix
        /// and target ids.
        /// </summary>
        /// <param name="prefix">String: Used in a Where clause to select a collection of items.</param>
        /// <param name="targetLayerID">Integer: Used in a Where clause to select a collection of items.</param>
        /// <param name="targetRegionID">Integer: Used in a Where clause to select a collection of items.</param>
        public IEnumerable<RegionDataAllocationsModel>
                                Read(string prefix, int targetLayerID, int targetRegionID)
        {
            // Returns null for a null or empty prefix, the same as the prefix-only overload.
            if (string.IsNullOrEmpty(prefix)) { return null; }

            // Build the Azure table partition key ... things are organized
            // by Partition Key instead of the relational database that the
            // ORM sits on top of.
            string partitionKey = prefix + "__" + targetLayerID + "__" + targetRegionID;

            // Needed to override a potential error with the MergeOption that
            // allows for rapid returns of data via the table connections.
            _allocationsServiceContext.MergeOption = MergeOption.NoTracking;

            try
            {
                var query
                    = _allocationsServiceContext.AllocationsTable.Where(c => c.PartitionKey == partitionKey );

                CloudTableQuery<RegionDataAllocationsModel> cloudTableQuery = query.AsTableServiceQuery<RegionDataAllocationsModel>();

                // The query is lazy, so a storage error can surface later while the caller is
                // enumerating, and this method does not catch it.
                return cloudTableQuery.Execute();

            }
            catch (Exception) { return null; }
        }



        /// <summary>
        /// Connects to the Azure table holding the allocations data and returns the
        /// first data item with the partition key built from the sent prefix and
        /// target ids and the row key of the source region id.
        /// </summary>
        /// <param name="prefix">String: Used in a Where clause to select the item.</param>
        /// <param name="targetLayerID">Integer: Used in a Where clause to select the item.</param>
        /// <param name="targetRegionID">Integer: Used in a Where clause to select the item.</param>
        /// <param name="sourceRegionID">Integer: Used in a Where clause to select the item.</param>
        public RegionDataAllocationsModel
                                Read(string prefix, int targetLayerID, int targetRegionID, int sourceRegionID)
        {
            // This lookup uses the same partition key format as the overload above, so the two
            // stay consistent.
            if (string.IsNullOrEmpty(prefix)) { return null; }

            // Build the Azure table partition key.
            string partitionKey = prefix + "__" + targetLayerID + "__" + targetRegionID;

            // Needed to override a potential error with the MergeOption that
            // allows for rapid returns of data via the table connections.
            _allocationsServiceContext.MergeOption = MergeOption.NoTracking;

            RegionDataAllocationsModel allocationData = null;

            try
            {
                // The row key is the source region id written as a decimal string. For example, 42
                // becomes "42".
                var query =
                    _allocationsServiceContext.AllocationsTable.Where(
                        c => c.PartitionKey == partitionKey && c.RowKey == sourceRegionID.ToString());
                
                // Returns null when no record matches (the service answers 404). Any other query
                // error reaches the caller.
                allocationData = query.FirstOrDefault<RegionDataAllocationsModel>();
                
            }
            catch (DataServiceQueryException e) when (e.Response.StatusCode == 404) { return null; }

            return allocationData;
        }


    }


    /// <summary>
    /// The interface properties read and write the static values on AzureTableInitialization.
    /// Setting them on any one context changes them for all contexts.
    /// </summary>
    public class RegionDataAllocationsServiceContext :
                TableServiceContext, IAzureSettings
    {
        public RegionDataAllocationsServiceContext
                (string baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials)
        {
        }


        /// <summary>
        /// The connection string used to connect to the Azure Table Data Source.
        /// </summary>
        public string AzureTableDataConnectionString
        {
            get
            {
                return AzureTableInitialization.AzureTableDataConnectionString;
            }
            set
            {
                AzureTableInitialization.AzureTableDataConnectionString = value;
            }
        }


        /// <summary>
        /// IAzureSettings interface property.
        /// </summary>
        public string AllocationsTableName
        {
            get
            {
                return AzureTableInitialization.AllocationsTableName;
            }
            set
            {
                AzureTableInitialization.AllocationsTableName = value;
            }
        }


        /// <summary>
        /// Provides an IQueryable list of data from the Azure Table
        /// </summary>
        public IQueryable<RegionDataAllocationsModel> AllocationsTable
        {
            get
            {
                // The table name is read on every access, so it picks up the value currently set
                // in AzureTableInitialization.
                return base.CreateQuery<RegionDataAllocationsModel>
                                (AzureTableInitialization.AllocationsTableName);
            }
        }

    }
}
