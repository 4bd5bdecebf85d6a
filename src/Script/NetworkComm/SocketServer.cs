/*
 * Listens for TCP connections on a port from any local address. Each accepted connection is added
 * to the shared ClientSockets list and gets its receive chain from SocketCommon. StartServer
 * creates the list and the first accept, and each accept callback re-arms the next one. StopServer
 * closes the listener, shuts down every client and discards the list. Sending targets one client
 * by IP address or all clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class SocketServer : SocketCommon
{
    public void StartServer(int port)
    {
        if (this.Active)
        {
            Console.WriteLine("Socket Already Started!");
            return;
        }

        this.ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        this.ServerSocket.Bind(new IPEndPoint(IPAddress.Any, port));
        this.ServerSocket.Listen(10);

        // A non-null list is what makes CloseSocket treat this process as a server and prune
        // disconnected entries.
        SocketCommon.ClientSockets = new List<Socket>();

        this.ServerSocket.BeginAccept(new AsyncCallback(this.AcceptConnectionCallback), this.ServerSocket);

        Console.WriteLine("Socket Server Started!");
    }

    private void AcceptConnectionCallback(IAsyncResult asyncResult)
    {
        Socket remoteSocket;
        lock (ClientSocketsLock)
        {
            // Stopped, or started again with another socket, since this accept began
            if (!this.Active || asyncResult.AsyncState != this.ServerSocket)
            {
                return;
            }

            Console.WriteLine("Accepting Connection");

            Socket listener = (Socket)asyncResult.AsyncState;
            remoteSocket = listener.EndAccept(asyncResult);

            // The next accept is begun before this connection is stored, so further clients can be
            // accepted while this one is set up.
            this.ServerSocket.BeginAccept(new AsyncCallback(this.AcceptConnectionCallback), this.ServerSocket);

            SocketCommon.ClientSockets.Add(remoteSocket);
        }

        this.ListenForData(remoteSocket);
    }

    public void StopServer()
    {
        if (!this.Active)
        {
            Console.WriteLine("Server Not Started!");
            return;
        }

        Console.WriteLine("Stopping Socket Server...");
        // Monitor locks are re-entrant, so CloseSocket taking the same lock inside this block does
        // not block.
        lock (ClientSocketsLock)
        {
            // The listener is kept in a local because CloseSocket nulls the field it is given.
            Socket listener = this.ServerSocket;
            CloseSocket(ref this.ServerSocket);
            listener.Close();
            // Each connection ends; its pending receive then closes it
            SocketCommon.ClientSockets.ForEach(clientSocket =>
            {
                try
                {
                    clientSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                    // Already reset by the peer
                }
            });
            SocketCommon.ClientSockets.Clear();
            SocketCommon.ClientSockets = null;
        }
        Console.WriteLine("Socket Server Stopped.");
    }

    public void SendString(string address, string strData)
    {
        lock (ClientSocketsLock)
        {
            // Only the IP address is compared, not the port, so with several connections from one
            // host only the first one listed receives the message.
            foreach (Socket remoteSocket in SocketCommon.ClientSockets)
            {
                if ((((IPEndPoint)remoteSocket.RemoteEndPoint).Address).ToString() == address)
                {
                    SendString(remoteSocket, strData);
                    break;
                }
            }
        }
    }

    public void BroadcastString(string strData)
    {
        this.BroadcastBytes( Encoding.UTF8.GetBytes(strData) );
    }

    public void BroadcastBytes(byte[] data)
    {
        lock (ClientSocketsLock)
        {
            // Counts down because SendBytesToSocket closes a disconnected client, and CloseSocket
            // then removes entries from this same list under the re-entrant lock.
            for (int i = SocketCommon.ClientSockets.Count - 1; i >= 0; i--)
            {
                this.SendBytesToSocket(SocketCommon.ClientSockets[i], data );
            }
        }
    }
}
