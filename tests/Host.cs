/*
 * Stands in for the native caller of Module1 so tests can drive the wrapper server from managed
 * code. The constructor builds a zeroed COPCUAWrapperImp in unmanaged memory and gives each
 * instance its own temporary folder. Start writes or takes a configuration file, then initializes
 * and starts the server. The tag helpers turn managed values into VARIANTs and pass pinned strings
 * to the matching Module1 exports. Dispose stops the server, frees its handle and the block, then
 * deletes the folder, so a Host must be disposed after its last use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Opc.Ua;
using Opc.Ua.Server;

/// <summary>Plays the native host: a COPCUAWrapperImp with a GCHandle at offset 8, driven through Module1.</summary>
internal unsafe sealed class Host : IDisposable
{
    public readonly COPCUAWrapperImp* T;
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public Host()
    {
        // AllocHGlobal leaves the memory uninitialized, so the loop below zeroes every byte before
        // Module1 reads any field of the struct.
        T = (COPCUAWrapperImp*)Marshal.AllocHGlobal(sizeof(COPCUAWrapperImp));
        for (int i = 0; i < sizeof(COPCUAWrapperImp); i++) ((byte*)T)[i] = 0;
        *(int*)((byte*)T + 8) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
    }

    /// <summary>
    /// Every call goes back through Module1, so this reflects whichever server m_server currently
    /// refers to.
    /// </summary>
    public CAOPCUAServer Server => Module1.GetServer(&T->m_server);
    /// <summary>
    /// The cast assumes the wrapper's node manager sits at index 1 of the master manager's list.
    /// </summary>
    public CAOPCUANodeMgr NodeManager => (CAOPCUANodeMgr)Server.ServerInternal.NodeManager.NodeManagers[1];
    public string Trusted => Path.Combine(Dir, "trusted");
    public string Rejected => Path.Combine(Dir, "rejected");

    /// <summary>Writes a configuration whose certificate folders are in this host's temp folder.</summary>
    public string Config()
    {
        // The trusted and rejected store paths point inside Dir, so certificate files a test
        // produces are deleted with the folder.
        string path = Path.Combine(Dir, "config.xml");
        File.WriteAllText(path, "<ApplicationConfiguration xmlns='http://opcfoundation.org/UA/SDK/Configuration.xsd'>"
            + "<ApplicationName>Test</ApplicationName><ApplicationUri>urn:test</ApplicationUri><SecurityConfiguration>"
            + $"<TrustedPeerCertificates><StorePath>{Trusted}</StorePath></TrustedPeerCertificates>"
            + $"<RejectedCertificateStore><StorePath>{Rejected}</StorePath></RejectedCertificateStore>"
            + "<AutoAcceptUntrustedCertificates>true</AutoAcceptUntrustedCertificates></SecurityConfiguration></ApplicationConfiguration>");
        return path;
    }

    public int Start(string config = null)
    {
        // When config is null, a fresh file from Config is used; fixed pins the path string only
        // for the Initialize call.
        fixed (char* p = config ?? Config()) Module1.Initialize(T, p);
        // Returns the HRESULT from StartServer; the tests treat 0 as success.
        return Module1.StartServer(T);
    }

    public static tagVARIANT Variant(object value)
    {
        tagVARIANT v;
        Marshal.GetNativeVariantForObject(value, (IntPtr)(&v));
        return v;
    }

    public string CreateTag(string name, object value, ushort quality = 0xC0, bool writable = false)
    {
        tagVARIANT v = Variant(value);
        fixed (char* p = name)
        {
            // The returned id is a native string allocated with AllocHGlobal; it is copied into a
            // managed string and freed even if the copy throws.
            char* id = Module1.CreateTag(T, p, &v, quality, writable ? 1 : 0);
            try { return new string(id); } finally { Marshal.FreeHGlobal((IntPtr)id); }
        }
    }

    public void Update(string id, object value, ushort quality = 0xC0)
    {
        tagVARIANT v = Variant(value);
        fixed (char* p = id) Module1.UpdateTag(T, p, &v, quality);
    }

    public void Remove(string id)
    {
        fixed (char* p = id) Module1.RemoveTag(T, p);
    }

    public void SetProperty(string id, string name, object value)
    {
        tagVARIANT v = Variant(value);
        fixed (char* p = id) fixed (char* n = name) Module1.SetTagProperty(T, p, n, &v);
    }

    public BaseVariableState Node(string id)
    {
        // The "as" cast yields null both for an unknown id and for a node that is not a variable.
        fixed (char* p = id) return NodeManager.FindNodeByNodeId(p) as BaseVariableState;
    }

    public uint SessionCount => Module1.GetSessionCount(T);

    public static List<IReference> References(NodeState node)
    {
        var references = new List<IReference>();
        node.GetReferences(null, references);
        return references;
    }

    public static List<BaseInstanceState> Children(NodeState node)
    {
        var children = new List<BaseInstanceState>();
        node.GetChildren(null, children);
        return children;
    }

    /// <summary>
    /// Stop comes before FreeServerHandle and before the block is freed, because both Module1 calls
    /// still read through T.
    /// </summary>
    public void Dispose()
    {
        Module1.StopServer(T);
        Module1.FreeServerHandle(&T->m_server);
        Marshal.FreeHGlobal((IntPtr)T);
        Directory.Delete(Dir, true);
    }
}
