namespace AlsaTo.Integrity
{
    /// <summary>
    /// The seat ↔ EAC session-protect wire, byte layout only: one kind byte
    /// followed by the body.
    /// </summary>
    public static class EacWire
    {
        public const byte Hello = 0;   // seat → native, no body
        public const byte Message = 1;
        public const byte Ready = 2;   // native → seat

        public static byte[] Frame(byte kind, byte[] body, int offset, int count)
        {
            // The frame is count + 1 bytes, with the kind at 0 and the body from 1. A bodiless
            // Hello gives a 1-byte frame.
            var frame = new byte[count + 1];
            frame[0] = kind;
            if (count > 0) System.Buffer.BlockCopy(body, offset, frame, 1, count);
            return frame;
        }
    }
}
