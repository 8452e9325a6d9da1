/*
 * Marks a service contract so that WCF adds a message inspector on each side of its endpoints. The
 * client inspector attaches token headers to outgoing requests, and the service inspector checks
 * them on incoming ones. Both sides share the header names and namespace declared here.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Use for define what endpoint need verification
    /// </summary>
    /// <example>
    /// [AuthenticationRequired]
    /// public interface IAPI
    /// {
    /// }
    /// </example>
    public class AuthenticationRequiredAttribute : System.Attribute, IContractBehavior
    {

        /// <summary>
        /// Both inspectors find headers by these names, and both use HEADER_NS as the namespace, so
        /// changing a value on one side alone breaks verification.
        /// </summary>
        internal static readonly string HEADER_TOKEN_Key = "token-key";
        internal static readonly string HEADER_TOKEN_VALUE = "token-value";
        internal static readonly string HEADER_NS = "token-ns";


        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }



        /// <summary>
        /// Client call this API
        /// </summary>
        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {

            // The inspector keeps the endpoint URI and builds the token key as the process id
            // followed by the URI's absolute form.
            clientRuntime.MessageInspectors.Add(new ClientInspector(endpoint.Address.Uri, clientRuntime));
        }


        /// <summary>
        /// Server handles a call from client
        /// Mainly implemention
        /// </summary>
        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.MessageInspectors.Add(new ServiceSideInspector(endpoint.Address.Uri));
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }
    }


}
