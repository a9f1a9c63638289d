/*
 * Reads region data allocations from table storage according to the command-line arguments and
 * prints each as one space-separated line. RegionDataAllocationsSource is queried by prefix alone,
 * by target layer and region, or for one source region, and every result shape goes through the
 * same print loop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using FENNELIN.RegionDataAllocations;
using Microsoft.WindowsAzure;

namespace FENNELIN.RegionDataAllocations.Example
{
    /// <summary>
    /// Does a caller's part: Example.exe prefix [targetLayerID targetRegionID [sourceRegionID]]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The publisher must be set before SetAzureTableContextDefaults and any read, because
            // the storage account is fetched through it. Setting names resolve against
            // appSettings.
            CloudStorageAccount.SetConfigurationSettingPublisher(
                (name, set) => set(ConfigurationManager.AppSettings[name]));
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString");

            var source = new RegionDataAllocationsSource();
            // Every argument after the prefix must parse as an integer, or int.Parse throws. A
            // count other than 0 or 2 takes the last branch: a single id throws
            // IndexOutOfRangeException, and ids past the third are ignored.
            int[] ids = args.Skip(1).Select(int.Parse).ToArray();
            IEnumerable<RegionDataAllocationsModel> allocations;
            if (ids.Length == 0) { allocations = source.Read(args[0]); }
            else if (ids.Length == 2) { allocations = source.Read(args[0], ids[0], ids[1]); }
            else
            {
                RegionDataAllocationsModel one = source.Read(args[0], ids[0], ids[1], ids[2]);
                allocations = one == null ? null : new[] { one };
            }

            bool found = false;
            // A null result, such as from a lookup that found nothing, prints the same message as
            // an empty one.
            foreach (RegionDataAllocationsModel m in allocations ?? Enumerable.Empty<RegionDataAllocationsModel>())
            {
                found = true;
                Console.WriteLine(string.Join(" ", m.PartitionKey, m.RowKey, m.TargetLayerID, m.TargetRegionID,
                    m.SourceLayerID, m.SourceRegionID, m.AllocationRatio, m.SquareFootage));
            }
            if (!found) { Console.WriteLine("No allocation found."); }
        }
    }
}
