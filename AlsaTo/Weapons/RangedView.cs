using Unity.Netcode;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// The replicated face of a held bow or crossbow: what state it is in and how far the bowstring
    /// is drawn, 0 to 255.
    /// </summary>
    public struct RangedView : INetworkSerializable, System.IEquatable<RangedView>
    {
        public byte state;
        public byte draw;

        /// <summary>
        /// Two bytes in a fixed order; writer and reader must both keep state before draw.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref state);
            s.SerializeValue(ref draw);
        }

        public bool Equals(RangedView o) => state == o.state && draw == o.draw;
    }
}
