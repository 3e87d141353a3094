/*
 * Packs one mouse or keyboard event into a fixed 7-byte big-endian frame and reads it back. Encode
 * and TryDecode share one layout: the kind byte, then X, Y and Aux as two bytes each.
 */
namespace GarteDor.Common
{
    // Événement d'entrée transporté sur le canal DataChannel (input).
    public struct InputEvent
    {
        public InputKind Kind;
        public ushort X, Y;
        public short Aux;   // delta molette ou keycode

        public byte[] Encode()
        {
            return new byte[] {
                (byte)Kind,
                (byte)(X >> 8), (byte)X,
                (byte)(Y >> 8), (byte)Y,
                (byte)(Aux >> 8), (byte)Aux
            };
        }

        public static bool TryDecode(byte[] b, out InputEvent e)
        {
            e = new InputEvent();
            if (b == null || b.Length < 7) return false;
            e.Kind = (InputKind)b[0];
            e.X = (ushort)((b[1] << 8) | b[2]);
            e.Y = (ushort)((b[3] << 8) | b[4]);
            // The short cast restores the sign, so an Aux of −1 is sent as FF FF and decodes back
            // to −1.
            e.Aux = (short)((b[5] << 8) | b[6]);
            return true;
        }
    }

    public enum InputKind : byte
    {
        MouseMove, LeftDown, LeftUp, RightDown, RightUp, // X, Y
        Wheel,           // Aux = delta molette
        KeyDown, KeyUp   // Aux = keycode
    }
}
