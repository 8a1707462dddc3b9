/*
 * Event argument types for subscriber notifications: the base carries a SubscriberContext, and
 * subclasses add a method name, a fault exception, or the remoting method-call message.
 */
using System;

namespace EvveVex.Executive.Base
{
    public class SubscriberEventArgs : EventArgs
    {
        public SubscriberContext SubscriberContext { get; set; }
    }

    public class SubscriberChangedEventArgs : SubscriberEventArgs
    {
        public string MethodName { get; set; }
    }

    public class SubscriberFaultedEventArgs : SubscriberEventArgs
    {
        public Exception Exception { get; set; }
    }

    public class SubscriberCalledEventArgs : SubscriberEventArgs
    {
        public System.Runtime.Remoting.Messaging.IMethodCallMessage Message { get; set; }
    }
}
