/*
 * Checks requests on the service side. The first request seen for an instance context must carry
 * key and value headers that the authentication manager accepts. After that the context is cached,
 * so later requests on it skip the check. A failed check throws an exception, which rejects the
 * call.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace PrisaRix.Core.WCF
{
    internal class ServiceSideInspector : IDispatchMessageInspector
    {
        private System.Uri uri;

        public ServiceSideInspector()
        {
            
        }


        public ServiceSideInspector(System.Uri uri )
        {
            this.uri = uri;
        }


        public object AfterReceiveRequest(ref Message request,
           IClientChannel channel,
           InstanceContext instanceContext)
        {
            // The context is cached only after VerifyToken returns. If verification throws, the
            // context stays uncached and the next request on it is checked again.
            if (!InstanceContextExist(instanceContext))
            {
                VerifyToken(request);
                CacheInstanceContext(instanceContext);
            }




            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {

        }

        private static void VerifyToken(Message message)
        {
            // Only the key header is tested here. If the value header is missing, GetHeader throws
            // a MessageHeaderException instead.
            if (!message.Headers.Any(
                h => h.Name == AuthenticationRequiredAttribute.HEADER_TOKEN_Key &&
                h.Namespace == AuthenticationRequiredAttribute.HEADER_NS))
            {
                throw new ArgumentNullException("API was called by an untrust application");
            }

            string key = message.Headers.GetHeader<string>(AuthenticationRequiredAttribute.HEADER_TOKEN_Key, AuthenticationRequiredAttribute.HEADER_NS);
            byte[] value = message.Headers.GetHeader<byte[]>(AuthenticationRequiredAttribute.HEADER_TOKEN_VALUE, AuthenticationRequiredAttribute.HEADER_NS);


            if (!AuthenticationManager.Singleton.VerifyToken(key, value))
            {
                throw new ArgumentNullException("API was called by an untrust application");
            }

            // This runs only after the check passes. The client sends its token once per channel,
            // so the token is not needed again.
            AuthenticationManager.Singleton.RemoveToken(key);

        }

        private static bool InstanceContextExist(InstanceContext instanceContext)
        {
            return AuthenticationManager.Singleton.InstanceContextExist(instanceContext);
        }

        private void CacheInstanceContext(InstanceContext instanceContext)
        {
            AuthenticationManager.Singleton.CacheInstanceContext(instanceContext);
        }
    }
}
