/*
 * Runs a LAN text-command server through which an outside client drives the player and file
 * handling. StartServer creates the socket server, applies the end-of-line character and port from
 * the network settings, then hooks ProcessRequest to incoming messages and BroadcastLabVIEWError
 * to the Unity log. Each message is split at its first space into a command and an argument and
 * mapped to a player, file, sequence or settings request; unknown text goes to Sequencer.Resume.
 * The shared Mode, set by a "GetRunState" (Delphi) or "Settings" (LabVIEW) command, decides which
 * replies go out: Delphi replies to the asking socket, LabVIEW broadcasts to every client.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;

internal static class RemoteControl
{
    private class RemoteControlServer : SocketServer
    {
        /// <summary>
        /// Exposes the inherited EOL character so SetEOL can change it; BroadcastMessage appends it
        /// to every broadcast.
        /// </summary>
        public char LAN_EOL
        {
            get
            {
                return this.EOL;
            }

            set
            {
                this.EOL = value;
            }
        }
    }

    private enum RemoteControlMode
    {
        Default = 0,
        Delphi = 1,
        LabVIEW = 2
    }

    /// <summary>
    /// Null until StartServer and again after StopServer; Send and BroadcastMessage use it without
    /// checking, so they need a running server.
    /// </summary>
    private static RemoteControlServer SocketServer = null;
    /// <summary>
    /// In Default mode neither Delphi replies nor LabVIEW broadcasts are sent; StopServer does not
    /// reset it.
    /// </summary>
    private static RemoteControlMode Mode = RemoteControlMode.Default;
    /// <summary>
    /// Kept so later calls to BroadcastFileList list the folder named by the last "FileList"
    /// command.
    /// </summary>
    private static string LastFileListPath = string.Empty;

    public static void StartServer()
    {
        SocketServer = new RemoteControlServer();
        SetEOL(Settings<NetworkSettings>.instance.LAN_EOL);
        SocketServer.StartServer(Settings<NetworkSettings>.instance.LANPortNumber);
        SocketServer.ReceivedMessage += ProcessRequest;
        // Log messages from any thread reach this handler until StopServer removes it.
        Application.logMessageReceivedThreaded += BroadcastLabVIEWError;
    }

    public static void SetEOL(char eol)
    {
        if (SocketServer != null)
        {
            SocketServer.LAN_EOL = eol;
        }
    }

    public static void StopServer()
    {
        // Unhooked before the null check, so the log handler is removed even if no server exists.
        Application.logMessageReceivedThreaded -= BroadcastLabVIEWError;

        if (SocketServer == null)
        {
            return;
        }

        SocketServer.StopServer();
        SocketServer = null;
    }

    private static void ProcessRequest(Socket socket, string message)
    {
        // Only the first space splits: "FileLoad my seq" gives command "FileLoad" and argument "my
        // seq"; "Start" has no space, so the command is the whole message and the argument is
        // empty.
        int split = message.IndexOf(' ');
        bool augmented = (split >= 0);
        string command = augmented ? message.Substring(0, split) : message;
        string augmentation = augmented ? message.Substring(split + 1) : string.Empty;

        // do not respond to aknowlegements; prevents the server from
        // flooding clients with every single acknowledgement
        if (message.ToLower() == "ack")
        {
            return;
        }

        // Command names match case-sensitively, unlike the "ack" check above.
        switch (command)
        {
            case "GetRunState":
                // this request comes first, so we can assume a Delphi client connection
                Mode = RemoteControlMode.Delphi;

                DelphiAcknowledge(socket);

                // Replies "Complete:2" while any playing state is active and "Complete:0"
                // otherwise.
                switch (Sequencer.state)
                {
                    case Sequencer.State.PLAYING:           // compliance, in case user skipped Slide Run->Pause sequence
                    case Sequencer.State.PLAYING_CAL_TEST:  // same as above, mostly here for compliance/good measure
                    case Sequencer.State.PLAYING_CAL_SPECIAL:
                        DelphiComplete(socket, 2);
                        break;

                    default:
                        DelphiComplete(socket, 0);
                        break;
                }
                break;

            case "Start":
                // ACK is sent before the request and Complete after it, so Complete only means the
                // request was sent.
                DelphiAcknowledge(socket);
                PlayerRequest.PlayerPlay();
                DelphiComplete(socket);
                break;

            case "Stop":
                DelphiAcknowledge(socket);
                PlayerRequest.PlayerStop();
                DelphiComplete(socket);
                break;

            case "Pause":
                DelphiAcknowledge(socket);
                PlayerRequest.PlayerPause();
                DelphiComplete(socket);
                break;

            case "Settings":
                // this request occurs after handshake, it is a LabVIEW only-request
                Mode = RemoteControlMode.LabVIEW;
                SystemRequest.SystemGetSettings();
                break;

            case "FileList":
                LastFileListPath = augmentation;
                BroadcastFileList();
                break;

            case "FileLoad":
                // An empty argument starts a new sequence instead of opening a file.
                if (augmentation.Length == 0)
                {
                    SequenceRequest.SequenceNew();
                }
                else
                {
                    FileRequest.FileOpen(augmentation);
                }
                break;

            default:
                // Any other text, argument included, is passed whole to Sequencer.Resume.
                DelphiAcknowledge(socket);
                Sequencer.Resume(message);
                break;
        }
    }

    /// <summary>
    /// Sends nothing outside Delphi mode, and adds no end-of-line character, unlike
    /// BroadcastMessage.
    /// </summary>
    private static void DelphiSend(Socket socket, string message)
    {
        if (Mode != RemoteControlMode.Delphi)
        {
            return;
        }

        Send(socket, message);
    }

    private static void DelphiAcknowledge(Socket socket)
    {
        DelphiSend(socket, "ACK");
    }

    private static void DelphiComplete(Socket socket, int number = -1)
    {
        // The default -1 sends plain "Complete:"; 0 sends "Complete:0".
        DelphiSend(socket, "Complete:" + (number == -1 ? string.Empty : number.ToString()));
    }

    private static void LabVIEWBroadcastMessage(string message)
    {
        if (Mode != RemoteControlMode.LabVIEW)
        {
            return;
        }

        BroadcastMessage(message);
    }

    public static void BroadcastLabVIEWData()
    {
        LabVIEWBroadcastMessage("LabVIEWData: " + JsonConvert.SerializeObject(LabVIEWData.Instance));
    }

    public static void BroadcastFileList()
    {
        LabVIEWBroadcastMessage("FileList: " + JsonConvert.SerializeObject(FileRequest.FileList(LastFileListPath), Formatting.Indented));
    }

    /// <summary>
    /// Only plain Log messages are dropped; warnings, errors, asserts and exceptions go out as
    /// "Error: " plus the message.
    /// </summary>
    private static void BroadcastLabVIEWError(string condition, string stackTrace, LogType type)
    {
        // do not associate info messages with the event log in LabVIEW
        if (type == LogType.Log)
        {
            return;
        }

        LabVIEWBroadcastMessage("Error: " + condition);
    }

    public static void Send(Socket socket, string message)
    {
        SocketServer.SendString(socket, message);
    }

    public static void Send(string address, string message)
    {
        SocketServer.SendString(address, message);
    }

    public static void BroadcastMessage(string message)
    {
        // The end-of-line character is appended here, whereas Send writes the text as given.
        SocketServer.BroadcastString(message + SocketServer.LAN_EOL);
    }
}
