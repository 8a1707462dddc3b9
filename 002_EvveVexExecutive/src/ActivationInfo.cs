using System;

namespace EvveVex.Executive
{
	/// <summary>
	/// What a customer enters to activate: the product keys and who to contact.
	/// </summary>
	public class ActivationInfo
	{
		public ProductKeyInfo[] ProductKeys { get; set; }

		public ContactInfo ContactInfo { get; set; }
	}

	/// <summary>
	/// The customer's contact details in an activation request.
	/// </summary>
	public class ContactInfo
	{
		public string ContactName { get; set; }

		public string CompanyName { get; set; }

		public string PhoneNumber { get; set; }

		public string EmailAddress { get; set; }
	}

	/// <summary>
	/// A product key and the capacity it grants.
	/// </summary>
	public class ProductKeyInfo
	{
		public string Key { get; set; }

		public string LastFive { get; set; }

		public DataSize Capacity { get; set; }

		/// <summary>
		/// The server the key is bound to, if any.
		/// </summary>
		public string ServerId { get; set; }
	}

	/// <summary>
	/// Identifies a server (or appliance) being activated.
	/// </summary>
	public class ServerIdentifier
	{
		public string ServerId { get; set; }

		public string ServerName { get; set; }

		public string InstallId { get; set; }

		public ProductInfo ProductInfo { get; set; }
	}

	/// <summary>
	/// The product installed on a server being activated.
	/// </summary>
	public class ProductInfo
	{
		public string Name { get; set; }

		public string Type { get; set; }

		public string Version { get; set; }

		public string Build { get; set; }
	}
}
