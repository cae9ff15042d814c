// Stand-in for the game engine's networking layer (UnityEngine.Networking): whether this host is
// the server, network identities and destroying an object for every peer.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// True while the host is the server.
        /// </summary>
        public static bool active { get; set; }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public sealed class NetworkIdentity : MonoBehaviour { }
}
