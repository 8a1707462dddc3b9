using System;
using System.Net;

using EvveVex.Executive.Base.Interfaces;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// An event shim
    /// </summary>
    /// <remarks>
    /// The class is to get around a limit in the .NET framework in which
    /// an event can only have a single subscriber across an Appdomain
    /// boundary. We need to support multiple subscribers to an event
    /// and as such need to wrap the event holder inside of a MarshalByRefObject.
    /// All the events will be stored inside of the shim and raised
    /// to every registered handler when the shim handler is invoked.
    /// </remarks>
    public class EventShim
        : MarshalByRefObject, IEventShim, IDisposable
    {
        /// <summary>
        /// Event raised when the actual event has been raised across appdomains
        /// and the class has been serialzed back into the appdomains
        /// </summary>
        protected event EventHandler EventArrived;

        /// <summary>
        /// Allocate a new event shim
        /// </summary>
        /// <param name="d">Initial delegate to subscribe to the event shim</param>
        public EventShim(EventHandler d)
        {
            // The constructor subscribes one handler right away; further subscribers come through
            // AddHandler.
            AddHandler(d);
        }

        /// <summary>
        /// Gets the delegate.
        /// </summary>
        public EventHandler GetDelegate()
        {
            // The returned delegate targets this MarshalByRefObject, so when it is passed to
            // another app domain calls come back through a proxy to HandleEvent here.
            return HandleEvent;
        }

        /// <summary>
        /// Adds a handler to the shim, upon deserialize the shim instance
        /// will call the proxied delegate added to each subscriber.
        /// </summary>
        /// <param name="d">The delegate to add for processing.</param>
        public void AddHandler(EventHandler d)
        {
            EventArrived += d;
        }

        /// <summary>
        /// Removes the given handler from the shim.
        /// </summary>
        /// <param name="d">The delegate to remove.</param>
        public void RemoveHandler(EventHandler d)
        {
            EventArrived -= d;
        }

        /// <summary>
        /// Returns whether the shim has any delegates attached
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            get { return EventArrived == null; }
        }

        /// <summary>
        /// Returns null so that the remoting lease of this instance never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting runtime never collects the shim while the other
            // domain holds only its proxy; it stays alive until that domain unloads.
            return null;
        }

        /// <summary>
        /// The marhsalled in shim handler that will in turn EventArrived to all registered
        /// handlers.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        public virtual void HandleEvent(Object sender, EventArgs e)
        {
            // Raise is the RuntimeSupport extension method, which does nothing for a null
            // handler. EventArrived is null once every handler has been removed.
            EventArrived.Raise(sender, e);
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="EventShim"/> to <see cref="EventHandler"/>.
        /// </summary>
        /// <param name="wrapper">The wrapper.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator EventHandler(EventShim wrapper)
        {
            return wrapper.HandleEvent;
        }

        /// <summary>
        /// Returns the name of the local host.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Returns the host name rather than the type name; this is the text seen when a proxy
            // is logged.
            return Dns.GetHostName();
        }

        /// <summary>
        /// Releases resources held by the shim.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
