// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): a point on the
// network clock, in seconds and in ticks of the configured tick rate.
namespace Unity.Netcode
{
    public struct NetworkTime
    {
        readonly double m_Time;
        readonly uint m_TickRate;

        public NetworkTime(uint tickRate, double time) { m_TickRate = tickRate; m_Time = time; }

        public double Time => m_Time;
        public uint TickRate => m_TickRate;
        public int Tick => (int)System.Math.Floor(m_Time * m_TickRate);
    }
}
