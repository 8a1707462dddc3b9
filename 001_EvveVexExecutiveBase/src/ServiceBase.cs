/*
 * Hosts this object as its own service implementation through a ServiceHost and ties the host's
 * lifetime to component siting and disposal. The constructor sets up logging, creates the host and
 * hooks its Faulted event. The host opens only when a non-null Site is first assigned, which runs
 * Init once. Cleanup runs on dispose and closes an opened host or aborts it in any other state.
 */
using System;
using System.ComponentModel;
using EvveVex.Executive.Base.Interfaces;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace EvveVex.Executive.Base
{
    [LoggingBehavior(Enabled = true)]
    [TrackingBehavior]
    [ToolboxItem(false)]
    public class ServiceBase<TService> : DisposableObject, IComponent where TService : class, IVersionService
    {
        protected ServiceBase(LogSourceType loggingSourceType)
        {
            mServiceName = this.GetType().Name;
            mLogger = new LoggingWrapper();
            mLogger.InitLogging(loggingSourceType, mServiceName);
            // CreateServiceHost is virtual and is called from the base constructor, so an override
            // runs before the derived constructor body.
            mHost = CreateServiceHost();
            mHost.Faulted += OnFaulted;
        }

        protected virtual ServiceHost<TService> CreateServiceHost()
        {
            return new ServiceHost<TService>(this as TService);
        }

        protected ServiceHost<TService> ServiceHost
        {
            get { return mHost; }
        }

        private void OnFaulted(object sender, EventArgs e)
        {
            mLogger.LogWarning("Service {0} on server {1} faulted.", mServiceName, Environment.MachineName);
        }

        protected virtual void Init()
        {
            // Mono ignores service-behaviour attributes on the service class ([LoggingBehavior],
            // [TrackingBehavior]); adding them to the description when absent works on both.
            foreach (IServiceBehavior behavior in GetType().GetCustomAttributes(typeof(IServiceBehavior), true))
            {
                // Contains matches by behavior type, so a behavior whose type is already in the
                // description is not added twice.
                if (!mHost.Description.Behaviors.Contains(behavior.GetType()))
                    mHost.Description.Behaviors.Add(behavior);
            }
            mHost.Open();
        }

        protected virtual void CloseHost()
        {
            // Only an opened host is closed gracefully; any other state, such as Faulted, is
            // aborted.
            if (mHost.State == CommunicationState.Opened)
            {
                mHost.Close();
            }
            else
            {
                mHost.Abort();
            }
        }

        protected override void Cleanup()
        {
            try
            {
                // Exceptions from closing are swallowed so that disposal continues.
                CloseHost();
            }
            catch
            {
                // pass
            }
        }

        protected object GetService(Type serviceType)
        {
            if (mSite == null) return null;
            return mSite.GetService(serviceType);
        }

        public virtual ISite Site
        {
            get
            {
                return mSite;
            }
            set
            {
                mSite = value;
                // mInitialized stops a later Site assignment from running Init and opening the
                // host again.
                if (mSite != null && !mInitialized)
                {
                    Init();
                    mInitialized = true;
                }
            }
        }

        private string mServiceName;
        private bool mInitialized;
        private ISite mSite;
        protected ServiceHost<TService> mHost;
        protected LoggingWrapper mLogger;
    }
}
