/*
 * Tests the static Licensing class with xUnit facts. They cover validating signed licence XML,
 * building the encrypted activation request, the feature defaults for servers and groups, and the
 * rule checks on expiry, setting states and versions. Three helpers build the inputs: Xml parses
 * text into an XmlDocument, Activation gives one product key with contact details, and Servers
 * gives one server identity. The tests keep no state of their own; one of them checks that
 * per-product lookups leave Licensing's cached static defaults unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using EvveVex.Executive;
using EvveVex.Executive.Base;
using Xunit;

namespace EvveVex.Tests
{
	public class LicensingTests
	{
		/// <summary>
		/// A licence whose root holds a Features element and one enveloped XML-DSig Signature. The
		/// Signature is the root's last child, and the duplicate-signature test relies on LastChild
		/// being that element.
		/// </summary>
		const string SignedLicense = "<License><Features MaxServers=\"2\" />"
			+ "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>"
			+ "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />"
			+ "<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />"
			+ "<Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>"
			+ "<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\" /><DigestValue>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</DigestValue></Reference>"
			+ "</SignedInfo><SignatureValue>AAAA</SignatureValue></Signature></License>";

		static XmlDocument Xml(string text)
		{
			var document = new XmlDocument();
			// LoadXml throws XmlException on malformed text, so a broken constant fails the test
			// while building its input, not inside Licensing.
			document.LoadXml(text);
			return document;
		}

		static ActivationInfo Activation()
		{
			// Product keys are set, so the info argument passes DigestActivationInfo's null
			// checks. The argument test contrasts this with an empty ActivationInfo.
			return new ActivationInfo
			{
				ProductKeys = new[] { new ProductKeyInfo { Key = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", LastFive = "EEEEE", Capacity = (DataSize)"10TB" } },
				ContactInfo = new ContactInfo { ContactName = "Ann", CompanyName = "Example", EmailAddress = "ann@example.com", PhoneNumber = "1" }
			};
		}

		static ServerIdentifier[] Servers()
		{
			// A one-element identifiers array, enough to pass the identifiers null check.
			return new[] { new ServerIdentifier { ServerId = "S1", ServerName = "node1", InstallId = "I1", ProductInfo = new ProductInfo { Name = "EvveVex", Type = "vsan", Version = "9.0", Build = "1" } } };
		}

		// Job 1: a signed licence is refused by the built-in placeholder key, with the code's reason.
		[Fact]
		public void ValidateLicenseRefusesASignedLicense()
		{
			string reason;
			// ValidateLicense reports failure through its return value and an out reason rather
			// than by throwing.
			Assert.False(Licensing.ValidateLicense(Xml(SignedLicense), out reason));
			Assert.False(string.IsNullOrEmpty(reason));
			// The reason must come from checking the signature itself, not from the signature
			// count check that the next test covers.
			Assert.DoesNotContain("signature was found", reason, StringComparison.OrdinalIgnoreCase);
		}

		[Fact]
		public void ValidateLicenseNeedsExactlyOneSignature()
		{
			string reason;
			// A root with no Signature element fails on the count check with a fixed message.
			Assert.False(Licensing.ValidateLicense(Xml("<License />"), out reason));
			Assert.Equal("License validation failed (No Signature was found in the document)", reason);

			var two = Xml(SignedLicense);
			// ImportNode copies the other document's last child, its Signature, so the root then
			// carries two Signature elements.
			two.DocumentElement.AppendChild(two.ImportNode(Xml(SignedLicense).DocumentElement.LastChild, true));
			Assert.False(Licensing.ValidateLicense(two, out reason));
			Assert.Equal("License validation failed (More that one signature was found for the document)", reason);
		}

		// Job 2: the request is serialised and AES-encrypted, then refused where the placeholder
		// public key must wrap the AES key.
		[Fact]
		public void ActivationRequestCannotBeEncryptedWithThePlaceholderKey()
		{
			// DigestActivationInfo gets arguments that pass the null checks of the next test, so
			// its exception comes from the encryption path it shares with EncryptValue and
			// EncryptData.
			Assert.Throws<CryptographicException>(() => Licensing.DigestActivationInfo(Activation(), Servers(), "group-1", false));
			Assert.Throws<CryptographicException>(() => Licensing.EncryptValue("secret"));
			Assert.Throws<CryptographicException>(() => Licensing.EncryptData(new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void ActivationRequestNeedsInfoKeysServersAndGroup()
		{
			Assert.Equal("info", Assert.Throws<ArgumentNullException>(() => Licensing.DigestActivationInfo(null, Servers(), "g", false)).ParamName);
			// An ActivationInfo with no product keys is reported under the same parameter name as
			// a null one.
			Assert.Equal("info", Assert.Throws<ArgumentNullException>(() => Licensing.DigestActivationInfo(new ActivationInfo(), Servers(), "g", false)).ParamName);
			Assert.Equal("identifiers", Assert.Throws<ArgumentNullException>(() => Licensing.DigestActivationInfo(Activation(), null, "g", false)).ParamName);
			// Each call breaks one argument and passes valid ones for the rest, so ParamName shows
			// which check fired.
			Assert.Equal("groupId", Assert.Throws<ArgumentNullException>(() => Licensing.DigestActivationInfo(Activation(), Servers(), null, false)).ParamName);
		}

		// Job 3: defaults.
		[Fact]
		public void DefaultsForServersGroupsAndLicenseType()
		{
			// ServerDefaults leaves the server count unlimited, while GroupDefaults caps it at two
			// and marks mirroring as not present.
			Assert.Equal(int.MaxValue, Licensing.ServerDefaults.MaxServers);
			// A null product name returns the cached ServerDefaults object itself.
			Assert.Same(Licensing.ServerDefaults, Licensing.GetServerDefaults(null));
			Assert.Equal(2, Licensing.GroupDefaults.MaxServers);
			Assert.Equal(LicenseSettingState.NotPresent, Licensing.GroupDefaults.Mirroring);
			// The flag picks Cloud when true and Subscription when false.
			Assert.Equal(LicenseType.Cloud, Licensing.GetDefaultLicenseType(true));
			Assert.Equal(LicenseType.Subscription, Licensing.GetDefaultLicenseType(false));
		}

		[Fact]
		public void DefaultMaxStorageFollowsTheComputerModel()
		{
			const string productName = "/sys/class/dmi/id/product_name";
			// Reads the Linux DMI product name in lower case, so the model match ignores case.
			// Where the file does not exist the expected default is 1PB.
			bool dx8200d = File.Exists(productName) && File.ReadAllText(productName).ToLower().Contains("lenovo storage dx8200d");

			Assert.Equal(dx8200d ? (DataSize)"68TB" : (DataSize)"1PB", Licensing.DefaultMaxStorage);
			Assert.True(Licensing.GroupDefaults.StorageCapacity == Licensing.DefaultMaxStorage);
			// DataSize uses binary units: 1PB is 2^50, that is 1,125,899,906,842,624 bytes.
			Assert.Equal(1UL << 50, ((DataSize)"1PB").Value);
		}

		[Fact]
		public void ProductServerDefaultsLeaveTheCachedDefaultsAlone()
		{
			// The product name is matched after trimming and ignoring case: " PARALLEL " yields
			// one server, 100TB and no mirroring.
			var parallel = Licensing.GetServerDefaults(" PARALLEL ");
			Assert.Equal(1, parallel.MaxServers);
			Assert.Equal((DataSize)"100TB", parallel.StorageCapacity);
			Assert.Equal(LicenseSettingState.NotPresent, parallel.Mirroring);

			// vsan keeps unlimited servers but allows no mapped hosts.
			var vsan = Licensing.GetServerDefaults("vsan");
			Assert.Equal(0, vsan.MaxMappedHosts);
			Assert.Equal(int.MaxValue, vsan.MaxServers);

			// The product lookups must hand back their own objects: the cached ServerDefaults
			// still shows int.MaxValue for servers and mapped hosts afterwards.
			Assert.Equal(int.MaxValue, Licensing.ServerDefaults.MaxServers);
			Assert.Equal(int.MaxValue, Licensing.ServerDefaults.MaxMappedHosts);
			// An unknown product name falls back to values logically equal to ServerDefaults.
			Assert.True(Licensing.LogicalEquals(Licensing.ServerDefaults, Licensing.GetServerDefaults("other")));
		}

		[Fact]
		public void LogicalEqualsComparesTheLicensedFeatures()
		{
			// LogicalEquals returns false when either side is null, and also when both are.
			Assert.False(Licensing.LogicalEquals(null, null));
			Assert.False(Licensing.LogicalEquals(Licensing.ServerDefaults, null));
			Assert.False(Licensing.LogicalEquals(Licensing.ServerDefaults, Licensing.GroupDefaults));

			// The copy still counts as equal after MaxMappedHosts, DataAtRestEncryption and
			// StorageCapacity change, so LogicalEquals leaves these three out of the comparison.
			var copy = Licensing.ServerDefaults.Clone();
			copy.MaxMappedHosts = 3;
			copy.DataAtRestEncryption = LicenseSettingState.Disabled;
			copy.StorageCapacity = new DataSize(UInt64.MaxValue);
			Assert.True(Licensing.LogicalEquals(Licensing.ServerDefaults, copy));

			// Witness is among the compared features, so changing it breaks equality.
			copy.Witness = LicenseSettingState.Enabled;
			Assert.False(Licensing.LogicalEquals(Licensing.ServerDefaults, copy));
		}

		// Job 4: rule checks.
		[Fact]
		public void LicenseExpiration()
		{
			// The TimeSpan overload passes one second and fails zero.
			Assert.True(Licensing.CheckLicenseExpiration(TimeSpan.FromSeconds(1)));
			Assert.False(Licensing.CheckLicenseExpiration(TimeSpan.Zero));
			// DateTime.MaxValue is accepted although its Kind is Unspecified. Another unspecified
			// future time is refused, like a future local time, while a future UTC time passes and
			// a past one fails.
			Assert.True(Licensing.CheckLicenseExpiration(DateTime.MaxValue));
			Assert.True(Licensing.CheckLicenseExpiration(DateTime.UtcNow.AddDays(1)));
			Assert.False(Licensing.CheckLicenseExpiration(DateTime.UtcNow.AddDays(-1)));
			Assert.False(Licensing.CheckLicenseExpiration(DateTime.Now.AddDays(1)));
			Assert.False(Licensing.CheckLicenseExpiration(new DateTime(2999, 1, 1, 0, 0, 0, DateTimeKind.Unspecified)));
		}

		[Fact]
		public void EvaluateLicenseSettingOnServerLevel()
		{
			// The pair passes when both states are present, whichever is Enabled or Disabled, and
			// fails when either side is NotPresent.
			Assert.True(Licensing.EvaluateLicenseSetting(LicenseSettingState.Disabled, LicenseSettingState.Enabled));
			Assert.False(Licensing.EvaluateLicenseSetting(LicenseSettingState.NotPresent, LicenseSettingState.Enabled));
			Assert.False(Licensing.EvaluateLicenseSetting(LicenseSettingState.Enabled, LicenseSettingState.NotPresent));
		}

		[Fact]
		public void EvaluateLicenseSettingOnGroupLevel()
		{
			// With a group's array, null or empty passes whatever the first state is. A NotPresent
			// in the array or in the first argument fails.
			Assert.True(Licensing.EvaluateLicenseSetting(LicenseSettingState.Enabled, (LicenseSettingState[])null));
			Assert.True(Licensing.EvaluateLicenseSetting(LicenseSettingState.Disabled, new LicenseSettingState[0]));
			Assert.True(Licensing.EvaluateLicenseSetting(LicenseSettingState.Enabled, new[] { LicenseSettingState.Enabled, LicenseSettingState.Disabled }));
			Assert.False(Licensing.EvaluateLicenseSetting(LicenseSettingState.Enabled, new[] { LicenseSettingState.Enabled, LicenseSettingState.NotPresent }));
			Assert.False(Licensing.EvaluateLicenseSetting(LicenseSettingState.NotPresent, new[] { LicenseSettingState.Enabled }));
		}

		[Fact]
		public void VersionsMustNotMixEightWithOthers()
		{
			string error;
			// All 8.x versions or all non-8 versions pass, and the error stays null.
			Assert.True(Licensing.EnsureVersionCompatibility(new[] { "8.0.1", "8.0.2" }, out error));
			Assert.Null(error);
			Assert.True(Licensing.EnsureVersionCompatibility(new[] { "9.0.1", "10.1" }, out error));

			// A mix fails and names the first 8.x and the first other version in input order: from
			// 9.0.2, 8.0.1, 9.1, 8.0.3 that gives 8.0.1 and 9.0.2.
			Assert.False(Licensing.EnsureVersionCompatibility(new[] { "9.0.2", "8.0.1", "9.1", "8.0.3" }, out error));
			Assert.Equal("8.0.1 and 9.0.2", error);

			// An empty list cannot be verified and gets a fixed message; null fails as well.
			Assert.False(Licensing.EnsureVersionCompatibility(new string[0], out error));
			Assert.Equal("Unable to verify version compatibility.", error);
			Assert.False(Licensing.EnsureVersionCompatibility(null, out error));
		}
	}
}
