namespace Unity.Netcode { }
