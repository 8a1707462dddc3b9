using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using EvveVex.Executive;
using EvveVex.Executive.Base;

/// <summary>
/// The events and services of EvveVex.Executive.Base: an event through EventManager, and a duplex
/// subscription service on loopback net.tcp with a client in this program.
/// </summary>
static class EventsAndServices
{
	[ServiceContract(CallbackContract = typeof(IGreetingCallback), SessionMode = SessionMode.Required)]
	public interface IGreetingService : ISubscriptionService, IVersionService
	{
		[OperationContract]
		void Greet(string name);
	}

	public interface IGreetingCallback
	{
		[OperationContract(IsOneWay = true)]
		void Greeted(string text);
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class GreetingService : DuplexServiceBase<GreetingService, IGreetingCallback>, IGreetingService
	{
		public GreetingService(string address) : base(LogSourceType.Service)
		{
			// Duplex callbacks work over net.tcp with SecurityMode.None under Mono as under .NET.
			ServiceHost.AddServiceEndpoint(typeof(IGreetingService), new NetTcpBinding(SecurityMode.None), address);
		}

		public void Greet(string name)
		{
			// Broadcast to every subscriber of Greeted.
			Callback.Greeted("Hello, " + name + "!");
		}
	}

	class GreetingClient : IGreetingCallback
	{
		public readonly ManualResetEvent Arrived = new ManualResetEvent(false);

		public void Greeted(string text)
		{
			Console.WriteLine("Callback arrived: {0}", text);
			Arrived.Set();
		}
	}

	public static void Run()
	{
		using (var events = new EventManager())
		{
			var sender = new object();
			events.Subscribe(sender, "Changed", (s, e) => Console.WriteLine("Event arrived: Changed"));
			events.Fire("Changed", sender, new EventArgsEx());
		}

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		string address = "net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/greeting";
		listener.Stop();

		using (var container = new Container())
		{
			// The host opens when the service is sited.
			container.Add(new GreetingService(address));
			var client = new GreetingClient();
			var factory = new DuplexChannelFactory<IGreetingService>(new InstanceContext(client), new NetTcpBinding(SecurityMode.None), address);
			IGreetingService channel = factory.CreateChannel();
			Console.WriteLine("Service contract version {0}", channel.GetVersion().ContractVersion);
			channel.SubscribeAll(typeof(IGreetingCallback).GetCallbackVersion());
			channel.Greet("subscriber");
			client.Arrived.WaitOne(TimeSpan.FromSeconds(10));
			// Mono's net.tcp session close waits for its timeout; aborting ends it at once.
			((ICommunicationObject)channel).Abort();
			factory.Abort();
		}
	}
}
