using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// The protected activation data contract holding the encrypted
    /// contents of the input license key.
    /// </summary>
    [DataContract]
    public class ProtectedActivationData
    {
        /// <summary>
        /// Encrypted data contents
        /// </summary>
        [DataMember]
        public byte[] Data;

        /// <summary>
        /// Key used to decrypt encrypted data contents
        /// </summary>
        [DataMember]
        public byte[] Key;

        /// <summary>
        /// Key initialization vector
        /// </summary>
        [DataMember]
        public byte[] Iv;
    }

    /// <summary>
    /// The decrypted data of the <see cref="ProtectedActivationData"/> class. 
    /// This is the contents of the license key.
    /// </summary>
    [DataContract]
    public class InternalActivationData
    {
        /// <summary>
        /// The version written by this code; older payloads are told apart by the Version field.
        /// </summary>
        internal const int CURRENT_VERSION = 3;

        /// <summary>
        /// Unique ID associated with this specific license. All generated
        /// license all have unique group IDs. They do not repeat between
        /// attempts at generating new keys.
        /// </summary>
        [DataMember]
        public string GroupId;

        /// <summary>
        /// The <see cref="InternalProductKeyData"/>
        /// </summary>
        [DataMember]
        public InternalProductKeyData[] ProductKeys;

        /// <summary>
        /// The <see cref="InternalContactData"/> data specific
        /// to this license activation request
        /// </summary>
        [DataMember]
        public InternalContactData ContactData;

        /// <summary>
        /// The list of identifying server ID's for this license
        /// </summary>
        [DataMember]
        public InternalServerIdentifierData[] ServerIdentifiers;

        /// <summary>
        /// License versioning
        /// </summary>
        [DataMember]
        public int Version;

        /// <summary>
        /// Auto blind activation for the license
        /// </summary>
        [DataMember]
        public bool AutoBlindActivation;
    }

    /// <summary>
    /// The contact data specific to the key given to the end-user.
    /// </summary>
    [DataContract]
    public class InternalContactData
    {
        /// <summary>
        /// Contains the customer's contact name
        /// </summary>
        [DataMember]
        public string ContactName;

        /// <summary>
        /// Contains the customer's company name
        /// </summary>
        [DataMember]
        public string CompanyName;

        /// <summary>
        /// Contains the customer's phone number
        /// </summary>
        [DataMember]
        public string PhoneNumber;

        /// <summary>
        /// Contains the customer's email address
        /// </summary>
        [DataMember]
        public string EmailAddress;
    }

    /// <summary>
    /// An identifier for a product used in an activation request
    /// </summary>
    [DataContract]
    public class InternalProductData
    {
        /// <summary>
        /// The product name being activated
        /// </summary>
        [DataMember]
        public string Name;

        /// <summary>
        /// The type of the product being activated
        /// </summary>
        [DataMember]
        public string Type;

        /// <summary>
        /// The version of the product being installed
        /// </summary>
        [DataMember]
        public string Version;

        /// <summary>
        /// The build number of the product being installed
        /// </summary>
        [DataMember]
        public string Build;
    }

    /// <summary>
    /// Contains identifying data for a given server to aide in the generation of a proper license string.
    /// </summary>
    [DataContract]
    public class InternalServerIdentifierData
    {
        /// <summary>
        /// Unique identifier from the appliance or server being activated.
        /// Previously known as 'Locking'.
        /// </summary>
        [DataMember]
        public string ServerId;

        /// <summary>
        /// Configured server name for the appliance or server being activated.
        /// Previously known as 'HostName'.
        /// </summary>
        [DataMember]
        public string ServerName;

        /// <summary>
        /// Unique identifier from the current installation. When operating as an appliance it
        /// changes on rebuild of the appliance. When operating as a software package it changes
        /// on each new installation of the software.
        /// Previously known as 'StorePersistId', 'InstallID', and 'StorePersistentId'.
        /// </summary>
        [DataMember]
        public string InstallId;

        /// <summary>
        /// Products in use on the appliance or server being activated.
        /// </summary>
        [DataMember]
        public InternalProductData ProductData;
    }

    /// <summary>
    /// A representation of a product key used in an activation request
    /// </summary>
    [DataContract]
    public class InternalProductKeyData
    {
        /// <summary>
        /// The <see cref="DataSize"/> of the key as tracked internally in the structures.
        /// For this repository only.
        /// </summary>
        [DataMember]
        public DataSize ActualCapacity;
        
        /// <summary>
        /// The <see cref="DataSize"/> of the capacity consumed against this key.
        /// </summary>
        [DataMember]
        public DataSize CapacityConsumed;

        /// <summary>
        /// The key capacity in bytes.
        /// </summary>
        [DataMember]
        public ulong CapacityBytes;

        /// <summary>
        /// Whether this key is a base license
        /// </summary>
        [DataMember]
        public bool IsBaseLicense;

        /// <summary>
        /// Whether this key has expired
        /// </summary>
        [DataMember]
        public bool Expired;

        /// <summary>
        /// An indicator on whether this key has been 'soft deleted' by the user in the management interface
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Deleted;

        /// <summary>
        /// The key code, used in a variety of activation and wizard based purchase logic
        /// </summary>
        [DataMember]
        public string KeyCode;

        /// <summary>
        /// The expiration date of the activation key
        /// </summary>
        [DataMember]
        public DateTime ExpirationDate;

        /// <summary>
        /// Arbitrary user assigned key label to easily know what a given key is for
        /// </summary>
        [DataMember]
        public string Label;

        /// <summary>
        /// The key type of the current product key
        /// </summary>
        [DataMember]
        public KeyTypeEnum KeyType;

        /// <summary>
        /// Which product this key is attached to
        /// </summary>
        [DataMember]
        public string ProductName;

        /// <summary>
        /// The raw product key itself
        /// </summary>
        [DataMember]
        public string ProductKey;

        /// <summary>
        /// A calculated string representation of the internally stored numerics on the product key bits
        /// </summary>
        [DataMember]
        public string LastFive;

        /// <summary>
        /// The SKU of the product key, allowing users to upgrade products on the same server
        /// without re-keying the SKU
        /// </summary>
        [DataMember]
        public string SKU;

        /// <summary>
        /// Whether this product key is subscription based
        /// </summary>
        [DataMember]
        public bool Subscription;

        /// <summary>
        /// The key bound server if applicable for service validation
        /// </summary>
        [DataMember]
        public string ServerId;

        /// <summary>
        /// Determine the type of the license key
        /// </summary>
        public enum KeyTypeEnum
        {
            /// <summary>
            /// Enterprise activation key
            /// </summary>
            EN = 1,
            /// <summary>
            /// Light servers activation key
            /// </summary>
            LS = 0,
            /// <summary>
            /// Storage activation key
            /// </summary>
            ST = 2,
            /// <summary>
            /// Other keys
            /// </summary>
            Other = 3
        };
    }
}
