/*
 * Checks how AzureTableInitialization turns its static settings into a table name, a
 * connection-setting name and a storage account, and that the allocation model survives binary
 * serialization. The tests share that static state, so parallel runs are turned off for the
 * assembly, and the test that turns IsCloudApplication off turns it back on in finally.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using FENNELIN.RegionDataAllocations;
using Microsoft.WindowsAzure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENNELIN.RegionDataAllocations.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void DefaultsSetTheTableNameAndAnEmptyNameGivesNoAccount()
        {
            // The context is made before the defaults are set and still shows them, so both names
            // are expected to be shared state rather than copied into each instance.
            var settings = new RegionDataAllocationsServiceContext("http://127.0.0.1/", null);
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString");
            Assert.Equal("Allocations", settings.AllocationsTableName);
            Assert.Equal("DataConnectionString", settings.AzureTableDataConnectionString);

            settings.AllocationsTableName = null;
            // An empty setting name is expected to throw, but only after the table name has been
            // reset, and to leave no account for GetAccount to return.
            Assert.Throws<NullReferenceException>(() => AzureTableInitialization.SetAzureTableContextDefaults(""));
            Assert.Equal("Allocations", settings.AllocationsTableName);
            Assert.Null(AzureTableInitialization.GetAccount());
        }

        [Fact]
        public void CloudAccountComesFromThePublishedSetting()
        {
            string asked = null;
            // The publisher records which setting name it is asked for. This shows that the name
            // given to SetAzureTableContextDefaults reaches FromConfigurationSetting, and that the
            // explicit TableEndpoint wins over one built from the account name.
            CloudStorageAccount.SetConfigurationSettingPublisher((name, set) =>
            {
                asked = name;
                set("DefaultEndpointsProtocol=http;AccountName=cloud;AccountKey=a2V5;TableEndpoint=http://127.0.0.1:10002/cloud");
            });
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString");

            CloudStorageAccount account = AzureTableInitialization.GetAccount();

            Assert.Equal("DataConnectionString", asked);
            Assert.Equal("http://127.0.0.1:10002/cloud", account.TableEndpoint.ToString());
        }

        [Fact]
        public void LocalAccountUsesTheAccountNameOverHttps()
        {
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString");
            // With IsCloudApplication off, the account comes from AccountName and AccountKey with
            // the default https table endpoint, and the publisher is not asked.
            AzureTableInitialization.IsCloudApplication = false;
            AzureTableInitialization.AccountName = "local";
            AzureTableInitialization.AccountKey = "a2V5";
            try
            {
                Assert.Equal("https://local.table.core.windows.net/",
                    AzureTableInitialization.GetAccount().TableEndpoint.ToString());
            }
            finally
            {
                AzureTableInitialization.IsCloudApplication = true;
            }
        }

        [Fact]
        public void ModelKeepsItsValuesAcrossSerialization()
        {
            // The keys and values match the first data row that ReadTests loads.
            var model = new RegionDataAllocationsModel("a__1__2", "3")
            {
                TargetLayerID = 1, TargetRegionID = 2, SourceLayerID = 4, SourceRegionID = 3,
                AllocationRatio = 0.25f, SquareFootage = 1500.5f
            };
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, model);
            stream.Position = 0;

            var copy = (RegionDataAllocationsModel)formatter.Deserialize(stream);

            Assert.Equal(new object[] { "a__1__2", "3", 1, 2, 4, 3, 0.25f, 1500.5f },
                new object[] { copy.PartitionKey, copy.RowKey, copy.TargetLayerID, copy.TargetRegionID,
                    copy.SourceLayerID, copy.SourceRegionID, copy.AllocationRatio, copy.SquareFootage });
        }
    }
}
