// Mirror replacement (see README): the attributes the weaving step (stubs/Mirror.Weaver) acts on.
using System;

namespace Mirror
{
    /// <summary>Client to server call; its NetworkConnectionToClient parameter is filled with the caller's connection.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute { public bool requiresAuthority = true; }

    /// <summary>Server to every client; includeOwner = false skips the owner.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { public bool includeOwner = true; }

    /// <summary>Server to one client: the connection argument, else the object's owner.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }

    /// <summary>A field the server owns; with a hook, each change calls hook(old, new).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute { public string hook; }

    /// <summary>Runs only while the server is active (otherwise warns and returns default).</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ServerAttribute : Attribute { }

    /// <summary>Like [Server], without the warning: skipped while the server is not active.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ServerCallbackAttribute : Attribute { }
}
