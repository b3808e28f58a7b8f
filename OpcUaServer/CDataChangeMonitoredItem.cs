using System;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace OpcUaServer
{
    /// <summary>
    /// A client's monitored item on one attribute of a node. It keeps the values queued for it
    /// until they are published.
    /// </summary>
    public class CDataChangeMonitoredItem : IMonitoredItem
    {
        private CMonitoredNode m_source;
        private uint m_id;
        private uint m_attributeId;
        private NumericRange m_indexRange;
        private QualifiedName m_dataEncoding;
        private DiagnosticsMasks m_diagnosticsMasks;
        private TimestampsToReturn m_timestampsToReturn;
        private MonitoringMode m_monitoringMode;
        private uint m_clientHandle;
        private double m_samplingInterval;
        private uint m_queueSize;
        private bool m_discardOldest;
        private DataChangeFilter m_filter;
        private Range m_range;
        private bool m_alwaysReportUpdates;
        private List<DataValue> m_values = new List<DataValue>();
        private DateTime m_nextSampleTime;

        public CDataChangeMonitoredItem(
            CMonitoredNode source,
            uint id,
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
            m_source = source;
            m_id = id;
            m_attributeId = attributeId;
            m_indexRange = indexRange;
            m_dataEncoding = dataEncoding;
            m_monitoringMode = monitoringMode;
            m_alwaysReportUpdates = alwaysReportUpdates;
            Modify(diagnosticsMasks, timestampsToReturn, clientHandle, samplingInterval, queueSize, discardOldest, filter, range);
        }

        public object ManagerHandle
        {
            get { return m_source; }
        }

        public uint Id
        {
            get { return m_id; }
        }

        public uint ClientHandle
        {
            get { return m_clientHandle; }
        }

        public uint AttributeId
        {
            get { return m_attributeId; }
        }

        public double SamplingInterval
        {
            get { return m_samplingInterval; }
        }

        /// <summary>
        /// Sets the mode and returns the one before. A Disabled item drops its queued values.
        /// </summary>
        public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
        {
            lock (m_values)
            {
                MonitoringMode previousMode = m_monitoringMode;
                m_monitoringMode = monitoringMode;

                if (monitoringMode == MonitoringMode.Disabled)
                {
                    m_values.Clear();
                }

                return previousMode;
            }
        }

        /// <summary>
        /// Queues a value. A bad error becomes the value's status. A queue of size 0 or 1 keeps the
        /// newest value only; a full queue drops its oldest value when DiscardOldest is set, else
        /// its newest is replaced.
        /// </summary>
        public void QueueValue(DataValue value, ServiceResult error)
        {
            lock (m_values)
            {
                if (ServiceResult.IsBad(error))
                {
                    value.StatusCode = error.StatusCode;
                }

                if (m_queueSize <= 1)
                {
                    m_values.Clear();
                }
                else if (m_values.Count >= m_queueSize)
                {
                    m_values.RemoveAt(m_discardOldest ? 0 : m_values.Count - 1);
                }

                m_values.Add(value);
            }
        }

        /// <summary>
        /// Reads the monitored attribute of the item's node and queues it. The node argument is
        /// null when the sampling timer calls.
        /// </summary>
        public void ValueChanged(ISystemContext context, NodeState node)
        {
            if (m_monitoringMode == MonitoringMode.Disabled)
            {
                return;
            }

            DataValue value = new DataValue();
            ServiceResult error = m_source.Node.ReadAttribute(context, m_attributeId, m_indexRange, m_dataEncoding, value);
            value.ServerTimestamp = DateTime.UtcNow;
            QueueValue(value, error);
            m_nextSampleTime = DateTime.UtcNow.AddMilliseconds(m_samplingInterval);
        }

        /// <summary>
        /// Milliseconds until the next sample is due; 0 when it is due now.
        /// </summary>
        public double GetTimeToNextSample()
        {
            return Math.Max(0, (m_nextSampleTime - DateTime.UtcNow).TotalMilliseconds);
        }

        public void Modify(
            DiagnosticsMasks diagnosticsMasks,
            TimestampsToReturn timestampsToReturn,
            uint clientHandle,
            double samplingInterval,
            uint queueSize,
            bool discardOldest,
            DataChangeFilter filter,
            Range range)
        {
            lock (m_values)
            {
                m_diagnosticsMasks = diagnosticsMasks;
                m_timestampsToReturn = timestampsToReturn;
                m_clientHandle = clientHandle;
                m_samplingInterval = samplingInterval;
                m_queueSize = queueSize;
                m_discardOldest = discardOldest;
                m_filter = filter;
                m_range = range;
            }
        }

        /// <summary>
        /// Hands the queued values over, with the timestamps that were asked for. Nothing is
        /// published unless the item is Reporting.
        /// </summary>
        public bool Publish(OperationContext context, Queue<MonitoredItemNotification> notifications)
        {
            lock (m_values)
            {
                if (m_monitoringMode != MonitoringMode.Reporting)
                {
                    return false;
                }

                foreach (DataValue value in m_values)
                {
                    DataValue published = new DataValue();
                    published.Value = value.Value;
                    published.StatusCode = value.StatusCode;

                    if (m_timestampsToReturn == TimestampsToReturn.Source || m_timestampsToReturn == TimestampsToReturn.Both)
                    {
                        published.SourceTimestamp = value.SourceTimestamp;
                    }

                    if (m_timestampsToReturn == TimestampsToReturn.Server || m_timestampsToReturn == TimestampsToReturn.Both)
                    {
                        published.ServerTimestamp = value.ServerTimestamp;
                    }

                    MonitoredItemNotification notification = new MonitoredItemNotification();
                    notification.ClientHandle = m_clientHandle;
                    notification.Value = published;
                    notifications.Enqueue(notification);
                }

                m_values.Clear();
                return true;
            }
        }
    }
}
