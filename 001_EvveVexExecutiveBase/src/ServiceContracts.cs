using System.Runtime.Serialization;
using System.ServiceModel;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Lets a client of a duplex service choose the callbacks it receives.
	/// </summary>
	[ServiceContract]
	public interface ISubscriptionService
	{
		/// <summary>
		/// Subscribes the caller's callback channel to the named callback methods.
		/// </summary>
		[OperationContract]
		void Subscribe(params string[] methodNames);

		[OperationContract]
		void Unsubscribe(params string[] methodNames);

		/// <summary>
		/// Subscribes the caller to every callback method introduced at or before the version
		/// of the callback contract it knows.
		/// </summary>
		[OperationContract]
		void SubscribeAll(ContractVersionData callbackContractVersion);

		[OperationContract]
		void UnsubscribeAll();
	}

	/// <summary>
	/// Reports the contract version a service implements.
	/// </summary>
	[ServiceContract]
	public interface IVersionService
	{
		[OperationContract]
		VersionData GetVersion();
	}

	/// <summary>
	/// The answer of <see cref="IVersionService.GetVersion"/>.
	/// </summary>
	[DataContract]
	public class VersionData
	{
		[DataMember]
		public ContractVersionData ContractVersion { get; set; }
	}
}
