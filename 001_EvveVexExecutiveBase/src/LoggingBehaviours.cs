/*
 * Adds timed trace logging to WCF service operations. LoggingBehavior, applied to a service, walks
 * every endpoint's contract operations and attaches one LogOperationBehavior to each operation
 * whose LogOperationAttribute does not turn logging off. At dispatch time that behavior swaps the
 * operation's invoker for a LogOperationInvoker that wraps the previous one. Synchronous calls are
 * traced before they run and again after they return or throw. Asynchronous Begin/End calls pass
 * straight through unlogged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;

namespace EvveVex.Executive.Base {		
	public class LoggingBehavior : Attribute, IServiceBehavior {
		
		/// <summary>
		/// When false, ApplyDispatchBehavior adds nothing, so no operation of the service is logged
		/// unless a LogOperationBehavior was attached some other way.
		/// </summary>
		public bool Enabled = true;
		
		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) {
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {

			if (this.Enabled) {
				// iterate through each endpoint's operations and add the log behavior if enabled.
				foreach (var endpoint in serviceDescription.Endpoints) {
					foreach (var op in endpoint.Contract.Operations) {

						var attrs = new List<object>();
						// Operations without a synchronous method are checked on End then Begin, and
						// task-based ones on their task method. Only the first attribute found counts.
						// TaskMethod comes last: Mono does not implement it (it throws) and describes a
						// task-based operation by its SyncMethod.
						if (op.SyncMethod != null)
							attrs.AddRange(op.SyncMethod.GetCustomAttributes(typeof(LogOperationAttribute), false));
						else if (op.BeginMethod != null) {
							attrs.AddRange(op.EndMethod.GetCustomAttributes(typeof(LogOperationAttribute), false));
							attrs.AddRange(op.BeginMethod.GetCustomAttributes(typeof(LogOperationAttribute), false));
						}
						else
							attrs.AddRange(op.TaskMethod.GetCustomAttributes(typeof(LogOperationAttribute), false));

						// With no attribute, logging defaults to on. Otherwise only the first
						// attribute decides: if End has one with Enabled false and Begin has one
						// with Enabled true, attrs[0] is End's and the operation is not logged.
						bool enableLogging = (attrs.Count == 0 || ((LogOperationAttribute)attrs[0]).Enabled);
						if (enableLogging) {
							// Find keeps an operation shared by several endpoints from being
							// wrapped twice, which would log every call twice.
							var logOp = op.Behaviors.Find<LogOperationBehavior>();
							if (logOp != null)
								continue;	// already set, by an earlier endpoint of the contract or an attribute on the method
							else
								op.Behaviors.Add(new LogOperationBehavior());
						}

					}
				}
			}
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
		}
	}
	
	public class LogOperationBehavior : Attribute, IOperationBehavior {
		
		// insert new LogOperationInvoker into method parameter if we're on server-side (DispatchOperation)
		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
			IOperationInvoker inner = dispatchOperation.Invoker;
			// The previous invoker becomes inner, so the real operation still runs and only the
			// logging is layered on top.
			dispatchOperation.Invoker = new LogOperationInvoker(inner, dispatchOperation);
		}

		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) {
		}
		
		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) {
		}

		public void Validate(OperationDescription operationDescription) {
		}
	}
	
	public class LogOperationInvoker : IOperationInvoker {
		
		private const string LoggingId = "LogOperationInvoker";
		private static readonly TimeSpan ExecutionTimeThreshold = TimeSpan.FromSeconds(1);
		
		IOperationInvoker inner;
		DispatchOperation operation;
		
		public LogOperationInvoker(IOperationInvoker inner, DispatchOperation operation) {
			
			this.inner = inner;
			this.operation = operation;
		}
		
		public object[] AllocateInputs() {
			return this.inner.AllocateInputs();
		}
		
		public object Invoke(object instance, object[] inputs, out object[] outputs) {
			outputs = null;

			string contractName = this.operation.Parent.EndpointDispatcher.ContractName;
			// With contract "IOrders" and operation "Place", this gives "IOrders.Place".
			string qualifiedMethodName = contractName + "." + this.operation.Name;
			string inputsString = null;
			try {
				// A failing ToString, or null inputs, leaves inputsString null instead of stopping
				// the call.
				inputsString = string.Join(", ", System.Array.ConvertAll(inputs, x => x != null ? x.ToString() : "null"));
			}
			catch {
			}
			
			var logSource = new LogSource(LoggingId, LogSourceType.System, contractName);
			RuntimeSupport.Logger.LogTrace(logSource, "Calling into {0}({1})...", qualifiedMethodName, inputsString);
			var timeStarted = DateTime.Now;

			try {
				var ret = this.inner.Invoke(instance, inputs, out outputs);
				PrintLogMessage(logSource, qualifiedMethodName, outputs, ret, timeStarted, null);
				return ret;
			}
			catch (Exception ex) {
				// Outputs may be null here because the inner call threw. The bare throw keeps the
				// original stack trace.
				PrintLogMessage(logSource, qualifiedMethodName, outputs, null, timeStarted, ex);
				throw;
			}
		}

		private static void PrintLogMessage(LogSource logSource, string fname, object[] outputs, object res, DateTime timeStarted, Exception e) {
			try {
				// Each placeholder number is taken from args.Count just before its value is added,
				// so text and arguments stay in step. For a result "ok" taking 2.5 s, the format
				// is "{0}({1}) returned {2} in {3:F2}s." and the values are name, outputs, "ok",
				// 2.5.
				var sb = new StringBuilder("{0}({1})"+ (e == null ? " returned" : " failed"));
				var args = new List<object> (4);
				args.Add(fname);
				var outputsString = String.Join(", ", Array.ConvertAll<object, string>(outputs ?? new object[0], x => "out " + (x != null ? x.ToString() : "null")));
				args.Add(outputsString);
				// A null result, as from a void operation, leaves out the returned value.
				if (null != res) {
					sb.Append(" {"); sb.Append(args.Count); sb.Append("}");
					args.Add(res);
				}
				var execTime = DateTime.Now - timeStarted;
				// Calls finishing in under one second leave out the time.
				if (execTime >= ExecutionTimeThreshold) {
					sb.Append(" in {"); sb.Append(args.Count); sb.Append(":F2}s");
					args.Add(execTime.TotalSeconds);
				}
				sb.Append(".");
				RuntimeSupport.Logger.LogTrace(logSource, sb.ToString(), args.ToArray());
			}
			catch {
			}
		}
		
		/// <summary>
		/// This path and InvokeEnd write no trace lines.
		/// </summary>
		public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {
			return this.inner.InvokeBegin(instance, inputs, callback, state);
		}
		
		public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {
			return this.inner.InvokeEnd(instance, out outputs, result);
		}
		
		public bool IsSynchronous {
			get {return this.inner.IsSynchronous;}
		}
	}
	
}
