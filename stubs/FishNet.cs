// Stand-in for FishNet, the game's network library: a NetworkBehaviour knows whether this client owns it, and
// the host sets that. The other namespaces that the plugin imports hold one type each and nothing more.
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
    }
}

namespace FishNet.Transporting
{
    public enum Channel
    {
        Reliable,
        Unreliable
    }
}
