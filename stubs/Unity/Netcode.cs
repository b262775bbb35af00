// Stand-in for Unity Netcode for GameObjects, run as a host: this process is the server and local client 0.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }

    public bool IsClient { get; private set; }

    public bool IsHost { get; private set; }

    public bool IsListening { get; private set; }

    public ulong LocalClientId => 0;

    /// <summary>
    /// In Unity, Singleton is set as soon as the manager component is enabled; here it stays null
    /// until StartHost runs.
    /// </summary>
    public bool StartHost()
    {
        Singleton = this;
        IsServer = IsClient = IsHost = IsListening = true;
        return true;
    }
}

public sealed class NetworkObject : MonoBehaviour
{
    private static readonly Dictionary<ulong, NetworkObject> Spawned = new();
    private static ulong lastId;

    public ulong NetworkObjectId { get; private set; }

    public ulong OwnerClientId { get; private set; }

    public bool IsSpawned { get; private set; }

    public bool IsOwner => IsSpawned && NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

    public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(0, destroyWithScene);

    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
    {
        // Unity throws its own exception types for these two cases, while this version throws
        // InvalidOperationException for both.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            throw new InvalidOperationException("Only the server can spawn network objects.");
        if (IsSpawned) throw new InvalidOperationException(name + " is already spawned.");
        NetworkObjectId = ++lastId;
        OwnerClientId = clientId;
        IsSpawned = true;
        Spawned[NetworkObjectId] = this;
        var behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
        foreach (var behaviour in behaviours) behaviour.Initialize();
        foreach (var behaviour in behaviours)
            if (IsSpawned) behaviour.OnNetworkSpawn();
    }

    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned) throw new InvalidOperationException(name + " is not spawned.");
        foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkDespawn();
        Forget();
        if (destroy) Destroy(gameObject);
    }

    private void Forget()
    {
        IsSpawned = false;
        Spawned.Remove(NetworkObjectId);
    }

    // Destroying a spawned object despawns it.
    private void OnDestroy()
    {
        // Unity calls OnNetworkDespawn on the behaviours when a spawned object is destroyed; this
        // path only forgets the object and calls no behaviour.
        if (IsSpawned) Forget();
    }

    internal static NetworkObject Find(ulong id) => Spawned.TryGetValue(id, out var found) && found != null ? found : null;
}

public struct NetworkObjectReference
{
    private readonly ulong id;

    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null || !networkObject.IsSpawned)
            throw new ArgumentException("Only a spawned network object can be referenced.");
        id = networkObject.NetworkObjectId;
    }

    /// <summary>
    /// Unlike Unity, which looks the object up in the given manager, this version ignores
    /// networkManager and uses the single static table.
    /// </summary>
    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        networkObject = NetworkObject.Find(id);
        return networkObject != null;
    }

    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
}

public enum __RpcExecStage
{
    Send = 1,
    Execute = 2,
}

public struct __RpcParams
{
}

public struct ServerRpcParams
{
}

public struct ClientRpcParams
{
}

public enum RpcDelivery
{
    Reliable = 0,
}

[AttributeUsage(AttributeTargets.Method)]
public class ServerRpcAttribute : Attribute
{
    public bool RequireOwnership = true;
}

[AttributeUsage(AttributeTargets.Method)]
public class ClientRpcAttribute : Attribute
{
}

public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

public struct FastBufferWriter
{
    internal readonly MemoryStream stream;

    internal FastBufferWriter(MemoryStream stream) => this.stream = stream;
}

public struct FastBufferReader
{
    internal readonly MemoryStream stream;

    internal FastBufferReader(byte[] data) => stream = new MemoryStream(data);
}

// Values go over as zig-zag varints: small magnitudes take few bytes.
public static class BytePacker
{
    public static void WriteValueBitPacked(FastBufferWriter writer, int value)
    {
        uint bits = (uint)((value << 1) ^ (value >> 31));
        do
        {
            byte next = (byte)(bits & 0x7F);
            bits >>= 7;
            writer.stream.WriteByte(bits != 0 ? (byte)(next | 0x80) : next);
        }
        while (bits != 0);
    }
}

public static class ByteUnpacker
{
    public static void ReadValueBitPacked(FastBufferReader reader, out int value)
    {
        uint bits = 0;
        for (int shift = 0; ; shift += 7)
        {
            int next = reader.stream.ReadByte();
            if (next < 0) throw new EndOfStreamException("The RPC message ended early.");
            bits |= (uint)(next & 0x7F) << shift;
            if ((next & 0x80) == 0) break;
        }
        value = (int)(bits >> 1) ^ -(int)(bits & 1);
    }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    private readonly Dictionary<uint, RpcReceiveHandler> handlers = new();
    internal __RpcExecStage __rpc_exec_stage;

    public NetworkManager NetworkManager => NetworkManager.Singleton;

    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

    public virtual void OnNetworkSpawn()
    {
    }

    public virtual void OnNetworkDespawn()
    {
    }

    public virtual void OnDestroy()
    {
    }

    internal void Initialize()
    {
        handlers.Clear();
        __initializeVariables();
        __initializeRpcs();
    }

    protected virtual void __initializeVariables()
    {
    }

    protected virtual void __initializeRpcs()
    {
    }

    protected internal virtual string __getTypeName() => nameof(NetworkBehaviour);

    protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) => handlers[hash] = handler;

    protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) => new(new MemoryStream());

    /// <summary>
    /// Unity refuses a ServerRpc with RequireOwnership from a client that is not the owner; here
    /// every send reaches the handler with no ownership check.
    /// </summary>
    protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) =>
        Deliver(rpcMethodId, bufferWriter);

    protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) => new(new MemoryStream());

    protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
        Deliver(rpcMethodId, bufferWriter);

    // The host is server and client at once, so a message goes straight to the handler that was
    // registered for it, reading what the sender wrote.
    private void Deliver(uint rpcMethodId, FastBufferWriter writer)
    {
        if (!handlers.TryGetValue(rpcMethodId, out var handler))
            throw new InvalidOperationException($"No RPC {rpcMethodId} is registered on {__getTypeName()}.");
        handler(this, new FastBufferReader(writer.stream.ToArray()), default);
    }
}
