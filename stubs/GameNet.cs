/*
 * Stand-in for the game's networking (global namespace): ZNet as server or client with its peers,
 * routed RPCs that keep each sent message and hand an arriving one to the handler registered under
 * its name, a package that writes bool, float and string values and reads them back in order, and
 * a network view with its ZDO. There is no socket: the host hands messages on with Deliver.
 * Patched methods keep the parameter names the plug-in binds to and are never inlined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRpc
{
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() => m_isServer;

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    /// <summary>A peer on this connection has told its id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, long uid)
    {
        if (GetPeer(rpc) == null)
            m_peers.Add(new ZNetPeer { m_rpc = rpc, m_uid = uid });
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;

    public static ZRoutedRpc instance;

    private static long s_nextId = 1;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public readonly long m_id = s_nextId++;

    /// <summary>Every message this peer sent, oldest first.</summary>
    public readonly List<RoutedMessage> m_sent = new List<RoutedMessage>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var message = new RoutedMessage(m_id, targetPeerID, methodName, parameters);
        m_sent.Add(message);
        // A message to everybody reaches the sender too.
        if (targetPeerID == Everybody || targetPeerID == m_id)
            Deliver(message);
    }

    /// <summary>A message arrives: its handler gets fresh copies of its packages.</summary>
    public void Deliver(RoutedMessage message)
    {
        if (!m_functions.TryGetValue(message.m_methodName, out Delegate f))
            return;
        var args = new object[message.m_parameters.Length + 1];
        args[0] = message.m_senderPeerID;
        for (int i = 0; i < message.m_parameters.Length; i++)
        {
            object p = message.m_parameters[i];
            args[i + 1] = p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p;
        }
        f.DynamicInvoke(args);
    }
}

public class RoutedMessage
{
    public readonly long m_senderPeerID;
    public readonly long m_targetPeerID;
    public readonly string m_methodName;
    public readonly object[] m_parameters;

    public RoutedMessage(long sender, long target, string methodName, object[] parameters)
    {
        m_senderPeerID = sender;
        m_targetPeerID = target;
        m_methodName = methodName;
        m_parameters = parameters;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(bool value) => m_writer.Write(value);

    public void Write(float value) => m_writer.Write(value);

    public void Write(string value) => m_writer.Write(value ?? "");

    public bool ReadBool() => m_reader.ReadBoolean();

    public float ReadSingle() => m_reader.ReadSingle();

    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    private bool m_owner;

    public bool IsValid() => this != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_owner;

    public void ClaimOwnership() => m_owner = true;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public bool GetBool(string name, bool defaultValue = false) =>
        m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;

    public void Set(string name, bool value) => m_values[name] = value;

    public void Set(string name, string value) => m_values[name] = value;
}
