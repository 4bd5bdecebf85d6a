/*
 * Sends a Sequencer.AmpStatus over Unity networking as its single Byte field, packed as an
 * unsigned integer; reading mirrors writing.
 */
using UnityEngine.Networking;

namespace Unity
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public class GeneratedNetworkCode
    {
        public static void _WriteAmpStatus_Sequencer(NetworkWriter writer, Sequencer.AmpStatus value) {
            writer.WritePackedUInt32((uint)value.Byte);
        }

        public static Sequencer.AmpStatus _ReadAmpStatus_Sequencer(NetworkReader reader) {
            Sequencer.AmpStatus value = new Sequencer.AmpStatus();
            // The writer packed a byte value, so narrowing back to byte loses nothing.
            value.Byte = (byte)reader.ReadPackedUInt32();
            return value;
        }
    }
}
