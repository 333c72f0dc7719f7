// Stand-in for the host's key store / security module behind BaseAlgo.HsmCall: keys held by handle,
// put there by the host or a test, and random bytes. Not the host's key store.
using System.Security.Cryptography;
using DataIO.Viper.DriverInterface.Driver;

namespace HostStubs
{
    public class KeyStore : IKeyStore
    {
        private readonly Dictionary<string, byte[]> _keys = new();

        public void Put(string handle, byte[] key) => _keys[handle] = key;

        public byte[] getDataObject(string handle) => _keys[handle];

        public byte[] GetRandom(int count) => RandomNumberGenerator.GetBytes(count);
    }
}
