// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): [Rpc] methods, their
// targets and parameters. How a call is routed is in RpcRouter.cs.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, SpecifiedInParams }
    public enum RpcInvokePermission { Server, Owner, Everyone }

    /// <summary>Every message goes over TCP, so both deliveries are reliable and ordered.</summary>
    public enum RpcDelivery { Reliable, Unreliable }

    /// <summary>Targets are copied when made, so both uses behave alike.</summary>
    public enum RpcTargetUse { Temp, Persistent }

    /// <summary>
    /// Names need not end in Rpc here, unlike Netcode for GameObjects, whose code generation
    /// rejects such a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        internal readonly SendTo Target;
        public RpcInvokePermission InvokePermission = RpcInvokePermission.Everyone;
        public RpcDelivery Delivery = RpcDelivery.Reliable;

        public RpcAttribute(SendTo target) { Target = target; }
    }

    /// <summary>A set of clients an RPC sent with SendTo.SpecifiedInParams goes to: the listed ones, or all but them.</summary>
    public class BaseRpcTarget
    {
        internal readonly ulong[] Ids;
        internal readonly bool Exclude;

        internal BaseRpcTarget(ulong[] ids, bool exclude) { Ids = ids; Exclude = exclude; }
    }

    public static class RpcTarget
    {
        public static BaseRpcTarget Group(IEnumerable<ulong> clientIds, RpcTargetUse use) => new BaseRpcTarget(new List<ulong>(clientIds).ToArray(), false);
        public static BaseRpcTarget Not(ulong excludedClientId, RpcTargetUse use) => new BaseRpcTarget(new[] { excludedClientId }, true);
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }
}
