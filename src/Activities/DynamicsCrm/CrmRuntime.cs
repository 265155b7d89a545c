/*
 * Shared base for the CRM activity runtimes. It turns binder settings into a ServerConstruct,
 * opens a client from it or fetches one from a named session, and turns any CRM exception into a
 * single ActivityException carrying the lowercased exception message. Subclasses call GetCrmClient
 * first, then route failures of their client calls through GetException.
 */
using AutoMate.Plugins.Crm.Actions;
using AutoMate.Plugins.Crm.Binders.DynamicsCrm;
using AutoMate.Plugins.Crm.Client;
using AutoMate.Plugins.Crm.Constructs;
using AutoMate.Resources.Plugins.Crm;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using System;

namespace AutoMate.Plugins.Crm.Runtime.Activities.DynamicsCrm
{
	public abstract class CrmRuntime : ActivityRuntime
	{
		/// <summary>
		/// Used when creating a session. The overload below does the same mapping for the
		/// per-activity binder.
		/// </summary>
		protected ServerConstruct GetCrmServerConstruct( CreateSessionBinder binder)
        {

            var server = new ServerConstruct
            {
                Protocol = binder.Protocol,
                ServerAddress = binder.RServer,
                IsOffice365 = binder.Office365,
                Username = binder.RUsername,
                Password = GetCredentialValue(binder.Password),
                Domain = binder.DomainName,
                OrganizationName = binder.ROrganization,
                AutoDiscover = binder.bAutoDiscover
            };

            // When auto-discovery is off, the discovery, organization and home-realm URIs and the
            // auth type come from the binder. When it is on, they stay unset.
            if (server.AutoDiscover == false)
            {
                server.DiscoveryUri = binder.DiscoveryUri;
                server.OrganizationUri = binder.OrganizationUri;
                server.HomeRealmUri = binder.HomeRealmUri;
                server.AuthType = binder.AuthType;
            }

            server.Timeout = binder.RTimeout;

            var proxy = new ProxyConstruct
            {
                Type = binder.ProxyType
            };

            // A system proxy setting is sent on as no proxy. Any type other than system or custom
            // passes through unchanged.
            if (proxy.Type == ProxyType.SystemProxy)
            {
                proxy.Type = ProxyType.NoProxy;
            }
            else if (proxy.Type == ProxyType.CustomProxy)
            {
                proxy.Server = binder.ProxyServer;
                proxy.Port = binder.RProxyPort;
                // Proxy credentials are set only when a user name is given, so a custom proxy with
                // a blank user is sent without credentials.
                if (!string.IsNullOrWhiteSpace(binder.ProxyUser))
                {
                    proxy.Username = binder.ProxyUser;
                    proxy.Password = GetCredentialValue(binder.ProxyPassword);
                }
            }

            server.Proxy = proxy;
            return server;

        }

        /// <summary>
        /// Same mapping as the session overload, for activities that carry their own connection
        /// details.
        /// </summary>
        protected ServerConstruct GetCrmServerConstruct( ServerControlBinder binder)
        {

            var server = new ServerConstruct
            {
                Protocol = binder.Protocol,
                ServerAddress = binder.RServer,
                IsOffice365 = binder.Office365,
                Username = binder.RUsername,
                Password = GetCredentialValue(binder.Password),
                Domain = binder.DomainName,
                OrganizationName = binder.ROrganization,
                AutoDiscover = binder.bAutoDiscover
            };

            if (server.AutoDiscover == false)
            {
                server.DiscoveryUri = binder.DiscoveryUri;
                server.OrganizationUri = binder.OrganizationUri;
                server.HomeRealmUri = binder.HomeRealmUri;
                server.AuthType = binder.AuthType;
            }

            server.Timeout = binder.RTimeout;

            var proxy = new ProxyConstruct
            {
                Type = binder.ProxyType
            };

            if (proxy.Type == ProxyType.SystemProxy)
            {
                proxy.Type = ProxyType.NoProxy;
            }
            else if (proxy.Type == ProxyType.CustomProxy)
            {
                proxy.Server = binder.ProxyServer;
                proxy.Port = binder.RProxyPort;
                if (!string.IsNullOrWhiteSpace(binder.ProxyUser))
                {
                    proxy.Username = binder.ProxyUser;
                    proxy.Password = GetCredentialValue(binder.ProxyPassword);
                }
            }

            server.Proxy = proxy;
            return server;

        }

        /// <summary>
        /// Builds and connects a client in one step. GetCrmException always throws, so a caller
        /// never gets back a null client.
        /// </summary>
        protected CrmClient GetCrmClientFromServer( ServerConstruct server)
        {

            CrmClient client = null;
            try
            {
                client = new DynamicsCrmClient(server);
                client.Connect();
            }
            catch (Exception ex)
            {
                GetCrmException(ex);
            }

            return client;

        }

        /// <summary>
        /// Prefers the inner exception's message when it is non-empty, otherwise the outer one, and
        /// lowercases it. For example, an outer "Request failed" with an inner "Access denied"
        /// yields "access denied".
        /// </summary>
        private void GetCrmException(Exception e)
        {
            string sError;
            if (!string.IsNullOrEmpty(e.Message))
                sError = e.Message.ToLower();
            else
                sError = string.Empty;

            if (e.InnerException != null )
            {
                if (!string.IsNullOrEmpty(e.InnerException.Message))
                    sError = e.InnerException.Message.ToLower();
            }

            throw new ActivityException( CrmErrors.CrmFailed, R.ErrorCrmFailed_f, sError);
        }

        /// <summary>
        /// Inline details build and connect a new client on every call. Any other provider looks up
        /// the session by name and casts it, and the cast throws InvalidCastException if the stored
        /// object is not a CrmClient.
        /// </summary>
        protected CrmClient GetCrmClient( ServerControlBinder binder)
        {
            return binder.Provider == ConnectionType.SpecifyConnectionDetails
                ? GetCrmClientFromServer(GetCrmServerConstruct(binder))
                : (CrmClient)GetSession(binder.SessionName);          
        }

        /// <summary>
        /// Uses the same message selection as GetCrmException and is called by the subclasses
        /// around their client calls. It always throws, so code after their catch blocks runs only
        /// on success.
        /// </summary>
        protected static void GetException(Exception e, ErrorArgs args)
        {
			string sError;
			if (!string.IsNullOrEmpty(e.Message))
				sError = e.Message.ToLower();
			else
				sError = string.Empty;

			if (e.InnerException != null)
			{
				if (!string.IsNullOrEmpty(e.InnerException.Message))
					sError = e.InnerException.Message.ToLower();
			}

			throw new ActivityException(CrmErrors.CrmFailed, R.ErrorCrmFailed_f, sError);
		}
	}
}
