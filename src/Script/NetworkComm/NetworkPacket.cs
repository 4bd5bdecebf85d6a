using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.Events;

public class NetworkPacket
{
    /// <summary>
    /// The type of this network packet.
    /// Packet types are grouped together: e.g., all client player
    /// control request packet types are in the same bitwise group.
    /// </summary>
    /// 
    /// <remarks>
    /// When creating new message types, the convention is to keep values
    /// spaced out such that 0xFF00 bits do not change within the message
    /// type where possible. This allows those higher bits to be used
    /// together with a message group mask for routing functions within
    /// the server (e.g., with message group NetworkPacket::FILE_MSGGROUP [0x0200]
    /// and the MsgType::MASK [0xFF00], we can mask any file message coming
    /// in to the server & route accordingly).
    /// 
    /// On the client side, we don't do this relatively cheap-to-perform
    /// masking since there are order-of-magnitudes fewer messages coming
    /// from the server than those coming out from clients.
    /// 
    /// Generally, using a switch statement to organize process logic based
    /// on message type is preferred [for reasons of clarity] over bitwise
    /// masking on the client side. See ClientSocket::handleData.
    /// </remarks>
    public enum MsgType {
        NULL                          = 0x0000,
        SERVER_INFO                   = 0x0001,

        // Player Control = 0x0100 (see: MsgGroup)
        PLAYER_PLAY                   = 0x0100,
        PLAYER_STOP                   = 0x0101,
        PLAYER_PAUSE                  = 0x0102,
        PLAYER_OUTPUT_ENABLE          = 0x0103,
        PLAYER_SYSTEM_CALIBRATION_TEST = 0x0104,
        PLAYER_SEGMENT_CALIBRATION_TEST = 0x0105,
        PLAYER_STATE_CHANGE           = 0x0106,

        // File = 0x0200 (see: MsgGroup)
        FILE_LIST                     = 0x0200,
        FILE_MSGGROUP                 = 0x0200,
        FILE_SAVE                     = 0x0201,
        FILE_SAVE_AS                  = 0x0202,
        FILE_OPEN                     = 0x0203,
        FILE_NEW_FOLDER               = 0x0204,
        FILE_MOVE_DIRECTORY           = 0x0205,
        FILE_MOVE_FILE                = 0x0206,
        FILE_COPY_DIRECTORY           = 0x0207,
        FILE_COPY_FILE                = 0x0208,
        FILE_DELETE                   = 0x0209,
        FILE_UNMOUNT                  = 0x020A,
        FILE_MOUNT_NETWORK            = 0x020B,

        // Sequence = 0x0300 (see: MsgGroup)
        SEQUENCE_NEW                  = 0x0300,
        SEQUENCE_ADD_SEGMENT          = 0x0301,
        SEQUENCE_INSERT_SEGMENTS      = 0x0302,
        SEQUENCE_DELETE_SEGMENTS      = 0x0303,
        SEQUENCE_MOVE_SEGMENTS        = 0x0304,
        SEQUENCE_SET_PROPERTY         = 0x0305,
        SEQUENCE_UPDATE_REPORTING_DATA = 0x0306,
        SEQUENCE_GENERATE_REPORT      = 0x0307,

        // Device = 0x0400
        DEVICE_INFO                   = 0x0400,

        // Settings = 0x0500
        SETTINGS                      = 0x0500,

        // Client Setup = 0x0600
        CLIENT_REFRESH                = 0x0600,

        MASK                          = 0xFF00
    };

    /// <summary>
    /// Provides a way to group a set of response message types
    /// together by masking a response [or request] message type.
    /// </summary>
    /// 
    /// <param name="type">The response [or request] message type to mask.</param>
    static public int MsgGroup(MsgType type)
    {
        return (int)MsgType.MASK & (int)type;
    }

    public MsgType Type;
    public string ClientID;
    public object Data;

    [JsonConstructor]
    public NetworkPacket(MsgType type, string clientID, object data)
    {
        Type = type;
        ClientID = clientID;
        Data = data;
    }

    public NetworkPacket(NetworkPacket source) : this(source.Type, source.ClientID, source.Data) { }

    /// <summary>
    /// Serializes this NetworkPacket into JSON-formatted data suitable
    /// for sending to a server.
    /// </summary>
    /// 
    /// <returns>A string containing the JSON representation
    /// of this packet</returns>
    public string serialize()
    {
        return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Static function that deserializes a network packet received from a
    /// server. The data is assumed to be in a valid JSON-format.
    /// </summary>
    /// <param name="data">The string to parse.</param>
    /// <returns>A C# NetworkPacket object of the parsed packet.</returns>
    static public NetworkPacket deserialize(string data)
    {
        /*
         * An exception can be thrown in a JSON string when this is called
         * programmatically outside of the UI thread. To protect against
         * this, encapsulate receiving and then dispatching messages to
         * be processed in Update.
         *
         * http://forum.unity3d.com/threads/no-getparent-transform-could-not-be-found-luauserdata-get.337350/
         */
        NetworkPacket packet = null;

        try {
            packet = JsonConvert.DeserializeObject<NetworkPacket>(data);
        } catch (Exception error) {
            Debug.LogException(error);
        }

        return packet;
    }
}
