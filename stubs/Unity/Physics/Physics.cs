// Part of the Unity engine stand-in: the physics settings and the layer collision matrix.
namespace UnityEngine
{
    public static partial class Physics
    {
        static readonly uint[] s_IgnoreMatrix = new uint[32];

        public static int defaultSolverIterations { get; set; } = 6;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                s_IgnoreMatrix[layer1] |= 1u << layer2;
                s_IgnoreMatrix[layer2] |= 1u << layer1;
            }
            else
            {
                s_IgnoreMatrix[layer1] &= ~(1u << layer2);
                s_IgnoreMatrix[layer2] &= ~(1u << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_IgnoreMatrix[layer1] & (1u << layer2)) != 0;
    }
}
