// LAN remote control on the instrument (Delphi and LabVIEW clients), the NetBIOS name, SocketCommon's message framing.
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[Collection("NetBIOS")] // a 3110 with a host name holds UDP 137, as SettingsTests' does: never at once
public class RemoteControlTests
{
    // On a 3110 whose LAN port was set in the settings and that was restarted, as the settings ask, with a client connected
    static void OnInstrument(System.Action<PlayerProcess, NetworkStream> test)
    {
        // The first process only stores the LAN port: it saves the setting and exits, and the
        // second process starts on the same data folder, so the port it listens on comes from the
        // saved settings.
        using (var setup = new PlayerProcess(true))
        {
            // A port picked for this run is written into the settings and is then the one the
            // client dials.
            int port = PlayerProcess.FreePort();
            setup.Send("set SettingsWindow.txtLANComPort " + port, "call SettingsWindow SaveSettings");
            setup.Finish();
            using (var player = new PlayerProcess(true, setup.DataDir))
            using (var client = new TcpClient())
            {
                // A connection made before the server logs its start could be refused, so the
                // client waits for that line first.
                Assert.True(player.WaitFor("Socket Server Started!"));
                client.Connect(IPAddress.Loopback, port);
                // With a 10 s read timeout, an answer that never comes makes the read throw and
                // fails the test instead of hanging it.
                client.GetStream().ReadTimeout = 10000;
                test(player, client.GetStream());
            }
        }
    }

    static void Write(Stream stream, string text)
    {
        // No EOL is added here, so callers put the '|' or the configured EOL into the text
        // themselves.
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void DelphiClientGetsTheRunStateStartsPlaybackAndContinuesALanTrigger()
    {
        OnInstrument((player, lan) =>
        {
            // Before anything plays the run state reads Complete:0. The whole answer is compared,
            // so it must be exactly the ACK and the state, each ended by the EOL '|'.
            Assert.Equal("ACK|Complete:0|", PlayerProcess.Ask(lan, "GetRunState|", "|Complete:0|"));

            // a LAN trigger waiting for "GO*", then a sine
            player.Send("call SequenceRequest SequenceAddSegment 6 0", "call SequenceRequest SequenceAddSegment 0 1",
                "set SegmentPill[0].Toggle true", "call SegmentPill[0] onClick",
                "set trigger_type.PropDropdown lan", "set trigger_lan_string.InputField GO (1)*", "show SegmentPillContainer");
            Assert.True(player.WaitFor("2. Sine"));
            // Start is acknowledged with an empty Complete value, and playback is then confirmed
            // from the player's own log.
            Assert.Equal("ACK|Complete:|", PlayerProcess.Ask(lan, "Start|", "|Complete:|"));
            Assert.True(player.WaitFor("State Changed: PLAYING"));
            // "ack" gets no answer
            Assert.Equal("ACK|Complete:2|", PlayerProcess.Ask(lan, "ack|GetRunState|", "|Complete:2|"));

            // the generator plays the trigger: other messages are acknowledged and resume it when they match
            player.Send("set Serial.Reply {\"TYPE\":\"OK\",\"VALUE\":\"0\",\"LOOP_ID\":\"\"}");
            // After the generator's OK reply the test waits for trigger_lan_output_address in the
            // log before sending messages, so they reach the program while it waits at the LAN
            // trigger.
            Assert.True(player.WaitFor("trigger_lan_output_address"));
            // "Hello" does not fit the pattern "GO (1)*", so it is only acknowledged and logged as
            // unmatched.
            Assert.Equal("ACK|", PlayerProcess.Ask(lan, "Hello|", "ACK|"));
            Assert.True(player.WaitFor("Could not match 'Hello'"));
            // This is checked once the unmatched message has been logged, so the trigger has not
            // fired at that point.
            Assert.DoesNotContain("PLAYING: Triggering", player.Output);
            // "GO (1) now" fits "GO (1)*": the text before the '*' matches as written, the '*'
            // takes " now", and the trigger goes on.
            Assert.Equal("ACK|", PlayerProcess.Ask(lan, "GO (1) now|", "ACK|"));
            Assert.True(player.WaitFor("PLAYING: Triggering"));
        });
    }

    [Fact]
    public void LabVIEWClientListsLoadsAndHearsDataAndErrors()
    {
        OnInstrument((player, lan) =>
        {
            string docs = System.IO.Path.Combine(player.DataDir, "Standards Waveform Generator");
            // One sine is saved as seq1.swg in the documents folder and a new sequence is then
            // started; the plain FileLoad below expects an empty Sequence.
            player.Send("call SequenceRequest SequenceAddSegment 0 0", "call FileRequest FileSaveAs \"" + docs + "/seq1.swg\"",
                "call SequenceRequest SequenceNew", "show SegmentPillContainer");
            // Waiting for the echo of the last command makes sure the file has been saved before
            // the client lists the folder.
            Assert.True(player.WaitFor("> show SegmentPillContainer"));

            // This is written without a read. If it drew any answer, that answer would come before
            // the FileList reply and the StartsWith check below would fail.
            Write(lan, "Settings|");
            // The listing is a JSON object closed by "}" and the EOL, so reading stops there.
            string list = PlayerProcess.Ask(lan, "FileList " + docs + "|", "}|");
            Assert.StartsWith("FileList: {", list);
            Assert.Contains("\"seq1.swg\"", list);
            // The Test Reports folder is listed along with the file.
            Assert.Contains("\"Test Reports\"", list);

            // Loading a file answers with LabVIEWData, a JSON object whose last value is a quoted
            // string, hence the "\"}|" ending.
            string data = PlayerProcess.Ask(lan, "FileLoad " + docs + "/seq1.swg|", "\"}|");
            Assert.StartsWith("LabVIEWData: {", data);
            Assert.Contains("seq1\"", data);
            Assert.Contains("\"Sequence\":\"\"", PlayerProcess.Ask(lan, "FileLoad|", "\"}|"));

            // A missing file gives one Error message, read up to the first EOL.
            Assert.StartsWith("Error: Cannot load " + docs + "/none.swg", PlayerProcess.Ask(lan, "FileLoad " + docs + "/none.swg|", "|"));

            // no folder: an error, and the program goes on
            Assert.StartsWith("Error: Cannot list : no such folder|", PlayerProcess.Ask(lan, "FileList|", "FileList: null|"));
            // After the errors the connection still answers as it did at the start.
            Assert.Equal("ACK|Complete:0|", PlayerProcess.Ask(lan, "GetRunState|", "|Complete:0|"));
        });
    }

    [Fact]
    public void NetBiosQueryForTheHostNameIsAnsweredWithThisMachinesAddress()
    {
        using (var player = new PlayerProcess(true))
        using (var udp = new UdpClient())
        {
            // The host name is given in lower case, and the query below asks for it in upper case
            // and is still answered.
            player.Send("set SettingsWindow.txtHostname swg-bench", "call SettingsWindow SaveSettings");
            // The settings dialog appears once the save is done, so queries are sent only after
            // it.
            Assert.True(player.WaitFor("Dialog: SettingsWindow"));
            udp.Client.ReceiveTimeout = 1000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] answer = null;
            // The responder may not be listening yet, so the query is sent up to five times, each
            // send waiting one second for an answer.
            for (int i = 0; i < 5 && answer == null; i++)
            {
                udp.Send(PlayerProcess.NetBiosQuery("SWG-BENCH"), new IPEndPoint(IPAddress.Loopback, 137));
                try { answer = udp.Receive(ref from); } catch (SocketException) { }
            }

            Assert.NotNull(answer);
            // The first eight bytes must equal the fixed header the test expects, and the last
            // four bytes hold the IPv4 address given in the answer.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x85, 0x00, 0, 0, 0, 1 }, answer.Take(8));
            var address = new IPAddress(answer.TakeLast(4).ToArray());
            // That address must belong to one of this machine's network interfaces.
            Assert.Contains(address, System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address));

            udp.Send(PlayerProcess.NetBiosQuery("OTHER"), new IPEndPoint(IPAddress.Loopback, 137));
            // A name other than the host name gets no answer, so the receive runs into its
            // one-second timeout.
            Assert.Throws<SocketException>(() => udp.Receive(ref from));
        }
    }

    [Fact]
    public void SocketServerFramesMessagesByTheEolAcrossReads()
    {
        // The event may fire on a server thread, and the blocking collection hands each message to
        // the test thread in order.
        var received = new BlockingCollection<string>();
        var server = new SocketServer();
        server.ReceivedMessage += (socket, message) => received.Add(message);
        int port = PlayerProcess.FreePort();
        server.StartServer(port);
        using (var client = new TcpClient("127.0.0.1", port))
        {
            // one message split across two reads, then the rest of one and the start of the next, then two in one read,
            // then UTF-8 with a character split across two reads, another client resetting its connection in between
            var chunks = new[] { "GetRun", "State|Sta", "rt|", "Pause|Stop|", "Grüße|Gr" }.Select(Encoding.UTF8.GetBytes)
                .Concat(new[] { new byte[] { 0xC3 }, new byte[] { 0xBC, (byte)'n', (byte)'|' } });
            // The first chunks trace as "GetRun" + "State|Sta": "GetRunState" is framed and "Sta"
            // waits for "rt|" to make "Start". The last two byte arrays are the two UTF-8 bytes of
            // the ü in "Grün", which must be joined before decoding.
            foreach (var chunk in chunks)
            {
                client.GetStream().Write(chunk);
                // The pause lets each chunk arrive as its own read instead of merging with the
                // next one.
                Thread.Sleep(200);
                // A second client connects and closes with a zero linger, which resets its
                // connection. The framing of the first client must not be disturbed by this.
                using (var reset = new TcpClient("127.0.0.1", port))
                    reset.LingerState = new LingerOption(true, 0);
            }
            foreach (var expected in new[] { "GetRunState", "Start", "Pause", "Stop", "Grüße", "Grün" })
            {
                // Each message must arrive within five seconds, in the order it was sent.
                Assert.True(received.TryTake(out var message, 5000));
                Assert.Equal(expected, message);
            }

            // stopping closes the connections; the server starts again on its port
            server.StopServer();
            client.GetStream().ReadTimeout = 5000;
            int read = -1;
            var error = Record.Exception(() => read = client.GetStream().Read(new byte[1]));
            // After the stop, the read either sees the end of the stream (0 bytes) or a reset,
            // which NetworkStream reports as an IOException wrapping a SocketException.
            Assert.True(read == 0 || (error?.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset, error?.ToString());
            // The same SocketServer object and the same port are used again.
            server.StartServer(port);
            using (var again = new TcpClient("127.0.0.1", port))
            {
                Write(again.GetStream(), "Again|");
                Assert.True(received.TryTake(out var message, 5000));
                Assert.Equal("Again", message);
            }
            server.StopServer();
        }
    }

    [Fact]
    public void SocketClientThatCouldNotConnectStartsAgain()
    {
        int port = PlayerProcess.FreePort();
        var client = new SocketClient();
        // With nothing listening, the connection attempt throws.
        Assert.Throws<SocketException>(() => client.StartClient("127.0.0.1", port));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            // The same client object is started again, now that a listener exists.
            client.StartClient("127.0.0.1", port);
            Thread.Sleep(200);
            // Pending is true once the client's connection is queued on the listener.
            Assert.True(listener.Pending());
            client.StopClient();
        }
        finally
        {
            // The listener is stopped even when an assertion fails, which frees the port.
            listener.Stop();
        }
    }
}
