using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Opc.Ua.Server;

/// <summary>
/// The OPC UA server that Module1 drives. Its address space is one CAOPCUANodeMgr, and the tag
/// calls are handed on to it.
/// </summary>
internal class CAOPCUAServer : StandardServer
{
	private CAOPCUANodeMgr m_nodeManager;
	// Client sessions are refused until the host calls StartReceiveClientConnection.
	private bool m_receiveClientConnection;

	protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
	{
		m_nodeManager = new CAOPCUANodeMgr(server, configuration);
		return new MasterNodeManager(server, configuration, null, m_nodeManager);
	}

	public override Session CreateSession(string name, X509Certificate2 clientCertificate)
	{
		if (!m_receiveClientConnection)
		{
			throw new ServiceResultException(StatusCodes.BadServerHalted);
		}
		return base.CreateSession(name, clientCertificate);
	}

	/// <summary>Returns the new node's id text, allocated with StringToHGlobalUni; the caller frees it.</summary>
	public unsafe char* CreateTag(char* sTagName, tagVARIANT* Value, ushort InitialQuality, int IsWritable)
	{
		return (char*)Marshal.StringToHGlobalUni(m_nodeManager.CreateTag(sTagName, *Value, InitialQuality, IsWritable));
	}

	public unsafe int UpdateTag(char* sNodeId, tagVARIANT* Value, ushort Quality)
	{
		return m_nodeManager.UpdateTag(sNodeId, *Value, Quality);
	}

	public unsafe int UpdateTagWithTimestamp(char* sNodeId, tagVARIANT* Value, ushort Quality, _FILETIME timestamp)
	{
		long fileTime = ((long)timestamp.dwHighDateTime << 32) | timestamp.dwLowDateTime;
		return m_nodeManager.UpdateTagWithTimestamp(sNodeId, *Value, Quality, DateTime.FromFileTimeUtc(fileTime));
	}

	public unsafe int RemoveTag(char* sNodeId)
	{
		return m_nodeManager.RemoveTag(sNodeId);
	}

	public unsafe int SetTagProperty(char* sNodeId, char* sPropertyName, tagVARIANT* Value)
	{
		return m_nodeManager.SetTagProperty(sNodeId, sPropertyName, *Value);
	}

	public uint GetSessionCount()
	{
		return ServerInternal == null ? 0 : (uint)ServerInternal.SessionManager.GetSessions().Count;
	}

	public void StartReceiveClientConnection()
	{
		m_receiveClientConnection = true;
	}
}
