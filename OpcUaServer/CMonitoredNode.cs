/*
 * Passes value changes of one node on to its data change items. The constructor hooks OnNodeChange
 * to the node's OnStateChanged, so each ClearChangeMasks call that reports a Value change makes
 * every item read the node again and queue the result. CreateDataChangeItem registers an item and
 * takes its first sample at once. DeleteItem drops an item from the list, after which node changes
 * no longer reach it.
 */
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace OpcUaServer
{
    /// <summary>
    /// Keeps the data change items of one node, and hands each value change of the node on to
    /// them. The node manager stores it in the node's Handle.
    /// </summary>
    public class CMonitoredNode
    {
        private IServerInternal m_server;
        private CustomNodeManager2 m_nodeManager;
        private NodeState m_node;
        private List<CDataChangeMonitoredItem> m_dataChangeItems = new List<CDataChangeMonitoredItem>();

        public CMonitoredNode(IServerInternal server, CustomNodeManager2 nodeManager, NodeState node)
        {
            m_server = server;
            m_nodeManager = nodeManager;
            m_node = node;
            // Joined with +=, so handlers already on the node still run alongside this one.
            node.OnStateChanged += OnNodeChange;
        }

        public NodeState Node
        {
            get { return m_node; }
        }

        /// <summary>
        /// Creates an item on the node. Unless it starts Disabled, the node's current value is
        /// queued at once.
        /// </summary>
        public CDataChangeMonitoredItem CreateDataChangeItem(
            ISystemContext context,
            uint monitoredItemId,
            uint attributeId,
            NumericRange indexRange,
            QualifiedName dataEncoding,
            DiagnosticsMasks diagnosticsMasks,
            TimestampsToReturn timestampsToReturn,
            MonitoringMode monitoringMode,
            uint clientHandle,
            double samplingInterval,
            uint queueSize,
            bool discardOldest,
            DataChangeFilter filter,
            Range range,
            bool alwaysReportUpdates)
        {
            CDataChangeMonitoredItem monitoredItem = new CDataChangeMonitoredItem(
                this,
                monitoredItemId,
                attributeId,
                indexRange,
                dataEncoding,
                diagnosticsMasks,
                timestampsToReturn,
                monitoringMode,
                clientHandle,
                samplingInterval,
                queueSize,
                discardOldest,
                filter,
                range,
                alwaysReportUpdates);

            m_dataChangeItems.Add(monitoredItem);
            // Samples before the item is returned, so the first Publish has a value to send even
            // if the node never changes afterwards.
            monitoredItem.ValueChanged(context, m_node);
            return monitoredItem;
        }

        public void DeleteItem(IMonitoredItem monitoredItem)
        {
            // The as cast gives null for any other IMonitoredItem type, and List.Remove returns
            // false for null or for an item not in the list, so such items are ignored.
            m_dataChangeItems.Remove(monitoredItem as CDataChangeMonitoredItem);
        }

        private void OnNodeChange(ISystemContext context, NodeState node, NodeStateChangeMasks changes)
        {
            // Only value changes are passed on; a report with just References or Children set
            // reaches no item.
            if ((changes & NodeStateChangeMasks.Value) != 0)
            {
                // ToArray takes a snapshot, so an item created or deleted by a handler during the
                // loop cannot break the enumeration.
                foreach (CDataChangeMonitoredItem monitoredItem in m_dataChangeItems.ToArray())
                {
                    monitoredItem.ValueChanged(context, node);
                }
            }
        }
    }
}
