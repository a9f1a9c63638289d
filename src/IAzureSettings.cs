namespace FENNELIN.RegionDataAllocations
{
    /// <summary>
    /// Exposes the connection string and table name settings that the service context forwards to
    /// its static store.
    /// </summary>
    interface IAzureSettings
    {
        // The connection string used to establish the connection
        // to the Azure Tables
        string AzureTableDataConnectionString { get; set; }

        string AllocationsTableName { get; set; }
      
    }
}
