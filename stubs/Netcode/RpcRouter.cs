// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): routing of [Rpc] calls.
// Every [Rpc] method of every NetworkBehaviour gets a Harmony prefix. A call made by game code is
// checked against its invoke permission, its arguments are serialized there and then, the message
// goes to the peers its target names (a client's through the server, which forwards it), and the
// body runs here only if this peer is a target too. A received call runs the body with
// RpcParams.Receive.SenderClientId set to the caller.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class RpcRouter
    {
        sealed class RpcMethod
        {
            public uint Id;
            public MethodInfo Method;
            public RpcAttribute Attribute;
            public Type[] Types;
            public int ParamsIndex = -1;
        }

        /// <summary>The target of one call as it travels: the SendTo kind, and for SpecifiedInParams the ids.</summary>
        struct Target
        {
            public SendTo Kind;
            public ulong[] Ids;
            public bool Exclude;
        }

        static readonly Dictionary<uint, RpcMethod> s_ById = new();
        static readonly Dictionary<RuntimeMethodHandle, RpcMethod> s_ByHandle = new();
        static readonly HashSet<Assembly> s_Patched = new();
        static Harmony s_Harmony;
        static bool s_RunBody;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void PatchAll()
        {
            s_Harmony ??= new Harmony("Unity.Netcode.Rpc");
            var prefix = new HarmonyMethod(typeof(RpcRouter).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static));
            Assembly netcode = typeof(RpcRouter).Assembly;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic || s_Patched.Contains(a) || (a != netcode && Array.TrueForAll(a.GetReferencedAssemblies(), r => r.Name != netcode.GetName().Name)))
                    continue;
                s_Patched.Add(a);
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    if (!typeof(NetworkBehaviour).IsAssignableFrom(t)) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RpcAttribute>();
                        if (attr == null) continue;
                        var rpc = new RpcMethod { Id = NetworkManager.Hash(t.FullName + "." + m.Name), Method = m, Attribute = attr };
                        ParameterInfo[] ps = m.GetParameters();
                        rpc.Types = new Type[ps.Length];
                        for (int i = 0; i < ps.Length; i++)
                        {
                            Type pt = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                            rpc.Types[i] = pt;
                            if (pt == typeof(RpcParams)) rpc.ParamsIndex = i;
                        }
                        if (s_ById.ContainsKey(rpc.Id))
                            throw new InvalidOperationException($"Two RPCs named {t.FullName}.{m.Name}");
                        s_ById[rpc.Id] = rpc;
                        s_ByHandle[m.MethodHandle] = rpc;
                        // The send logic is added at runtime by this prefix, whereas Netcode for
                        // GameObjects generates it into the method at build time. An [Rpc] in an
                        // assembly loaded after this pass stays unpatched and runs as a plain
                        // local call, unless PatchAll runs again.
                        s_Harmony.Patch(m, prefix: prefix);
                    }
                }
            }
        }

        /// <summary>Runs before every [Rpc] body: true lets the body run on this peer.</summary>
        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (s_RunBody)
            {
                s_RunBody = false;
                return true;
            }
            RpcMethod rpc = s_ByHandle[__originalMethod.MethodHandle];
            NetworkManager nm = __instance.NetworkManager;
            if (nm == null || !nm.IsListening || !__instance.IsSpawned)
            {
                Debug.LogError($"[Netcode] {rpc.Method.Name} called on {__instance.name}, which is not spawned");
                return false;
            }
            switch (rpc.Attribute.InvokePermission)
            {
                case RpcInvokePermission.Owner when !__instance.IsOwner:
                case RpcInvokePermission.Server when !nm.IsServer:
                    Debug.LogError($"[Netcode] {rpc.Method.Name} on {__instance.name} may only be invoked by the {rpc.Attribute.InvokePermission.ToString().ToLowerInvariant()}");
                    return false;
            }
            var target = new Target { Kind = rpc.Attribute.Target };
            if (target.Kind == SendTo.SpecifiedInParams)
            {
                BaseRpcTarget t = rpc.ParamsIndex >= 0 ? ((RpcParams)__args[rpc.ParamsIndex]).Send.Target : null;
                if (t == null)
                {
                    Debug.LogError($"[Netcode] {rpc.Method.Name} is sent to the target in its RpcParams, but none was given");
                    return false;
                }
                target.Ids = t.Ids;
                target.Exclude = t.Exclude;
            }

            ulong me = nm.LocalClientId;
            if (target.Kind != SendTo.Me)
            {
                var args = new NetBuffer();
                for (int i = 0; i < __args.Length; i++)
                    if (i != rpc.ParamsIndex) BoxedSerializer.Write(args, rpc.Types[i], __args[i]);
                byte[] payload = args.ToArray();
                foreach (ulong peer in nm.RemotePeers())
                    if (!nm.IsServer || IsTarget(nm, target, peer, __instance.OwnerClientId, me))
                        nm.Send(peer, Message(__instance, rpc, me, target, payload));
            }
            if (!IsTarget(nm, target, me, __instance.OwnerClientId, me)) return false;
            if (rpc.ParamsIndex >= 0)
            {
                var p = (RpcParams)__args[rpc.ParamsIndex];
                p.Receive.SenderClientId = me;
                __args[rpc.ParamsIndex] = p;
            }
            return true;
        }

        /// <summary>Whether the peer with this id is one the call goes to. The server is peer 0, a host's client too.</summary>
        static bool IsTarget(NetworkManager nm, in Target target, ulong peer, ulong owner, ulong sender)
        {
            switch (target.Kind)
            {
                case SendTo.Owner: return peer == owner;
                case SendTo.NotOwner: return peer != owner;
                case SendTo.Server: return peer == NetworkManager.ServerClientId;
                case SendTo.NotServer: return peer != NetworkManager.ServerClientId;
                case SendTo.Me: return peer == sender;
                case SendTo.NotMe: return peer != sender;
                case SendTo.Everyone: return true;
                case SendTo.ClientsAndHost: return peer != NetworkManager.ServerClientId || nm.IsHost;
                default:
                    // "all but these" means the clients: a dedicated server is not among them
                    if (target.Exclude && peer == NetworkManager.ServerClientId && !nm.IsHost) return false;
                    return Array.IndexOf(target.Ids, peer) >= 0 != target.Exclude;
            }
        }

        static NetBuffer Message(NetworkBehaviour b, RpcMethod rpc, ulong sender, in Target target, byte[] payload)
        {
            NetBuffer msg = NetworkManager.Message(NetworkManager.Msg.Rpc);
            msg.Write(b.NetworkObjectId);
            msg.Write(b.m_Index);
            msg.Write(rpc.Id);
            msg.Write(sender);
            msg.Write((byte)target.Kind);
            msg.Write(target.Ids);
            msg.Write(target.Exclude);
            msg.Write(payload);
            return msg;
        }

        /// <summary>A call from another peer: on the server, forwarded to the other targets and run if the server is one.</summary>
        internal static void Receive(NetworkManager nm, ulong from, NetBuffer msg)
        {
            ulong objectId = msg.Read<ulong>();
            ushort index = msg.Read<ushort>();
            uint id = msg.Read<uint>();
            ulong sender = msg.Read<ulong>();
            var target = new Target { Kind = (SendTo)msg.Read<byte>(), Ids = msg.Read<ulong[]>(), Exclude = msg.Read<bool>() };
            byte[] payload = msg.Read<byte[]>();
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject no) || index >= no.Behaviours.Length) return;
            NetworkBehaviour b = no.Behaviours[index];
            if (!s_ById.TryGetValue(id, out RpcMethod rpc) || !rpc.Method.DeclaringType.IsInstanceOfType(b)) return;
            bool run = true;
            if (nm.IsServer)
            {
                sender = from;
                if (rpc.Attribute.InvokePermission == RpcInvokePermission.Server
                    || rpc.Attribute.InvokePermission == RpcInvokePermission.Owner && no.OwnerClientId != from)
                {
                    Debug.LogWarning($"[Netcode] Client {from} may not invoke {rpc.Method.Name} on {no.name}");
                    return;
                }
                foreach (ulong peer in nm.RemotePeers())
                    if (peer != from && IsTarget(nm, target, peer, no.OwnerClientId, sender))
                        nm.Send(peer, Message(b, rpc, sender, target, payload));
                run = IsTarget(nm, target, NetworkManager.ServerClientId, no.OwnerClientId, sender);
            }
            if (!run) return;

            var args = new object[rpc.Types.Length];
            var reader = new NetBuffer(payload, 0, payload.Length);
            for (int i = 0; i < args.Length; i++)
                args[i] = i == rpc.ParamsIndex
                    ? new RpcParams { Receive = new RpcReceiveParams { SenderClientId = sender } }
                    : BoxedSerializer.Read(reader, rpc.Types[i]);
            s_RunBody = true;
            try
            {
                rpc.Method.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            finally
            {
                s_RunBody = false;
            }
        }
    }
}
