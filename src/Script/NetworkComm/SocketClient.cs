/*
 * Connects to a TCP server as a client and reuses the receive and send machinery of SocketCommon.
 * The single connection is kept in ServerSocket, so Active reports whether the client is running,
 * and messages arrive through the inherited ReceivedMessage event.
 */
using System;
using System.Net.Sockets;

public class SocketClient : SocketCommon
{
    public void StartClient(string ipAddress, int port)
    {
        if (this.Active)
        {
            Console.WriteLine("Socket Already Started!");
            return;
        }

        this.ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            this.ServerSocket.Connect(ipAddress, port);
        }
        catch
        {
            // Unreachable: not started
            this.ServerSocket.Close();
            // Clearing the field keeps Active false, so StartClient can be called again after the
            // rethrown failure.
            this.ServerSocket = null;
            throw;
        }

        Console.WriteLine("Connected to Server Socket: " + this.ServerSocket.RemoteEndPoint.ToString());

        this.ListenForData(this.ServerSocket);
    }

    public void StopClient()
    {
        if (!this.Active)
        {
            Console.WriteLine("Client Not Started!");
            return;
        }

        Console.WriteLine("Stopping Socket Client...");
        CloseSocket(ref this.ServerSocket);
        Console.WriteLine("Socket Client Stopped.");
    }

    public void SendString(string message)
    {
        this.SendString(ServerSocket, message);
    }
}
