using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Answers NetBIOS name queries (RFC 1002) for this machine's name on UDP port 137 with its IPv4 address.
/// </summary>
public static class NBNSQueryResponder
{
    private const int Port = 137;
    private const int NB = 0x0020, IN = 0x0001;

    private static volatile string Name = string.Empty;
    private static Thread Listener;

    public static void SetName(string name)
    {
        // A NetBIOS name has at most 15 characters
        Name = (name.Length > 15 ? name.Substring(0, 15) : name).ToUpperInvariant();
        if (Name.Length > 0 && Listener == null)
        {
            Listener = new Thread(Listen) { IsBackground = true, Name = "NBNS" };
            Listener.Start();
        }
    }

    private static void Listen()
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(Port);
        }
        catch (SocketException e)
        {
            Debug.LogWarning("NetBIOS name service cannot listen on UDP port " + Port + ": " + e.Message);
            Listener = null;
            return;
        }

        while (true)
        {
            IPEndPoint asker = new IPEndPoint(IPAddress.Any, 0);
            byte[] query = udp.Receive(ref asker);
            byte[] answer = Answer(query);
            if (answer != null)
                udp.Send(answer, answer.Length, asker);
        }
    }

    // The positive name query response to a name query for our name, else null
    private static byte[] Answer(byte[] query)
    {
        // Header (12 bytes), then the question: a 32-byte encoded name, its scope (labels up to a 0 byte), type and class
        if (query.Length < 12 + 1 + 32 + 1 + 4 || (query[2] & 0xF8) != 0 || query[12] != 32)
            return null;
        int end = 13 + 32;
        while (end < query.Length && query[end] != 0)
            end += query[end] + 1;
        if (end + 5 > query.Length || ReadShort(query, end + 1) != NB || ReadShort(query, end + 3) != IN)
            return null;
        if (DecodeName(query, 13) != Name)
            return null;

        IPAddress address = Eth0.IPAddress ?? IPAddress.Loopback;
        byte[] questionName = new byte[end + 1 - 12];
        Array.Copy(query, 12, questionName, 0, questionName.Length);

        byte[] answer = new byte[12 + questionName.Length + 10 + 6];
        answer[0] = query[0];                       // NAME_TRN_ID
        answer[1] = query[1];
        answer[2] = (byte)(0x84 | (query[2] & 0x01)); // response, query, authoritative, RD as asked
        answer[7] = 1;                              // ANCOUNT
        int i = 12;
        Array.Copy(questionName, 0, answer, i, questionName.Length);
        i += questionName.Length;
        WriteShort(answer, i, NB);
        WriteShort(answer, i + 2, IN);
        WriteShort(answer, i + 6, 300);             // TTL (seconds)
        WriteShort(answer, i + 8, 6);               // RDLENGTH
        // NB_FLAGS 0: unique name, B node
        Array.Copy(address.GetAddressBytes(), 0, answer, i + 12, 4);
        return answer;
    }

    // The 15-character NetBIOS name (spaces trimmed) of a first-level encoded name; the 16th byte is the suffix
    private static string DecodeName(byte[] data, int offset)
    {
        StringBuilder name = new StringBuilder();
        for (int i = 0; i < 15; i++)
            name.Append((char)(((data[offset + 2 * i] - 'A') << 4) | (data[offset + 2 * i + 1] - 'A')));
        return name.ToString().TrimEnd(' ').ToUpperInvariant();
    }

    private static int ReadShort(byte[] data, int offset)
    {
        return (data[offset] << 8) | data[offset + 1];
    }

    private static void WriteShort(byte[] data, int offset, int value)
    {
        data[offset] = (byte)(value >> 8);
        data[offset + 1] = (byte)value;
    }
}
