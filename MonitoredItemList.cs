using System;
using System.Collections.Generic;
using Opc.Ua.Client;

/// <summary>
/// Any access to m_itemList must hold m_lock, because List is not thread-safe.
/// </summary>
internal class MonitoredItemList : IDisposable {
	public object m_lock;
	public List<MonitoredItemInfo> m_itemList;

	public MonitoredItemList() {
		m_lock = new object();
		m_itemList = new List<MonitoredItemInfo>();
	}

	#region IDisposable Members
	/// <summary>
	/// An overrideable version of the Dispose.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (disposing) {
			// The lock keeps Clear from interleaving with other users of m_itemList.
			lock (m_lock) {
				// free your own managed resources
				m_itemList.Clear();
			}
		}
	}

	/// <summary>
	///  Frees all resources
	/// </summary>
	public void Dispose() {
		// must set diposing to true.
		Dispose(true);
		// tell the GC that the Finalize process no longer needs to be run for 
		//  this object.
		GC.SuppressFinalize(this);
	}
	#endregion
}
