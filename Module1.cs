/*
 * Bridges a native wrapper object, COPCUAWrapperImp, to a managed OPC UA server. The wrapper's
 * gcroot field m_server holds a GCHandle whose Target is a CAOPCUAServer. Initialize must run
 * first: it places a new server in that handle and copies the configuration path into the wrapper.
 * After that, StartServer, the tag calls and session calls reach the server through GetServer. The
 * certificate helpers work only on file paths and leave the server alone. Results are
 * HRESULT-style integers, with 0 for success and E_FAIL (-2147467259) for failure; the IsTheSame
 * and IsValid checks return 1 or 0 instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Opc.Ua.Server;

internal partial class Module1
{
	/// <summary>
	/// Called through the Win32 CopyFileW entry point with raw UTF-16 pointers. A nonzero return
	/// means the copy succeeded.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Unicode)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CopyFileW(char* lpExistingFileName, char* lpNewFileName, int bFailIfExists);

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("atl", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[PrePrepareMethod]
	public unsafe static extern ATL.CStringW* AssignString(ATL.CStringW* @this, char* lpsz);

	/// <summary>
	/// The handle in t-&gt;m_server must already be allocated, because only its Target is replaced
	/// here. It always returns 0.
	/// </summary>
	internal unsafe static int Initialize(COPCUAWrapperImp* t, char* sConfigPath)
	{
		CAOPCUAServer server = new CAOPCUAServer();
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(t->m_server.m_handle));
		gchandle.Target = server;
		// Stores the path in the native wrapper's m_configPath. No managed copy is kept, so code
		// reading the configuration later takes the path from the wrapper.
		Module1.AssignString(&t->m_configPath, sConfigPath);
		return 0;
	}

	internal unsafe static int StartServer(COPCUAWrapperImp* t)
	{
		int result;
		try
		{
			ApplicationConfiguration applicationConfiguration = Module1.LoadApplicationConfiguration(t);
			if (applicationConfiguration == null)
			{
				Utils.Trace("[COPCUAWrapperImp::StartServer()]  can not load application configuration");
				result = -2147467259;
			}
			else
			{
				// Set on the loaded configuration before Start, so the server starts with
				// untrusted certificates not accepted automatically, whatever the file says.
				applicationConfiguration.SecurityConfiguration.AutoAcceptUntrustedCertificates = false;
				// Any exception from Start is caught below and reported as E_FAIL.
				Module1.GetServer(&t->m_server).Start(applicationConfiguration);
				result = 0;
			}
		}
		catch (Exception ex)
		{
			Utils.Trace("[COPCUAWrapperImp::UA_StartServer] Exception {0}\n", ex.Message);
			result = -2147467259;
		}
		return result;
	}

	internal unsafe static void StopServer(COPCUAWrapperImp* t)
	{
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(t->m_server.m_handle));
		// If Initialize never set a server in the handle, there is nothing to stop and the call
		// does nothing.
		if (gchandle.Target != null)
		{
			((ServerBase)gchandle.Target).Stop();
		}
	}

	/// <summary>
	/// Passes the raw native arguments straight to the server; the returned pointer comes from
	/// CAOPCUAServer unchanged.
	/// </summary>
	internal unsafe static char* CreateTag(COPCUAWrapperImp* t, char* sTagName, tagVARIANT* Value, ushort InitialQuality, int IsWritable)
	{
		return Module1.GetServer(&t->m_server).CreateTag(sTagName, Value, InitialQuality, IsWritable);
	}

	internal unsafe static int UpdateTag(COPCUAWrapperImp* t, char* sNodeId, tagVARIANT* Value, ushort Quality)
	{
		return Module1.GetServer(&t->m_server).UpdateTag(sNodeId, Value, Quality);
	}

	internal unsafe static int UpdateTagWithTimestamp(COPCUAWrapperImp* t, char* sNodeId, tagVARIANT* Value, ushort Quality, _FILETIME timestamp)
	{
		return Module1.GetServer(&t->m_server).UpdateTagWithTimestamp(sNodeId, Value, Quality, timestamp);
	}

	internal unsafe static int RemoveTag(COPCUAWrapperImp* t, char* sNodeId)
	{
		return Module1.GetServer(&t->m_server).RemoveTag(sNodeId);
	}

	internal unsafe static int SetTagProperty(COPCUAWrapperImp* t, char* sNodeId, char* sPropertyName, tagVARIANT* Value)
	{
		return Module1.GetServer(&t->m_server).SetTagProperty(sNodeId, sPropertyName, Value);
	}

	internal unsafe static int ExportCertificate(COPCUAWrapperImp* t, char* szSourceCertFileName, char* szExportedFilePath)
	{
		// Opening or writing the file can throw, and nothing here catches it.
		X509Certificate2 x509Certificate = new X509Certificate2(new string(szSourceCertFileName));
		// FileMode.Create replaces any existing file at the export path. FileShare.None keeps
		// other openers out while it is written.
		using (FileStream fileStream = File.Open(new string(szExportedFilePath), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
		{
			// RawData is the DER encoding of the certificate, so the exported file holds only the
			// public certificate and never a private key.
			byte[] rawData = x509Certificate.RawData;
			fileStream.Write(rawData, 0, rawData.Length);
		}
		return 0;
	}

	internal unsafe static int ViewCertificate(COPCUAWrapperImp* t, char* szCertFilePath)
	{
		int result;
		try
		{
			// Opens the standard Windows certificate dialog; a load or display failure is logged
			// and becomes E_FAIL.
			X509Certificate2UI.DisplayCertificate(new X509Certificate2(new string(szCertFilePath)));
			result = 0;
		}
		catch (Exception ex)
		{
			Debug.WriteLine(string.Format("[COPCUAWrapperImp::ViewCertificate] Exception. {0}", ex.Message));
			result = -2147467259;
		}
		return result;
	}

	internal unsafe static int TrustCertificate(COPCUAWrapperImp* t, char* szCertFilePath, char* szTrustPath)
	{
		// bFailIfExists is 1, so a certificate already in the trust path is never overwritten;
		// that, like any other failed copy, returns E_FAIL.
		return (Module1.CopyFileW(szCertFilePath, szTrustPath, 1) != 0) ? 0 : -2147467259;
	}

	internal unsafe static int IsTheSameCertificate(COPCUAWrapperImp* t, char* szSourcePath, char* szDestPath)
	{
		int result;
		try
		{
			CertificateIdentifier sourceIdentifier = new CertificateIdentifier(new X509Certificate2(new string(szSourcePath)));
			CertificateIdentifier destIdentifier = new CertificateIdentifier(new X509Certificate2(new string(szDestPath)));
			// Returns 1 or 0 rather than an HRESULT. A file that cannot be loaded counts as "not
			// the same" below.
			result = (destIdentifier.Equals(sourceIdentifier) ? 1 : 0);
		}
		catch (Exception ex)
		{
			Debug.WriteLine(string.Format("[COPCUAWrapperImp::IsTheSameCertificate] Exception. {0}", ex.Message));
			result = 0;
		}
		return result;
	}

	internal unsafe static int IsValidCertificate(COPCUAWrapperImp* t, char* szCertFilePath)
	{
		string certFilePath = new string(szCertFilePath);
		int result;
		// A missing file returns 0 without trying to load it. An existing file counts as valid
		// only if X509Certificate2 can parse it.
		if (!File.Exists(certFilePath))
		{
			result = 0;
		}
		else
		{
			try
			{
				// The object is created only to see whether parsing throws.
				new X509Certificate2(certFilePath);
				result = 1;
			}
			catch (Exception ex)
			{
				Debug.WriteLine(string.Format("[COPCUAWrapperImp::IsValidCertificate] Exception. {0}", ex.Message));
				result = 0;
			}
		}
		return result;
	}

	internal unsafe static uint GetSessionCount(COPCUAWrapperImp* t)
	{
		return Module1.GetServer(&t->m_server).GetSessionCount();
	}

	internal unsafe static int StartReceiveClientConnection(COPCUAWrapperImp* t)
	{
		Module1.GetServer(&t->m_server).StartReceiveClientConnection();
		return 0;
	}

	internal unsafe static int ConnectToServer(COPCUAWrapperImp* t, char* szEndpointUrl)
	{
		return 0;
	}

	internal unsafe static int BrowseServer(COPCUAWrapperImp* t, char* szServerEndpoint, COPCUANode* pUaNodeRoot)
	{
		return 0;
	}

	internal unsafe static void DisconnectFromServer(COPCUAWrapperImp* t)
	{
	}

	internal unsafe static int GetNodeAttribute(COPCUAWrapperImp* t, char* sPath, NodeAttribute* nodeAttribute)
	{
		return 0;
	}

	internal unsafe static int SubscribeNode(COPCUAWrapperImp* t, char* sPath)
	{
		return 0;
	}

	internal unsafe static int UnsubscribeNode(COPCUAWrapperImp* t, char* sPath)
	{
		return 0;
	}

	internal unsafe static int ReadNodeValue(COPCUAWrapperImp* t, char* sPath, tagVARIANT* pValue, TAG_QUALITY* enQuality, _FILETIME* timeStamp)
	{
		return 0;
	}

	internal unsafe static int GetNode(COPCUAWrapperImp* t, char* sPath, COPCUANode* pUaNode)
	{
		return 0;
	}

	internal unsafe static int LoadClientConfiguration(COPCUAWrapperImp* t, char* szConfigFilePath)
	{
		return 0;
	}

	internal unsafe static void ShutdownClient(COPCUAWrapperImp* t)
	{
	}

	internal unsafe static int WriteNodeValue(COPCUAWrapperImp* t, char* sPath, tagVARIANT* Value)
	{
		return 0;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeServerHandle(gcroot* t)
	{
		// Frees the GCHandle, which lets the server object be collected. Zeroing m_handle
		// afterwards marks the root as empty.
		GCHandle.FromIntPtr(new IntPtr(t->m_handle)).Free();
		t->m_handle = 0;
	}

	internal unsafe static CAOPCUAServer GetServer(gcroot* t)
	{
		// Assumes a live handle; the cast fails if Target holds something other than a
		// CAOPCUAServer.
		return (CAOPCUAServer)GCHandle.FromIntPtr(new IntPtr(t->m_handle)).Target;
	}
}
