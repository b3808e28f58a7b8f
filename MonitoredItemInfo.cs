using System;
using Opc.Ua.Client;

/// <summary>
/// Pairs a monitored item with one notification for it, so the update can be kept and handled after
/// the notification event returns.
/// </summary>
internal class MonitoredItemInfo : IDisposable {
	#region Private Members
	private MonitoredItem m_monitoredItem;
	private MonitoredItemNotificationEventArgs m_notificationArgs;
	#endregion

	/// <summary>
	/// Both arguments are stored as given, unchecked; either can be null.
	/// </summary>
	public MonitoredItemInfo(
		MonitoredItem monitoredItem,
		MonitoredItemNotificationEventArgs notificationArgs) {
		m_monitoredItem = monitoredItem;
		m_notificationArgs = notificationArgs;
	}

	public MonitoredItem UpdatedMonitoredItem {
		get { return m_monitoredItem; }
		set { m_monitoredItem = value; }
	}

	public MonitoredItemNotificationEventArgs NotificationArgs {
		get { return m_notificationArgs; }
		set { m_notificationArgs = value; }
	}

	#region IDisposable Members
	/// <summary>
	/// An overrideable version of the Dispose.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (disposing) {
            // free your own managed resources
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
