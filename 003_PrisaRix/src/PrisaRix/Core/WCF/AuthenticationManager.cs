using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PrisaRix.Core.WCF
{
    /// <summary>
    /// Holds the tokens the service side inspector checks, and the instance contexts already
    /// verified.
    /// </summary>
    public class AuthenticationManager
    {
        private static readonly AuthenticationManager _singleton = new AuthenticationManager();
        private readonly ConcurrentDictionary<string, byte[]> _tokens = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<InstanceContext, bool> _instanceContexts = new ConcurrentDictionary<InstanceContext, bool>();

        public static AuthenticationManager Singleton
        {
            get { return _singleton; }
        }

        public bool IsRuning { get; private set; }

        public Task StartAsync()
        {
            return Task.Run(() => IsRuning = true);
        }

        public bool VerifyToken(string key, byte[] token)
        {
            byte[] expected;
            return key != null && token != null && _tokens.TryGetValue(key, out expected) && expected.SequenceEqual(token);
        }

        public void RemoveToken(string key)
        {
            byte[] removed;
            _tokens.TryRemove(key, out removed);
        }

        public bool InstanceContextExist(InstanceContext instanceContext)
        {
            return _instanceContexts.ContainsKey(instanceContext);
        }

        public void CacheInstanceContext(InstanceContext instanceContext)
        {
            _instanceContexts[instanceContext] = true;
        }
    }
}
