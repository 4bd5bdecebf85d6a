using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Defines a custom UnityEvent that takes a NetworkEvent object as a paramater.
/// </summary>
/// 
/// <remarks>
/// Usage:
/// 
/// [SerializeField]
/// NetworkPacketEvent someEvent = new NetworkPacketEvent();
/// someEvent.AddListener(MyNetworkPacketEventHandler)
/// someEvent.Invoke(item);
/// 
/// myNetworkPacketEventHandler(NetworkPacket message) {
///     // Do something with message
/// }
/// </remarks>
[System.Serializable]
public class NetworkPacketEvent : UnityEvent<NetworkPacket> { }

[System.Serializable]
public class NetworkPacketStringEvent : UnityEvent<NetworkPacket, string> { }
