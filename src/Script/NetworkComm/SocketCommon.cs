/*
 * Frames text messages over TCP sockets for both the client and the server subclasses. Outgoing
 * strings are UTF-8 encoded with the EOL character appended. Incoming bytes are gathered per
 * connection in a TransmissionProgress until an EOL completes a message, which is raised through
 * ReceivedMessage without its terminator. Receiving is a chain: ListenForData starts an
 * asynchronous read and ReceiveCallback handles it and calls ListenForData again, so each
 * connection keeps one read outstanding until the peer closes it. The static ClientSockets list
 * and its lock are shared by every instance, and a non-null list marks a running server.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

public class SocketCommon
{
    protected Socket ServerSocket = null;
    protected char EOL = '|';

    public event Action<Socket, string> ReceivedMessage;
    protected static List<Socket> ClientSockets = null;
    protected static readonly object ClientSocketsLock = new object();

    private static bool IsServer
    {
        get
        {
            return (ClientSockets != null);
        }
    }

    protected bool Active
    {
        get
        {
            return (this.ServerSocket != null);
        }
    }

    /// <summary>
    /// Shuts down and disconnects the socket, then nulls the caller's variable; passing a field
    /// such as ServerSocket by ref is what makes Active turn false.
    /// </summary>
    protected static void CloseSocket(ref Socket socket)
    {
        if (socket.Connected)
        {
            socket.Shutdown(SocketShutdown.Both);
        }
        socket.Disconnect(false);
        socket = null;

        // Then drops every entry that is null or no longer connected, including this socket,
        // counting down so that a removal does not shift entries still to be checked.
        lock (ClientSocketsLock)
        {
            if (IsServer)
            {
                for (int i = SocketCommon.ClientSockets.Count - 1; i >= 0; i--)
                {
                    Socket temp = SocketCommon.ClientSockets[i];
                    if ((temp == null) || (temp.Connected == false))
                    {
                        SocketCommon.ClientSockets.Remove(temp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Passing the TransmissionProgress of an unfinished message keeps its buffered bytes for the
    /// next read; with none given, a fresh one starts.
    /// </summary>
    protected void ListenForData(Socket remoteSocket, TransmissionProgress transmission = null)
    {
        if (transmission == null)
        {
            transmission = new TransmissionProgress();
            transmission.RemoteSocket = remoteSocket;
        }
        remoteSocket.BeginReceive(transmission.ReceiveBuffer, 0, TransmissionProgress.BufferSize, 0,
            new AsyncCallback(this.ReceiveCallback), transmission);
    }

    protected void ReceiveCallback(IAsyncResult asyncResult)
    {
        TransmissionProgress transmission = (TransmissionProgress) asyncResult.AsyncState;
        Socket remoteSocket = transmission.RemoteSocket;
        int bytesReceived = 0;
        try
        {
            bytesReceived = remoteSocket.EndReceive(asyncResult);
        }
        catch (SocketException)
        {
            // Reset or aborted by the peer: closed like a connection the peer closed
        }

        // Zero bytes means the connection has ended, so the socket is closed and no further read
        // is started.
        if (bytesReceived == 0)
        {
            Console.WriteLine("Connection was closed: " + remoteSocket.RemoteEndPoint);
            SocketCommon.CloseSocket(ref remoteSocket);
            return;
        }

        // Each pass decodes from lastPacketStart and measures the bytes up to and including the
        // first EOL, less those already buffered. It then either completes one message or buffers
        // the rest and stops. Example with nothing buffered and 'ab|cd' received: pass one sizes
        // 3, raises 'ab' and moves to 3; pass two finds no EOL, buffers 'cd' and breaks. When 'e|'
        // then arrives, the aggregate 'cde|' sizes 4 - 2 = 2, so 'e|' is appended, 'cde' is raised
        // and lastPacketStart reaches bytesReceived.
        int lastPacketStart = 0;
        bool completePacket = false;
        while (lastPacketStart != bytesReceived)
        {
            string currentData = string.Empty;
            int currentPacketSize = 0;
            {
                byte[] aggregateReceiveBuffer = new byte[transmission.IncompletePacketBytes.Count + bytesReceived];
                Buffer.BlockCopy(transmission.IncompletePacketBytes.ToArray(), 0, aggregateReceiveBuffer, 0, transmission.IncompletePacketBytes.Count);
                Buffer.BlockCopy(transmission.ReceiveBuffer, 0, aggregateReceiveBuffer, transmission.IncompletePacketBytes.Count, bytesReceived);
                currentData = Encoding.UTF8.GetString(aggregateReceiveBuffer, lastPacketStart, aggregateReceiveBuffer.Length - lastPacketStart);
                currentPacketSize = Encoding.UTF8.GetByteCount(currentData.Substring(0, currentData.IndexOf(EOL) + 1)) - transmission.IncompletePacketBytes.Count;
                completePacket = currentData.Contains(EOL.ToString());

                // Bytes for a potentially complete packet.
                byte[] packetBytes = new byte[aggregateReceiveBuffer.Length - lastPacketStart];
                Buffer.BlockCopy(aggregateReceiveBuffer, lastPacketStart, packetBytes, 0, packetBytes.Length);

                if (completePacket)
                {
                    // Append next chunk to existing data
                    {
                        int offset = transmission.IncompletePacketBytes.Count;
                        for (int i = offset; i < offset + currentPacketSize; i++)
                        {
                            transmission.IncompletePacketBytes.Add(packetBytes[i]);
                        }
                    }

                    if (ReceivedMessage != null)
                    {
                        string message = TransmissionToString(transmission, EOL);
                        ReceivedMessage(transmission.RemoteSocket, message);
                    }
                    transmission.IncompletePacketBytes.Clear();
                    transmission.CompletePacketSize = 0;

                    lastPacketStart += currentPacketSize;
                }
                else
                {
                    for (int i = transmission.IncompletePacketBytes.Count; i < packetBytes.Length; i++)
                    {
                        transmission.IncompletePacketBytes.Add(packetBytes[i]);
                    }
                    break;
                }
            }
        }

        // A fresh TransmissionProgress follows a pass that ended on a complete message; otherwise
        // the buffered partial bytes are carried into the next read.
        if (completePacket)
        {
            this.ListenForData(remoteSocket);
        }
        else
        {
            this.ListenForData(remoteSocket, transmission);
        }
    }

    private static string TransmissionToString(TransmissionProgress transmission, char EOL)
    {
        byte[] inputBytes = transmission.IncompletePacketBytes.ToArray();
        string data = Encoding.UTF8.GetString(inputBytes, 0, inputBytes.Length);
        return data.Substring(0, data.IndexOf(EOL));
    }

    /// <summary>
    /// A disconnected target is closed, which also prunes it from ClientSockets, and nothing is
    /// sent.
    /// </summary>
    protected void SendBytesToSocket(Socket target, byte[] bytesToSend)
    {
        if (target.Connected == false)
        {
            Console.WriteLine("Target socket not connected!");
            SocketCommon.CloseSocket(ref target);
            return;
        }

        TransmissionProgress transmission = new TransmissionProgress();
        transmission.RemoteSocket = target;

        target.BeginSend( bytesToSend, 0, bytesToSend.Length, 0, new AsyncCallback(SendCallback), transmission);
    }

    public void SendString(Socket socket, string strData)
    {
        byte[] dataBytes = Encoding.UTF8.GetBytes((strData + EOL));
        SendBytesToSocket(socket, dataBytes);
    }

    private static void SendCallback(IAsyncResult asyncResult)
    {
    }
}
