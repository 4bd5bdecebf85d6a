// Test harness: runs the Player (Unity's player running the main scene) as a process with a fresh --data
// folder, writes typed commands to it and collects what it prints and its exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

public sealed class PlayerProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    readonly bool ownData;

    public string DataDir { get; }

    public PlayerProcess(bool on3110 = false, string dataDir = null)
    {
        // Only a folder this class created is deleted in Dispose; a folder passed in is left for
        // its owner, so a second player can reuse it.
        ownData = dataDir == null;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("swg-test-").FullName;
        // A 3110 listens for LAN remote control on the port in its settings (5050 by default): players run in
        // parallel, so each new 3110 gets a free port saved in its settings, as a user would have set it
        var prefs = System.IO.Path.Combine(DataDir, "PlayerPrefs.json");
        // An existing PlayerPrefs.json, as in a reused folder, is kept with the port it already
        // saved.
        if (on3110 && !File.Exists(prefs))
            File.WriteAllText(prefs, "{\"NetworkSettings\":\"{\\\"LANPortNumber\\\":" + FreePort() + "}\"}");
        var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        if (on3110) start.ArgumentList.Add("--3110");
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(DataDir);
        process = new Process { StartInfo = start };
        // Output and error go to one buffer in arrival order; the handlers run on other threads,
        // hence the lock in Append and Output.
        process.OutputDataReceived += (s, e) => Append(e.Data);
        process.ErrorDataReceived += (s, e) => Append(e.Data);
        process.Start();
        // Both streams are read asynchronously, so a full pipe never blocks the Player.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    // A TCP port no one listens on now
    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused port; it is released before returning, so the caller
        // binds it later.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A LAN client's request: writes the text and reads until the answer ends with the end
    public static string Ask(System.Net.Sockets.NetworkStream lan, string text, string end)
    {
        lan.Write(Encoding.UTF8.GetBytes(text));
        var answer = new StringBuilder();
        var buffer = new byte[65536];
        while (!answer.ToString().EndsWith(end))
        {
            int read = lan.Read(buffer);
            // A read of 0 means the peer closed before the end arrived; the failure shows what
            // came so far.
            Xunit.Assert.True(read > 0, "closed after " + answer);
            answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
        return answer.ToString();
    }

    // A NetBIOS name query (RFC 1002): header, the first-level encoded name with suffix 0, type NB, class IN
    public static byte[] NetBiosQuery(string name)
    {
        // Transaction id 0x1234, flags 0x0110 (query, recursion desired, broadcast), one question
        // and no other records, then 32 as the length of the encoded name.
        var query = new System.Collections.Generic.List<byte> { 0x12, 0x34, 0x01, 0x10, 0, 1, 0, 0, 0, 0, 0, 0, 32 };
        // Each byte's two nibbles are added to 'A': 'S' (0x53) gives "FD". 15 padded characters
        // and the suffix make the 32 bytes, so the name must have at most 15 characters.
        foreach (char c in name.PadRight(15) + "\0")
            query.AddRange(new[] { (byte)('A' + (c >> 4)), (byte)('A' + (c & 15)) });
        // A 0 ends the name, then type 0x0020 (NB) and class 0x0001 (IN).
        query.AddRange(new byte[] { 0, 0, 0x20, 0, 1 });
        return query.ToArray();
    }

    void Append(string line)
    {
        // A null line marks the end of the stream.
        if (line != null) lock (output) output.AppendLine(line);
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        // Flushing makes the commands reach the Player now rather than when the buffer fills.
        process.StandardInput.Flush();
    }

    // Waits until the output holds the text; false after the timeout.
    public bool WaitFor(string text, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            if (sw.ElapsedMilliseconds > ms || process.HasExited) return Output.Contains(text);
            Thread.Sleep(20);
        }
        return true;
    }

    // Ends the input (the Player quits at its end) and returns the exit code.
    public int Finish(int ms = 60000)
    {
        process.StandardInput.Close();
        // Kill(true) also ends the Player's child processes.
        if (!process.WaitForExit(ms)) process.Kill(true);
        // Waiting without a timeout also lets the asynchronous readers finish, so Output is
        // complete.
        process.WaitForExit();
        return process.ExitCode;
    }

    // Runs the commands to the end and returns what the Player printed and its exit code.
    public static (string Output, int ExitCode) Run(string commands, bool on3110 = false, string dataDir = null)
    {
        using (var player = new PlayerProcess(on3110, dataDir))
        {
            player.Send(commands);
            int code = player.Finish();
            return (player.Output, code);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
        if (ownData) Directory.Delete(DataDir, true);
    }
}
