using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace PrisaRix.Core.WCF
{
    internal class ClientInspector : System.ServiceModel.Dispatcher.IClientMessageInspector
    {

        /// <summary>
        /// Channels that have already sent their token, each session once. A channel is added
        /// only after its first request, so later requests go out without token headers. The
        /// table is thread-safe, compares references and drops a channel once it is collected.
        /// </summary>
        static readonly ConditionalWeakTable<IClientChannel, object> sentChannels = new ConditionalWeakTable<IClientChannel, object>();

        /// <summary>
        /// unique identifier of process
        /// </summary>
        internal static readonly string AppId = Guid.NewGuid().ToString();

        /// <summary>
        /// dictionary of APIs and tokens
        /// </summary>
        internal static readonly ConcurrentDictionary<string, byte[]> ApiTokens = new ConcurrentDictionary<string, byte[]>();

        System.Uri uri;

        System.ServiceModel.Dispatcher.ClientRuntime instance;

        public ClientInspector(System.Uri uri,ClientRuntime instance)
        {
            this.uri = uri;
            this.instance = instance;
        }


        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply,
            object correlationState)
        {

        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request,
            System.ServiceModel.IClientChannel channel)
        {
            // Only the first request through a channel carries the token. This matches the
            // service, which verifies once per instance context and then removes the token.
            object sent;
            if (!sentChannels.TryGetValue(channel, out sent))
            {
                AttachToken(ref request);
                // Added only after AttachToken returns, so if the lookup throws, the next request
                // through this channel tries again.
                sentChannels.GetValue(channel, c => null);
            }
            
            return null;
        }


        private void AttachToken(ref Message message)
        {

            // A request that already has either header is left unchanged, so token headers are
            // never added twice.
            if (message.Headers.Any(h =>
                h.Name == AuthenticationRequiredAttribute.HEADER_TOKEN_Key ||
                h.Name == AuthenticationRequiredAttribute.HEADER_TOKEN_VALUE))
            {
                //already has a token
                return;
            }



            // The key is AppId followed directly by uri.AbsoluteUri, with no separator. If
            // ApiTokens lacks this key, the indexer throws KeyNotFoundException and the call
            // fails.
            string key = AppId + uri.AbsoluteUri;

            byte[] token = ApiTokens[key];

            var keyHeader = MessageHeader.CreateHeader(AuthenticationRequiredAttribute.HEADER_TOKEN_Key, AuthenticationRequiredAttribute.HEADER_NS, key);
            var valueHeader = MessageHeader.CreateHeader(AuthenticationRequiredAttribute.HEADER_TOKEN_VALUE, AuthenticationRequiredAttribute.HEADER_NS, token);

            message.Headers.Add(keyHeader);
            message.Headers.Add(valueHeader);

        }
        
    }

}
