/*
 * Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which is not here. There is no
 * network: a host session started on NetworkManager marks this machine as both server and client,
 * and the host marks which player object is this machine's own.
 */
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }

        private void Awake() => Singleton = this;

        public void StartHost() => IsServer = IsClient = true;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// True for the player object that belongs to this machine; the host sets it on spawn.
        /// </summary>
        public bool IsLocalPlayer { get; set; }
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) => Value = value;

        public T Value { get; set; }
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}
