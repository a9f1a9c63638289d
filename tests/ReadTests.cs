/*
 * Runs RegionDataAllocationsSource against an in-process TableService that listens on a free
 * loopback port and serves two tables loaded from CSV. Setup goes through the same publisher and
 * defaults a caller uses. xUnit makes a new instance for each test, so each test gets its own
 * service, which Dispose stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FENNELIN.RegionDataAllocations;
using Microsoft.WindowsAzure;
using Xunit;

namespace FENNELIN.RegionDataAllocations.Tests
{
    /// <summary>
    /// Reads through the stand-in table service, set up as a caller sets up the library.
    /// </summary>
    public class ReadTests : IDisposable
    {
        /// <summary>
        /// Three rows sit in partitions starting with "a", two of them in a__1__2 with row keys 3
        /// and 5. The "b" partition must be skipped by prefix reads.
        /// </summary>
        private const string Rows =
            "PartitionKey,RowKey,TargetLayerID,TargetRegionID,SourceLayerID,SourceRegionID,AllocationRatio,SquareFootage\n" +
            "a__1__2,3,1,2,4,3,0.25,1500.5\n" +
            "a__1__2,5,1,2,4,5,0.75,300\n" +
            "a__1__7,3,1,7,4,3,1,20\n" +
            "b__1__2,3,1,2,4,3,0.5,10\n";

        private readonly TableService.TableService _service;
        private readonly string _connectionString;

        public ReadTests()
        {
            // Binding port 0 lets the system pick a free port, which is then released so the
            // service's HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _connectionString = "DefaultEndpointsProtocol=http;AccountName=test;AccountKey=dGVzdGtleQ==;TableEndpoint=http://127.0.0.1:" + port + "/test";
            _service = new TableService.TableService(_connectionString);
            _service.Load("Allocations", new StringReader(Rows));
            // Other differs from Allocations only in the first row's ratio, 0.125 instead of 0.25,
            // so a read shows which table was queried.
            _service.Load("Other", new StringReader(Rows.Replace("0.25", "0.125")));
            _service.Start();
            UseKey("dGVzdGtleQ==");
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString");
        }

        public void Dispose()
        {
            _service.Stop();
        }

        private void UseKey(string key)
        {
            string value = _connectionString.Replace("dGVzdGtleQ==", key);
            // The publisher hands out the connection string with the given key. With any other
            // key, the client's signature no longer matches the service's, and requests get 403.
            CloudStorageAccount.SetConfigurationSettingPublisher((name, set) => set(value));
        }

        [Fact]
        public void ReadByPrefixGivesEveryPartitionUnderThePrefix()
        {
            var source = new RegionDataAllocationsSource();

            var read = source.Read("a").Select(m => m.PartitionKey + "/" + m.RowKey).OrderBy(k => k);

            Assert.Equal(new[] { "a__1__2/3", "a__1__2/5", "a__1__7/3" }, read);
            // An empty prefix is expected to give null rather than an empty sequence.
            Assert.Null(source.Read(""));
        }

        [Fact]
        public void ReadTargetGivesItsPartitionFromTheNamedTable()
        {
            var source = new RegionDataAllocationsSource();

            var read = source.Read("a", 1, 2).OrderBy(m => m.RowKey).ToList();

            Assert.Equal(new[] { "3", "5" }, read.Select(m => m.RowKey));
            Assert.Equal(new object[] { 1, 2, 4, 3, 0.25f, 1500.5f },
                new object[] { read[0].TargetLayerID, read[0].TargetRegionID, read[0].SourceLayerID,
                    read[0].SourceRegionID, read[0].AllocationRatio, read[0].SquareFootage });

            var context = new RegionDataAllocationsServiceContext("http://127.0.0.1/", null);
            // Setting the name on an unrelated new context redirects the existing source, so the
            // table name is expected to be shared state read at query time. The next test's
            // constructor sets it back to Allocations through SetAzureTableContextDefaults.
            context.AllocationsTableName = "Other";
            Assert.Equal(0.125f, source.Read("a", 1, 2).Single(m => m.RowKey == "3").AllocationRatio);
        }

        [Fact]
        public void ReadOneGivesTheSourceRegionOrNull()
        {
            var source = new RegionDataAllocationsSource();

            Assert.Equal(0.75f, source.Read("a", 1, 2, 5).AllocationRatio);
            // No row with key 9 exists under a__1__2, so the source is expected to return null
            // rather than throw.
            Assert.Null(source.Read("a", 1, 2, 9));

            // After the key swap the service answers 403, which is expected to surface as an
            // InvalidOperationException or a subclass of it.
            UseKey("d3Jvbmc=");
            Assert.ThrowsAny<InvalidOperationException>(() => new RegionDataAllocationsSource().Read("a", 1, 2, 3));
        }
    }
}
