using System;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;
using System.Data.Services.Client;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Reflection;



namespace FENNELIN.RegionDataAllocations
{
    /// <summary>
    /// This model class is used to handle the return of project parameter information.
    /// <br />
    /// <br />
    /// This provides the C# object creation of the IO data from the Azure
    /// tables holding allocation values. The data in the tables is as follows:<br />
    /// RowKey: The string representation of the record number which is both
    /// a standard Azure behavior and integers sort and select faster than strings. <br />
    /// TargetLayerID: The region id. This field cannot be empty. <br />
    /// TargetRegionID: The region id. This field cannot be empty. <br />
    /// SourceRegionID: The year. This field must be an integer. <br />
    /// AllocationRatio: float. <br />
    /// SquareFootage: float.
    /// </summary>
    [Serializable]
    public class RegionDataAllocationsModel : TableServiceEntity, ISerializable
    {

        /// <summary>
        /// These fields back the properties that the table service maps to columns by property
        /// name. Renaming a property changes which column it binds to.
        /// </summary>
        int _targetLayerID;
        int _targetRegionID;
        int _sourceLayerID;
        int _sourceRegionID;
        float _allocationRatio;
        float _squareFootage;


        /// <summary>
        /// Used with parameter constructors to set the partition key (region id)
        /// and the row key (year).
        /// </summary>
        /// <param name="partitionKey">String. The region id.</param>
        /// <param name="rowKey">String. The year.</param>
        public RegionDataAllocationsModel(string partitionKey, string rowKey)
            : base(partitionKey, rowKey)
        {
        }


        /// <summary>
        /// The basic constructor.
        /// </summary>
        public RegionDataAllocationsModel()
        {
        }


        public int TargetLayerID
        {
            get { return _targetLayerID; }
            set { _targetLayerID = value; }
        }


        public int TargetRegionID
        {
            get { return _targetRegionID; }
            set { _targetRegionID = value; }
        }


        public int SourceLayerID
        {
            get { return _sourceLayerID; }
            set { _sourceLayerID = value; }
        }


        public int SourceRegionID
        {
            get { return _sourceRegionID; }
            set { _sourceRegionID = value; }
        }


        public float AllocationRatio
        {
            get { return _allocationRatio; }
            set { _allocationRatio = value; }
        }


        public float SquareFootage
        {
            get { return _squareFootage; }
            set { _squareFootage = value; }
        }



        /// <summary>
        /// Rebuilds the entity by matching each serialized entry name to a public property of the
        /// same name. An entry with no matching property makes GetProperty return null, and the
        /// SetValue call then throws.
        /// </summary>
        public RegionDataAllocationsModel
        (SerializationInfo info, StreamingContext ctxt)
        {
            // loop over the serialized data
            // in the sent info parameter
            SerializationInfoEnumerator enumerator =
                                    info.GetEnumerator();
            // The order of the entries does not matter, because each one is set on its own
            // property.
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;

                // use the name (key) to get property info from this class
                // in a convoluted way
                PropertyInfo propertyInfo = this.GetType().GetProperty(entry.Name);

                // using the newly-fetched property info, set
                // the appropriate field on this class to the value
                // found in the serialized data
                propertyInfo.SetValue(this, entry.Value, null);
            }
        }


        /// <summary>
        /// Writes every public instance property under its own name, which is the same set the
        /// serialization constructor reads back. That set includes PartitionKey, RowKey and
        /// Timestamp from the base entity.
        /// </summary>
        public void GetObjectData(SerializationInfo info,
                                    StreamingContext context)
        {
            // GetProperties also returns properties inherited from TableServiceEntity, so the key
            // fields round-trip along with the allocation values.
            PropertyInfo[] properties = typeof(RegionDataAllocationsModel).GetProperties(
                              BindingFlags.Public |
                              BindingFlags.Instance);

            // loop over all the public properties in this class
            foreach (PropertyInfo propertyInfo in properties)
            {
                // using the name of the property as the key into
                // the serialization information, add the
                // property's value
                info.AddValue(propertyInfo.Name,
                    propertyInfo.GetValue(this, null));
            }
        }
    }

}
