// Stands in for the 3110's generator hardware behind its serial port: prints and keeps each frame sent, answers with Reply.
using System;
using System.Collections.Generic;
using System.Text;

public class Serial
{
    public static Serial Instance { get; } = new Serial();

    // What the hardware answers to every request (a status; set it to report another state).
    public static string Reply = "{\"TYPE\":\"OK\",\"VALUE\":\"128\",\"LOOP_ID\":\"\"}";

    // Every frame sent, one entry each (lock it while reading from another thread).
    public readonly List<string> Sent = new List<string>();

    public static void CallAfterPortAttached(Action callback) { callback(); }

    // Sends a request (one or more <SOH>...<EOT> frames; empty = a status query) and returns the hardware's answer.
    public string TX(string request)
    {
        lock (Sent)
        {
            int start = 0;
            while (start < (request ?? "").Length)
            {
                int end = request.IndexOf('\x04', start);
                end = end < 0 ? request.Length : end + 1;
                string frame = request.Substring(start, end - start);
                Sent.Add(frame);
                Console.WriteLine("Serial TX: " + Readable(frame));
                start = end;
            }
            return Reply;
        }
    }

    static string Readable(string frame)
    {
        var text = new StringBuilder();
        foreach (char c in frame)
        {
            if (c >= ' ') text.Append(c);
            else if (c >= 1 && c <= 4) text.Append(new[] { "<SOH>", "<STX>", "<ETX>", "<EOT>" }[c - 1]);
            else text.Append("<" + ((int)c).ToString("X2") + ">");
        }
        return text.ToString();
    }
}
