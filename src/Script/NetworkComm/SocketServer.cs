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

        SocketCommon.ClientSockets = new List<Socket>();

        this.ServerSocket.BeginAccept(new AsyncCallback(this.AcceptConnectionCallback), this.ServerSocket);

        Console.WriteLine("Socket Server Started!");
    }

    private void AcceptConnectionCallback(IAsyncResult asyncResult)
    {
        if (!this.Active)
        {
            return;
        }

        Console.WriteLine("Accepting Connection");

        Socket listener = (Socket)asyncResult.AsyncState;
        Socket remoteSocket = listener.EndAccept(asyncResult);

        this.ServerSocket.BeginAccept(new AsyncCallback(this.AcceptConnectionCallback), this.ServerSocket);

        lock (ClientSocketsLock)
        {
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
        CloseSocket(ref this.ServerSocket);
        lock (ClientSocketsLock)
        {
            SocketCommon.ClientSockets.ForEach(clientSocket => clientSocket.Close());
            SocketCommon.ClientSockets.Clear();
            SocketCommon.ClientSockets = null;
        }
        Console.WriteLine("Socket Server Stopped.");
    }

    public void SendString(string address, string strData)
    {
        lock (ClientSocketsLock)
        {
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
            for (int i = SocketCommon.ClientSockets.Count - 1; i >= 0; i--)
            {
                this.SendBytesToSocket(SocketCommon.ClientSockets[i], data );
            }
        }
    }
}
