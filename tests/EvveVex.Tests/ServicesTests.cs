/*
 * Tests self-hosted WCF duplex services and the subscription service behind them, using a small
 * news contract and a reader that queues what it receives. WithClient gives each test a service on
 * a free net.tcp port and one connected client, then aborts both. The captured log is how the
 * tests observe operation logging and a dropped subscriber. Other tests use SubscriptionService
 * directly, with no channel, to check per-version filtering, aggregation of array callbacks and
 * tolerance of a throwing handler.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using EvveVex.Executive;
using EvveVex.Executive.Base;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// Inheriting ISubscriptionService and IVersionService gives clients Subscribe, SubscribeAll,
	/// Unsubscribe and GetVersion on top of the two operations declared here.
	/// </summary>
	[ServiceContract(CallbackContract = typeof(INews), SessionMode = SessionMode.Required)]
	public interface INewsService : ISubscriptionService, IVersionService
	{
		[OperationContract]
		void Publish(string text);

		/// <summary>
		/// LogOperation(Enabled = false) keeps Quiet out of the operation log, which the first test
		/// checks.
		/// </summary>
		[OperationContract, LogOperation(Enabled = false)]
		void Quiet();
	}

	[CallbackLog]
	public interface INews
	{
		[OperationContract(IsOneWay = true)]
		void Headline(string text);

		/// <summary>
		/// This marks Sport as newer than the contract's first version, so a subscriber on an older
		/// callback version gets no Sport calls.
		/// </summary>
		[OperationContract(IsOneWay = true), CallbackOperationIntroducedOnDate("2016-09-13")]
		void Sport(string text);

		/// <summary>
		/// Batch calls are held back for up to 200 ms and merged, with at most four array items in
		/// one merged call.
		/// </summary>
		[OperationContract(IsOneWay = true), CallbackAggregation(MaxDelayBetweenCallbacks = 200, MaxGroupedArgumentArraySize = 4)]
		void Batch(int[] items);
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class NewsService : DuplexServiceBase<NewsService, INews>, INewsService
	{
		/// <summary>
		/// A null address adds no endpoint, so the service can be driven in-process with no
		/// network.
		/// </summary>
		public NewsService(string address) : base(LogSourceType.Service)
		{
			if (address != null)
				ServiceHost.AddServiceEndpoint(typeof(INewsService), new NetTcpBinding(SecurityMode.None), address);
		}

		/// <summary>
		/// Broadcast exposes the protected Callback proxy so tests can send to every subscriber
		/// from the server side.
		/// </summary>
		public INews Broadcast { get { return Callback; } }
		public void Publish(string text) { Callback.Headline(text); }
		public void Quiet() { }
	}

	public class NewsReader : INews
	{
		/// <summary>
		/// The queue is thread-safe because callbacks arrive on WCF or aggregation threads, not on
		/// the test thread.
		/// </summary>
		public readonly BlockingCollection<string> Got = new BlockingCollection<string>();
		public void Headline(string text) { Got.Add("headline " + (text ?? "null")); }
		public void Sport(string text) { Got.Add("sport " + text); }
		public void Batch(int[] items) { Got.Add("batch " + string.Join(",", items)); }

		public string Next()
		{
			string text;
			// Waits up to five seconds; on timeout it returns "nothing", so a missing callback
			// fails an equality assert instead of blocking.
			return Got.TryTake(out text, 5000) ? text : "nothing";
		}
	}

	/// <summary>WCF services hosting themselves, duplex subscriptions and callback delivery.</summary>
	[Collection("Logger")]
	public class ServicesTests
	{
		static string FreeAddress()
		{
			// Port 0 asks the OS for a free port; the listener is stopped at once so the service
			// can bind that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return "net.tcp://localhost:" + port + "/news";
		}

		/// <summary>Hosts a NewsService and connects one client; the service opens once sited.</summary>
		static void WithClient(Action<NewsService, INewsService, NewsReader> test)
		{
			string address = FreeAddress();
			var reader = new NewsReader();
			using (var container = new Container())
			{
				var service = new NewsService(address);
				// Adding the service to the container sites it, and siting is what opens its host;
				// disposing the container closes it.
				container.Add(service);
				var factory = new DuplexChannelFactory<INewsService>(new InstanceContext(reader), new NetTcpBinding(SecurityMode.None), address);
				INewsService channel = factory.CreateChannel();
				try
				{
					test(service, channel, reader);
				}
				finally
				{
					// Mono's net.tcp session close waits for its timeout; abort ends it at once.
					((ICommunicationObject)channel).Abort();
					factory.Abort();
				}
			}
		}

		[Fact]
		public void SitedServiceAnswersItsVersionAndLogsEachOperationUnlessOptedOut()
		{
			using (var capture = Capture.Start())
				WithClient((service, channel, reader) =>
				{
					// GetVersion comes from IVersionService and reports the version taken from the
					// callback contract's attributes.
					Assert.Equal("2016.913", channel.GetVersion().ContractVersion.ToString());
					channel.Quiet();
					string[] lines = capture.Snapshot();
					Assert.Contains(lines, line => line.Contains("Calling into INewsService.GetVersion()"));
					// Quiet ran, yet no log line names it, because of its LogOperation opt-out.
					Assert.DoesNotContain(lines, line => line.Contains("Quiet"));
				});
		}

		[Fact]
		public void RemoteSubscriberGetsBroadcastsInOrderOnceUntilUnsubscribedAndIsDroppedWhenGone()
		{
			using (var capture = Capture.Start())
				WithClient((service, channel, reader) =>
				{
					// SubscribeAll with the contract's own callback version subscribes to every
					// callback, Sport included.
					channel.SubscribeAll(typeof(INews).GetCallbackVersion());
					channel.Subscribe("Headline");
					channel.Publish("one");
					service.Broadcast.Sport("two");
					Assert.Equal("headline one", reader.Next());
					Assert.Equal("sport two", reader.Next());

					channel.Unsubscribe("Headline");
					channel.Publish("three");
					service.Broadcast.Sport("four");
					// "three" never arrives after Headline is unsubscribed, so the next item
					// queued is Sport's "four".
					Assert.Equal("sport four", reader.Next());

					// A one-way send into the aborted connection still succeeds until the server has
					// seen it close, and only a failed send drops the subscriber: broadcast until one fails.
					((ICommunicationObject)channel).Abort();
					Func<bool> faulted = () => capture.Snapshot().Any(line => line.Contains("faulted"));
					// At most 300 broadcasts, each followed by up to 100 ms of waiting for the
					// fault line to appear in the log.
					for (int i = 0; i < 300 && !faulted(); i++)
					{
						service.Broadcast.Sport("five");
						SpinWait.SpinUntil(faulted, 100);
					}
					Assert.True(faulted());
					// A further broadcast after the fault must not log a second fault, which shows
					// the subscriber was removed after its first failure.
					service.Broadcast.Sport("six");
					Thread.Sleep(200);
					Assert.Single(capture.Snapshot(), line => line.Contains("faulted"));
				});
		}

		[Fact]
		public void SubscribeAllGivesOnlyTheCallbacksOfTheCallersContractVersion()
		{
			using (var service = new SubscriptionService<INews>())
			{
				var old = new NewsReader();
				var current = new NewsReader();
				// Version 1.1 predates Sport, so the old reader should get only Headline.
				service.SubscribeAll(old, ContractVersionData.Create(1, 1));
				service.SubscribeAll(current, typeof(INews).GetCallbackVersion());
				// A version of 1.3 is refused with ArgumentException, as is a subscription to an
				// operation name the contract does not have.
				Assert.Throws<ArgumentException>(() => service.SubscribeAll(new NewsReader(), ContractVersionData.Create(1, 3)));
				Assert.Throws<ArgumentException>(() => service.Subscribe(old, "Weather"));

				service.Callback.Sport("s");
				service.Callback.Headline("h");
				Assert.Equal(new[] { "headline h" }, old.Got.ToArray());
				Assert.Equal(new[] { "sport s", "headline h" }, current.Got.ToArray());

				// UnsubscribeAll removes every callback for current, so its count stays at the two
				// items it already has.
				service.UnsubscribeAll(current);
				service.Callback.Headline("gone");
				Assert.Equal(2, current.Got.Count);
			}
		}

		[Fact]
		public void AggregatedCallbacksMergeUpToTheirSizeLimitAndKeepComingAfterAHandlerThrows()
		{
			using (var service = new SubscriptionService<INews>())
			{
				var reader = new NewsReader();
				service.Subscribe(reader, "Batch", "Headline");
				int called = 0;
				// The handler throws only on its first call; the rest of the test shows that
				// delivery goes on regardless.
				service.SubscriberCalled += (s, e) => { if (Interlocked.Increment(ref called) == 1) throw new InvalidOperationException(); };
				// [1,2] and [3] merge to three items; adding [4,5] would make five, more than the
				// limit of four, so it starts a new call.
				service.Callback.Batch(new[] { 1, 2 });
				service.Callback.Batch(new[] { 3 });
				service.Callback.Batch(new[] { 4, 5 });
				// Nothing is delivered yet, because aggregated calls wait out their delay before
				// they are sent.
				Assert.Equal(0, reader.Got.Count);
				Assert.Equal("batch 1,2,3", reader.Next());
				Assert.Equal("batch 4,5", reader.Next());
				service.Callback.Batch(new[] { 6 });
				Assert.Equal("batch 6", reader.Next());
			}
		}

		[Fact]
		public void CallbackLogToleratesANullArgument()
		{
			using (var service = new NewsService(null))
			{
				var reader = new NewsReader();
				// SubscribeProxy registers the reader in-process; the null argument passes through
				// the callback log and the reader turns it into "null".
				service.SubscribeProxy(reader);
				service.Broadcast.Headline(null);
				Assert.Equal("headline null", reader.Next());
			}
		}
	}
}
