using System.Collections.Generic;

/// <summary>
/// LAN instruments driven by SCPI raw commands: one connection per address, on port 5025.
/// </summary>
public static class InstrumentationController
{
    private const int ScpiRawPort = 5025;

    private static readonly Dictionary<string, SocketClient> Instruments = new Dictionary<string, SocketClient>();

    // SCPI commands end with a newline
    private class Instrument : SocketClient
    {
        public Instrument()
        {
            this.EOL = '\n';
        }
    }

    public static SocketClient GetInstrument(string address)
    {
        lock (Instruments)
        {
            SocketClient instrument;
            if (!Instruments.TryGetValue(address, out instrument))
            {
                instrument = new Instrument();
                instrument.StartClient(address, ScpiRawPort);
                Instruments.Add(address, instrument);
            }
            return instrument;
        }
    }
}
