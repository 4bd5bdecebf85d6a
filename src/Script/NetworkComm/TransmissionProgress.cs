/*
 * Receive state for one socket: a 1024-byte read buffer, expected packet size, and bytes gathered
 * so far.
 */
using System.Collections.Generic;
using System.Net.Sockets;

public class TransmissionProgress
{
    public const int BufferSize = 1024;

    public Socket RemoteSocket;
    public int CompletePacketSize;
    public byte[] ReceiveBuffer = new byte[BufferSize];
    public List<byte> IncompletePacketBytes = new List<byte>();
}
