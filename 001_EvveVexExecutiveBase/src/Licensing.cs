/*
 * Checks signed license XML, encrypts activation data for hand-off, and supplies default license
 * feature sets and small rule checks. ValidateLicense and the activation path both use the RSA key
 * from GetPublicKey. Activation info is converted to internal data contracts and serialized to
 * XML. It is then AES-encrypted under a fresh key and IV, and that key and IV are RSA-encrypted
 * into a serialized envelope. DefaultMaxStorage, ServerDefaults and GroupDefaults are computed on
 * first read and cached in static fields, and GetServerDefaults works on a clone so the cached
 * server defaults stay unchanged.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace EvveVex.Executive.Base
{
    public class Licensing
    {
        /// <summary>
        /// Five groups of five word characters joined by four hyphens make 5*5+4 = 29 characters,
        /// the same as PRODUCT_KEY_LENGTH.
        /// </summary>
        public const string PRODUCT_KEY_REGEX = @"\w{5}-\w{5}-\w{5}-\w{5}-\w{5}";
        /// <summary>
        /// These are the single bits 65536 and 131072, so the two phases can be combined with a
        /// bitwise OR and still be tested apart.
        /// </summary>
        public const int IMPORT_PHASE_ONE = 1 << 16;
        public const int IMPORT_PHASE_TWO = 1 << 17;
        public const int PRODUCT_KEY_LENGTH = 29;
        public const int MAXIMUM_SERVERS_PER_GROUP = 64;

        private static DataContractSerializer sInfoSerializer;
        private static DataContractSerializer sCipherInfoSerializer;
        private static LicenseFeatures mGroupDefaults;
        private static LicenseFeatures mServerDefaults;
        private static DataSize mDefaultMaxStorage;

        /// <summary>
        /// Returns true only when the document holds exactly one Signature element and that
        /// signature verifies against the public key. Any exception during key setup or checking is
        /// caught, and its message is returned as the reason.
        /// </summary>
        public static bool ValidateLicense(XmlDocument licenseDoc, out string reason)
        {
            try
            {
                RSACryptoServiceProvider key = GetPublicKey();

                // Matches elements named Signature anywhere in the document, not only under the
                // root, so every one of them counts toward the single-signature rule.
                XmlNodeList signatures = licenseDoc.GetElementsByTagName("Signature");
                if (signatures.Count < 1)
                {
                    reason = "License validation failed (No Signature was found in the document)";
                    return false;
                }
                else if (signatures.Count >= 2)
                {
                    reason = "License validation failed (More that one signature was found for the document)";
                    return false;
                }
                SignedXml signedXml = new SignedXml(licenseDoc);

                signedXml.LoadXml((XmlElement)signatures[0]);

                // The signature is verified with the supplied key only, not with any key
                // information carried inside the signature element.
                var verified = signedXml.CheckSignature(key);

                reason = verified ? string.Empty : "License validation failed";

                return verified;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each call creates a new settings object, so callers may change it without affecting
        /// others. Encoding.Unicode writes UTF-16, and no XML declaration is emitted.
        /// </summary>
        public static XmlWriterSettings GetXmlWriterSettings()
        {
            return new XmlWriterSettings
            {
                Encoding = Encoding.Unicode,
                CheckCharacters = false,
                Indent = true,
                OmitXmlDeclaration = true
            };
        }
        
        /// <summary>
        /// Whitespace nodes are kept rather than dropped, which matters when a signed document is
        /// read back, because the signature digest covers them. Character checking is off, so
        /// characters outside the XML character range do not stop reading.
        /// </summary>
        public static XmlReaderSettings GetXmlReaderSettings()
        {
            return new XmlReaderSettings
            {
                CheckCharacters = false,
                IgnoreWhitespace = false
            };
        }

        /// <summary>
        /// The inputs are validated by ConvertToActivationData, which throws ArgumentNullException,
        /// and then serialized. The result is encrypted with a new AES-256 key and IV, and both are
        /// wrapped with RSA. The method returns the XML of the ProtectedActivationData envelope.
        /// </summary>
        public static string DigestActivationInfo(ActivationInfo info, ServerIdentifier[] serverIdentifiers, string groupId, bool autoBlindActivation)
        {
            var internalData = ConvertToActivationData(info, serverIdentifiers, groupId, autoBlindActivation);
            string serializedData = SerializeData(internalData);

            // Setting KeySize to 256 makes the generated Key 32 bytes. Key and IV are created at
            // random on first access, so each call uses a fresh pair.
            var rijndael = new RijndaelManaged
            {
                KeySize = 256
            };

            // The Key and IV read here are the same ones RSA-wrapped below, because reading them
            // again from this instance returns the same values.
            byte[] encryptedData = EncryptionHelper.EncryptToAES(serializedData, rijndael.Key, rijndael.IV);

            var encData = new ProtectedActivationData
            {
                Data = encryptedData,
                Iv = EncryptData(rijndael.IV),
                Key = EncryptData(rijndael.Key)
            };

            return SerializeData(encData);
        }

        /// <summary>
        /// The string is turned into UTF-16 bytes before RSA encryption, and the ciphertext is
        /// returned as Base64 text.
        /// </summary>
        public static string EncryptValue(string value)
        {
            return Convert.ToBase64String(EncryptData(Encoding.Unicode.GetBytes(value)));
        }

        public static byte[] EncryptData(byte[] data)
        {
            // The false argument selects PKCS#1 v1.5 padding instead of OAEP. With a 128-byte
            // modulus, this limits the input of one call to at most 128 - 11 = 117 bytes.
            return GetPublicKey().Encrypt(data, false);
        }

        /// <summary>
        /// The value is computed once and cached. It reads Model from each Win32_ComputerSystem
        /// instance through WMI and returns 68TB when any model contains the listed name. Both
        /// sides are lowercased, so the comparison ignores case; otherwise the value is 1PB.
        /// </summary>
        public static DataSize DefaultMaxStorage
        {
            get
            {
                if (mDefaultMaxStorage == null)
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                    {
                        foreach (ManagementBaseObject computerInfo in searcher.Get())
                        {
                            if (computerInfo["Model"].ToString().ToLower().Contains("Lenovo Storage DX8200D".ToLower()))
                            {
                                // The assignment inside the return caches the value, so later
                                // reads skip the WMI query.
                                return mDefaultMaxStorage = (DataSize)"68TB";
                            }
                        }
                    }

                    mDefaultMaxStorage = (DataSize)"1PB";
                }

                return mDefaultMaxStorage;
            }
        }

        /// <summary>
        /// The object is built on first read and cached, and the same mutable instance is returned
        /// every time, so a change made by one caller is seen by all later callers. RetentionTime
        /// holds ticks, so TimeSpan.TicksPerHour is one hour.
        /// </summary>
        public static LicenseFeatures ServerDefaults
        {
            get
            {
                return mServerDefaults ?? (mServerDefaults = new LicenseFeatures
                {
                    StorageCapacity = DataSize.MaxValue,
                    LicensedBulkStorage = 0L,
                    BulkEnabled = LicenseSettingState.Disabled,
                    RetentionTime = TimeSpan.TicksPerHour,
                    MaxPartnerGroups = 1,
                    MaxMappedHosts = int.MaxValue,
                    MaxServers = int.MaxValue,
                    BidirectionalReplication = LicenseSettingState.Enabled,
                    ThinProvisioning = LicenseSettingState.Enabled,
                    FiberChannel = LicenseSettingState.Enabled,
                    Snapshot = LicenseSettingState.Enabled,
                    iSCSI = LicenseSettingState.Enabled,
                    AutoTiering = LicenseSettingState.Enabled,
                    HeatMaps = LicenseSettingState.Enabled,
                    SharedStorage = LicenseSettingState.NotPresent,
                    ResourceAuthorization = LicenseSettingState.Disabled,
                    PerformanceAnalysis = LicenseSettingState.Disabled,
                    SequentialStorage = LicenseSettingState.Enabled,
                    MaxBypassThreads = 0,
                    MaxPollerThreads = 12,
                    Mirroring = LicenseSettingState.Enabled,
                    DataAtRestEncryption = LicenseSettingState.Enabled,
                    ILDC = LicenseSettingState.Enabled
                });
            }
        }

        /// <summary>
        /// A null product type returns the cached shared instance itself. Any other value yields a
        /// clone, which is adjusted for "parallel" or "vsan" and returned unchanged for any other
        /// type.
        /// </summary>
        public static LicenseFeatures GetServerDefaults(string productType)
        {
            if (productType == null)
            {
                return ServerDefaults;
            }

            // A copy, so the product's values never reach the cached ServerDefaults.
            var serverDefaults = ServerDefaults.Clone();

            // Trimming and lowercasing both sides makes the match ignore case and surrounding
            // spaces, so " Parallel " and "PARALLEL" both take the first branch.
            productType = productType.Trim().ToLower();
            if (productType == "Parallel".ToLower())
            {
                serverDefaults.RetentionTime = 0;
                serverDefaults.MaxPartnerGroups = 0;
                serverDefaults.MaxMappedHosts = 0;
                serverDefaults.MaxServers = 1;
                serverDefaults.BidirectionalReplication = LicenseSettingState.NotPresent;
                serverDefaults.FiberChannel = LicenseSettingState.NotPresent;
                serverDefaults.Snapshot = LicenseSettingState.NotPresent;
                serverDefaults.iSCSI = LicenseSettingState.NotPresent;
                serverDefaults.SequentialStorage = LicenseSettingState.NotPresent;
                serverDefaults.StorageCapacity = (DataSize)"100TB";
                serverDefaults.Mirroring = LicenseSettingState.NotPresent;
                serverDefaults.ILDC = LicenseSettingState.Enabled;
            }
            else if (productType == "VSAN".ToLower())
            {
                // For this type only the mapped-host limit changes; every other field keeps the
                // server default.
                serverDefaults.MaxMappedHosts = 0;
            }

            return serverDefaults;
        }

        /// <summary>
        /// The object is built on first read and cached like ServerDefaults. Its StorageCapacity
        /// comes from DefaultMaxStorage, so the first read may run the WMI query. RetentionTime is
        /// TimeSpan.MaxValue expressed in ticks.
        /// </summary>
        public static LicenseFeatures GroupDefaults
        {
            get
            {
                return mGroupDefaults ?? (mGroupDefaults = new LicenseFeatures
                {
                    StorageCapacity = Licensing.DefaultMaxStorage,
                    LicensedBulkStorage = 0L,
                    BulkEnabled = LicenseSettingState.Disabled,
                    RetentionTime = TimeSpan.MaxValue.Ticks,
                    MaxPartnerGroups = int.MaxValue,
                    MaxServers = 2,
                    MaxMappedHosts = int.MaxValue,
                    BidirectionalReplication = LicenseSettingState.Disabled,
                    ThinProvisioning = LicenseSettingState.Disabled,
                    FiberChannel = LicenseSettingState.Disabled,
                    Snapshot = LicenseSettingState.Disabled,
                    iSCSI = LicenseSettingState.Disabled,
                    AutoTiering = LicenseSettingState.Disabled,
                    HeatMaps = LicenseSettingState.Disabled,
                    SharedStorage = LicenseSettingState.Disabled,
                    ResourceAuthorization = LicenseSettingState.Enabled,
                    PerformanceAnalysis = LicenseSettingState.Enabled,
                    SequentialStorage = LicenseSettingState.Disabled,
                    Witness = LicenseSettingState.Disabled,
                    DataAtRestEncryption = LicenseSettingState.Disabled,
                    ILDC = LicenseSettingState.Enabled
                });
            }
        }

        public static LicenseType GetDefaultLicenseType( bool anyServerAzurePayGo )
        {
            return anyServerAzurePayGo ? LicenseType.Cloud : LicenseType.Subscription;
        }

        /// <summary>
        /// Returns false if either argument is null, even when both are null. MaxMappedHosts,
        /// MaxBypassThreads, MaxPollerThreads and DataAtRestEncryption are not compared, so feature
        /// sets that differ only in those count as equal.
        /// </summary>
        public static bool LogicalEquals(LicenseFeatures v1, LicenseFeatures v2)
        {
            if (v1 == null || v2 == null)
            {
                return false;
            }

            return v1.BidirectionalReplication == v2.BidirectionalReplication
                && v1.FiberChannel == v2.FiberChannel
                && v1.iSCSI == v2.iSCSI
                && v1.MaxPartnerGroups == v2.MaxPartnerGroups
                && v1.MaxServers == v2.MaxServers
                && v1.RetentionTime == v2.RetentionTime
                && v1.Snapshot == v2.Snapshot
                && v1.StorageCapacity == v2.StorageCapacity
                && v1.LicensedBulkStorage == v2.LicensedBulkStorage
                && v1.BulkEnabled == v2.BulkEnabled
                && v1.ThinProvisioning == v2.ThinProvisioning
                && v1.AutoTiering == v2.AutoTiering
                && v1.HeatMaps == v2.HeatMaps
                && v1.SharedStorage == v2.SharedStorage
                && v1.SequentialStorage == v2.SequentialStorage
                && v1.PerformanceAnalysis == v2.PerformanceAnalysis
                && v1.ResourceAuthorization == v2.ResourceAuthorization
                && v1.Mirroring == v2.Mirroring
                && v1.Witness == v2.Witness
                && v1.ILDC == v2.ILDC;
        }

        /// <summary>
        /// Sorts the versions into those containing "8.0" and all others, keeping the first of each
        /// group. If both groups occur, it returns false and names those two versions in error; for
        /// example, { "8.0.1", "9.1", "8.0.2" } gives "8.0.1 and 9.1". A null or empty array also
        /// fails, with a fixed message.
        /// </summary>
        public static bool EnsureVersionCompatibility(string[] versions, out string error)
        {
            string foundVersion1 = null;
            string foundVersion2 = null;

            if (versions == null || versions.Length == 0)
            {
                error = "Unable to verify version compatibility.";
                return false;
            }

            foreach (var version in versions)
            {
                // This is a plain substring test, so any version text containing "8.0", such as
                // "18.0", lands in the first group.
                if (version.IndexOf("8.0") != -1)
                {
                    if (string.IsNullOrEmpty(foundVersion1))
                    {
                        foundVersion1 = version;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(foundVersion2))
                    {
                        foundVersion2 = version;
                    }
                }
            }

            if (!string.IsNullOrEmpty(foundVersion1) && !string.IsNullOrEmpty(foundVersion2))
            {
                error = $"{foundVersion1} and {foundVersion2}";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Zero remaining time counts as expired.
        /// </summary>
        public static bool CheckLicenseExpiration(TimeSpan licenseRemainingTime)
        {
            return licenseRemainingTime > TimeSpan.Zero;
        }

        public static bool CheckLicenseExpiration(DateTime licenseExpiration)
        {
            // DateTime.MaxValue marks a license that never expires, and it is accepted whatever
            // its Kind.
            if (licenseExpiration == DateTime.MaxValue)
            {
                return true;
            }

            // Local and Unspecified times are rejected rather than converted, so callers must pass
            // UTC.
            if (licenseExpiration.Kind != DateTimeKind.Utc)
            {
                return false;
            }

            // The license is valid strictly before the expiry instant; at or after that instant
            // this returns false.
            return DateTime.UtcNow < licenseExpiration;
        }

        /// <summary>
        /// Evaluate License Setting On Server Level.
        /// </summary>
        /// <param name="serverSetting">the server setting.</param>
        /// <param name="groupSetting">the group setting.</param>
        public static bool EvaluateLicenseSetting(LicenseSettingState serverSetting, LicenseSettingState groupSetting)
        {
            // Only NotPresent fails. Disabled still counts as present, so (Disabled, Enabled)
            // returns true.
            return serverSetting != LicenseSettingState.NotPresent && groupSetting != LicenseSettingState.NotPresent;
        }

        /// <summary>
        /// Evaluate License Setting On Group Level.
        /// </summary>
        /// <param name="groupSetting">the group setting.</param>
        /// <param name="serverSettings">the server settings.</param>
        public static bool EvaluateLicenseSetting(LicenseSettingState groupSetting, LicenseSettingState[] serverSettings)
        {
            // Returns false when the group setting is NotPresent. Otherwise it returns true unless
            // some server setting is NotPresent, and when there are no server settings the group
            // setting alone decides.
            if (groupSetting != LicenseSettingState.NotPresent)
            {
                if (!serverSettings.IsNullOrEmpty())
                {
                    return Array.TrueForAll(serverSettings, settings => settings != LicenseSettingState.NotPresent);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null info or null ProductKeys (both reported as
        /// info), for null identifiers, or for a null groupId. Otherwise it copies the inputs into
        /// the internal data contracts that DigestActivationInfo serializes.
        /// </summary>
        private static InternalActivationData ConvertToActivationData(ActivationInfo info, ServerIdentifier[] identifiers, string groupId, bool autoBlindActivation)
        {
            if (info == null || info.ProductKeys == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (identifiers == null)
            {
                throw new ArgumentNullException(nameof(identifiers));
            }

            if (groupId == null)
            {
                throw new ArgumentNullException(nameof(groupId));
            }

            // Version is fixed at 3, and the server array is sized to match identifiers and filled
            // by the loop below. A null product key entry stays null through
            // ConvertToProductKeyData.
            var internalData = new InternalActivationData
            {
                GroupId = groupId,
                ProductKeys = Array.ConvertAll(info.ProductKeys, ConvertToProductKeyData),
                ServerIdentifiers = new InternalServerIdentifierData[identifiers.Length],
                Version = 3,
                AutoBlindActivation = autoBlindActivation
            };

            // Contact data is optional; without ContactInfo the field is left unset.
            if (info.ContactInfo != null)
            {
                internalData.ContactData = new InternalContactData
                {
                    CompanyName = info.ContactInfo.CompanyName,
                    ContactName = info.ContactInfo.ContactName,
                    EmailAddress = info.ContactInfo.EmailAddress,
                    PhoneNumber = info.ContactInfo.PhoneNumber
                };
            }

            // Each identifier is copied field by field along with its nested product info.
            // ProductInfo is read directly, so every entry must carry it.
            for (int i = 0; i < identifiers.Length; i++)
            {
                internalData.ServerIdentifiers[i] = new InternalServerIdentifierData
                {
                    InstallId = identifiers[i].InstallId,
                    ServerId = identifiers[i].ServerId,
                    ServerName = identifiers[i].ServerName,
                    ProductData = new InternalProductData
                    {
                        Build = identifiers[i].ProductInfo.Build,
                        Name = identifiers[i].ProductInfo.Name,
                        Type = identifiers[i].ProductInfo.Type,
                        Version = identifiers[i].ProductInfo.Version
                    }
                };
            }

            return internalData;
        }

        /// <summary>
        /// Array.ConvertAll calls this once per key, in order. Capacity.Value is stored as
        /// CapacityBytes.
        /// </summary>
        private static InternalProductKeyData ConvertToProductKeyData(ProductKeyInfo info)
        {
            if (info == null)
            {
                return null;
            }

            return new InternalProductKeyData
            {
                CapacityBytes = info.Capacity.Value,
                LastFive = info.LastFive,
                ProductKey = info.Key,
                ServerId = info.ServerId
            };
        }

        /// <summary>
        /// A new provider is built and loaded with the public parameters on every call, so
        /// ValidateLicense and EncryptData never share an instance.
        /// </summary>
        private static RSACryptoServiceProvider GetPublicKey()
        {
            var publicKeyParams = new RSAParameters
            {
                // Public key modulus placeholder (128 bytes).
                Modulus = new byte[128],
                Exponent = new byte[] { 0x01, 0x00, 0x01 }
            };

            var publicKey = new RSACryptoServiceProvider();
            publicKey.ImportParameters(publicKeyParams);

            return publicKey;
        }

        /// <summary>
        /// Writes the object into a StringBuilder through the serializer chosen by its runtime type
        /// and returns the XML text. Only the two types known to GetSerializer are accepted.
        /// </summary>
        private static string SerializeData(object data)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter xmlWriter = XmlWriter.Create(sb, new XmlWriterSettings { CheckCharacters = false }))
            {
                GetSerializer(data.GetType()).WriteObject(xmlWriter, data);

                xmlWriter.Flush();
                xmlWriter.Close();
            }

            // The builder is read after the writer has been disposed, so all buffered output is in
            // it.
            return sb.ToString();
        }

        /// <summary>
        /// Each of the two serializers is created on the first request for its type and reused
        /// afterwards. Any other type throws.
        /// </summary>
        private static DataContractSerializer GetSerializer(Type targetType)
        {
            // Create at first use.
            if (targetType == typeof(ProtectedActivationData))
            {
                return sInfoSerializer ?? (sInfoSerializer = new DataContractSerializer(targetType));
            }
            if (targetType == typeof(InternalActivationData))
            {
                return sCipherInfoSerializer ?? (sCipherInfoSerializer = new DataContractSerializer(targetType));
            }
            throw new Exception(string.Format("Unknown serialized type: {0}", targetType.Name));
        }
        
    }
}
