using System;
using System.IO;
using System.Runtime.InteropServices;
using Opc.Ua;

// The native types as the host's headers declare them to managed code. Only the layout that
// Module1 reads matters; the rest of each native object is opaque.

/// <summary>The host's wrapper object: the server's GCHandle at offset 8, the configuration path at offset 12.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct COPCUAWrapperImp
{
	[FieldOffset(8)]
	public gcroot m_server;

	[FieldOffset(12)]
	public ATL.CStringW m_configPath;
}

/// <summary>The gcroot slot that holds the server's GCHandle as a 32-bit value.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct gcroot
{
	public int m_handle;
}

namespace ATL
{
	/// <summary>A CStringW: one pointer to its UTF-16 buffer.</summary>
	public unsafe struct CStringW
	{
		public char* m_pszData;
	}
}

/// <summary>An OLE VARIANT (24 bytes on 64-bit), read with Marshal.GetObjectForNativeVariant.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
public struct tagVARIANT
{
	private long m_0, m_8, m_16;
}

/// <summary>A UTC time in 100-ns units since 1601, as DateTime.FromFileTimeUtc reads it.</summary>
public struct _FILETIME
{
	public uint dwLowDateTime;
	public uint dwHighDateTime;
}

public struct COPCUANode
{
}

public struct NodeAttribute
{
}

/// <summary>The OPC quality classes: the class of a quality is quality &amp; 0xC0.</summary>
public enum TAG_QUALITY : ushort
{
	Bad = 0x00,
	Uncertain = 0x40,
	Good = 0xC0
}

internal partial class Module1
{
	/// <summary>
	/// Loads the configuration whose path Initialize stored at offset 12. Null when the file is
	/// missing or is not a configuration.
	/// </summary>
	internal unsafe static ApplicationConfiguration LoadApplicationConfiguration(COPCUAWrapperImp* t)
	{
		string path = new string(t->m_configPath.m_pszData);
		try
		{
			return File.Exists(path) ? ApplicationConfiguration.Load(new FileInfo(path), ApplicationType.Server, null) : null;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}
}
