namespace Unity.Netcode { internal static class Placeholder { } }
