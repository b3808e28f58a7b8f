// Stand-in for the server and client parts of the OPC Foundation's OPC UA .NET stack (namespaces
// Opc.Ua.Server and Opc.Ua.Client): only the members that this project calls, written from their
// callers. The server opens no network endpoint: sessions and monitored items are in-process calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua.Server
{
    public class ServerBase
    {
        public void Start(ApplicationConfiguration configuration) { OnStart(configuration); }
        public void Stop() { OnStop(); }
        protected virtual void OnStart(ApplicationConfiguration configuration) { }
        protected virtual void OnStop() { }
    }

    public class StandardServer : ServerBase
    {
        private ServerInternalData m_serverInternal;
        private ApplicationConfiguration m_configuration;
        private bool m_running;
        private uint m_lastSessionId;

        public IServerInternal ServerInternal { get { return m_serverInternal; } }
        public IServerInternal CurrentInstance { get { return m_serverInternal; } }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new MasterNodeManager(server, configuration, null);
        }

        /// <summary>Builds the address space: each node manager in turn, then the references between them.</summary>
        protected override void OnStart(ApplicationConfiguration configuration)
        {
            m_configuration = configuration;
            ServerInternalData server = new ServerInternalData();
            server.NamespaceUris = new List<string> { "http://opcfoundation.org/UA/", configuration.ApplicationUri };
            server.DiagnosticsNodeManager = new DiagnosticsNodeManager(server, configuration);
            server.NodeManager = CreateMasterNodeManager(server, configuration);
            var externalReferences = new Dictionary<NodeId, IList<IReference>>();
            foreach (CustomNodeManager2 manager in server.NodeManager.NodeManagers)
            {
                manager.CreateAddressSpace(externalReferences);
            }
            foreach (KeyValuePair<NodeId, IList<IReference>> entry in externalReferences)
            {
                NodeState target = server.NodeManager.FindNode(entry.Key);
                foreach (IReference reference in entry.Value)
                {
                    target?.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
            m_serverInternal = server;
            m_running = true;
        }

        protected override void OnStop()
        {
            if (!m_running) return;
            m_running = false;
            foreach (CustomNodeManager2 manager in m_serverInternal.NodeManager.NodeManagers)
            {
                manager.DeleteAddressSpace();
                manager.Dispose();
            }
            m_serverInternal.SessionManager.Sessions.Clear();
        }

        /// <summary>
        /// Opens a session. Unless untrusted certificates are accepted, a client certificate must
        /// match a certificate file in the trusted folder; one that does not is written to the
        /// rejected folder.
        /// </summary>
        public virtual Session CreateSession(string name, X509Certificate2 clientCertificate)
        {
            if (!m_running) throw new ServiceResultException(StatusCodes.BadServerHalted);
            SecurityConfiguration security = m_configuration.SecurityConfiguration;
            // Only the thumbprint is compared with the files in the trusted folder; the stack's
            // certificate validator also checks validity dates and the issuer chain before it
            // trusts a certificate.
            if (clientCertificate != null && !security.AutoAcceptUntrustedCertificates && !IsTrusted(security.TrustedPeerCertificates.StorePath, clientCertificate))
            {
                Directory.CreateDirectory(security.RejectedCertificateStore.StorePath);
                File.WriteAllBytes(Path.Combine(security.RejectedCertificateStore.StorePath, clientCertificate.Thumbprint + ".der"), clientCertificate.RawData);
                throw new ServiceResultException(StatusCodes.BadCertificateUntrusted);
            }
            Session session = new Session(new NodeId(++m_lastSessionId, 1), name);
            m_serverInternal.SessionManager.Sessions.Add(session);
            return session;
        }

        public virtual void CloseSession(NodeId sessionId)
        {
            m_serverInternal.SessionManager.Sessions.RemoveAll(session => session.Id.Equals(sessionId));
        }

        private static bool IsTrusted(string folder, X509Certificate2 certificate)
        {
            if (!Directory.Exists(folder)) return false;
            foreach (string file in Directory.GetFiles(folder))
            {
                try
                {
                    if (new X509Certificate2(file).Thumbprint == certificate.Thumbprint) return true;
                }
                catch (Exception)
                {
                    // not a certificate
                }
            }
            return false;
        }

        private class ServerInternalData : IServerInternal
        {
            public IList<string> NamespaceUris { get; set; }
            public ITypeTable TypeTree { get; } = new TypeTable();
            public ServerSystemContext DefaultSystemContext { get; } = new ServerSystemContext();
            public DiagnosticsNodeManager DiagnosticsNodeManager { get; set; }
            public MasterNodeManager NodeManager { get; set; }
            public SessionManager SessionManager { get; } = new SessionManager();
        }
    }

    public interface IServerInternal
    {
        IList<string> NamespaceUris { get; }
        ITypeTable TypeTree { get; }
        ServerSystemContext DefaultSystemContext { get; }
        DiagnosticsNodeManager DiagnosticsNodeManager { get; }
        MasterNodeManager NodeManager { get; }
        SessionManager SessionManager { get; }
    }

    public class SessionManager
    {
        internal readonly List<Session> Sessions = new List<Session>();

        public IList<Session> GetSessions() { return Sessions.ToArray(); }
    }

    public class Session
    {
        public Session(NodeId id, string sessionName) { Id = id; SessionName = sessionName; }
        public NodeId Id { get; }
        public string SessionName { get; }
    }

    public class OperationContext
    {
        public Session Session { get; set; }
        public DiagnosticsMasks DiagnosticsMask { get; set; }
    }

    public class ServerSystemContext : SystemContext
    {
        /// <summary>
        /// The operation context is ignored and a blank context is returned, unlike the stack,
        /// whose copy carries the given operation context.
        /// </summary>
        public ServerSystemContext Copy(OperationContext context) { return new ServerSystemContext(); }
    }

    public class LocalReference
    {
        public LocalReference(NodeId sourceId, NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            SourceId = sourceId; ReferenceTypeId = referenceTypeId; IsInverse = isInverse; TargetId = targetId;
        }

        public NodeId SourceId { get; }
        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeId TargetId { get; }
    }

    public interface IMonitoredItem
    {
        object ManagerHandle { get; }
        uint Id { get; }
        uint ClientHandle { get; }
        bool Publish(OperationContext context, Queue<MonitoredItemNotification> notifications);
    }

    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    /// <summary>Hands each call on to every node manager in turn; what none of them processed is unknown.</summary>
    public class MasterNodeManager
    {
        private long m_globalIdCounter;

        /// <summary>
        /// dynamicNamespaceUri is ignored, and only the diagnostics manager is placed ahead of the
        /// additional ones; the stack's master node manager also registers that namespace and adds
        /// its own core node manager.
        /// </summary>
        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params CustomNodeManager2[] additionalManagers)
        {
            NodeManagers = new List<CustomNodeManager2> { server.DiagnosticsNodeManager };
            NodeManagers.AddRange(additionalManagers);
        }

        internal List<CustomNodeManager2> NodeManagers { get; }

        internal NodeState FindNode(NodeId nodeId)
        {
            return NodeManagers.Select(manager => manager.FindPredefinedNode(nodeId, null)).FirstOrDefault(node => node != null);
        }

        public void RemoveReferences(List<LocalReference> referencesToRemove)
        {
            foreach (LocalReference reference in referencesToRemove)
            {
                FindNode(reference.SourceId)?.RemoveReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
            }
        }

        public void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors, IList<IMonitoredItem> monitoredItems)
        {
            foreach (CustomNodeManager2 manager in NodeManagers)
            {
                manager.CreateMonitoredItems(context, subscriptionId, publishingInterval, timestampsToReturn, itemsToCreate, errors, filterErrors, monitoredItems, ref m_globalIdCounter);
            }
            MarkUnprocessed(itemsToCreate.Select(item => item.Processed).ToArray(), errors);
        }

        public void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors)
        {
            foreach (CustomNodeManager2 manager in NodeManagers)
            {
                manager.ModifyMonitoredItems(context, timestampsToReturn, monitoredItems, itemsToModify, errors, filterErrors);
            }
            MarkUnprocessed(itemsToModify.Select(item => item.Processed).ToArray(), errors);
        }

        public void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<ServiceResult> errors)
        {
            bool[] processed = new bool[monitoredItems.Count];
            foreach (CustomNodeManager2 manager in NodeManagers)
            {
                manager.SetMonitoringMode(context, monitoringMode, monitoredItems, processed, errors);
            }
            MarkUnprocessed(processed, errors);
        }

        public void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<ServiceResult> errors)
        {
            bool[] processed = new bool[monitoredItems.Count];
            foreach (CustomNodeManager2 manager in NodeManagers)
            {
                manager.DeleteMonitoredItems(context, monitoredItems, processed, errors);
            }
            MarkUnprocessed(processed, errors);
        }

        private static void MarkUnprocessed(bool[] processed, IList<ServiceResult> errors)
        {
            for (int i = 0; i < processed.Length; i++)
            {
                if (!processed[i]) errors[i] = StatusCodes.BadNodeIdUnknown;
            }
        }
    }

    public class CustomNodeManager2 : IDisposable
    {
        private readonly Dictionary<NodeId, NodeState> m_predefinedNodes = new Dictionary<NodeId, NodeState>();

        public CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server;
            SystemContext = server.DefaultSystemContext;
            // Only the first namespace URI is registered and gives NamespaceIndex; the stack
            // registers every URI passed.
            if (!server.NamespaceUris.Contains(namespaceUris[0])) server.NamespaceUris.Add(namespaceUris[0]);
            NamespaceIndex = (ushort)server.NamespaceUris.IndexOf(namespaceUris[0]);
        }

        public ushort NamespaceIndex { get; }
        public ServerSystemContext SystemContext { get; }
        public IServerInternal Server { get; }

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

        public virtual void DeleteAddressSpace()
        {
            lock (m_predefinedNodes) m_predefinedNodes.Clear();
        }

        /// <summary>
        /// The base methods for monitored items do nothing in this stub, so items are handled only
        /// where a derived manager overrides them; the stack's CustomNodeManager2 implements all
        /// four.
        /// </summary>
        public virtual void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter) { }

        public virtual void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors) { }

        public virtual void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors) { }

        public virtual void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors) { }

        /// <summary>Adds the node and its children.</summary>
        protected virtual void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            lock (m_predefinedNodes) m_predefinedNodes[node.NodeId] = node;
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            node.GetChildren(context, children);
            foreach (BaseInstanceState child in children) AddPredefinedNode(context, child);
        }

        public NodeState FindPredefinedNode(NodeId nodeId, Type expectedType)
        {
            NodeState node;
            lock (m_predefinedNodes) m_predefinedNodes.TryGetValue(nodeId, out node);
            return expectedType == null || expectedType.IsInstanceOfType(node) ? node : null;
        }

        /// <summary>Takes the node and its children out of the address space and out of its parent.</summary>
        protected virtual bool DeleteNode(ServerSystemContext context, NodeId nodeId)
        {
            NodeState node = FindPredefinedNode(nodeId, null);
            if (node == null) return false;
            // The references collected by RemovePredefinedNode are dropped here, while the stack
            // hands them to the master node manager's RemoveReferences.
            RemovePredefinedNode(context, node, new List<LocalReference>());
            BaseInstanceState instance = node as BaseInstanceState;
            instance?.Parent?.RemoveChild(instance);
            node.ChangeMasks |= NodeStateChangeMasks.Deleted;
            return true;
        }

        /// <summary>Removes the node and its children, and collects the references that other managers' nodes hold to them.</summary>
        protected virtual void RemovePredefinedNode(ISystemContext context, NodeState node, List<LocalReference> referencesToRemove)
        {
            lock (m_predefinedNodes) m_predefinedNodes.Remove(node.NodeId);
            List<IReference> references = new List<IReference>();
            node.GetReferences(context, references);
            foreach (IReference reference in references.Where(r => !IsNodeIdInNamespace(r.TargetId)))
            {
                referencesToRemove.Add(new LocalReference(reference.TargetId, reference.ReferenceTypeId, !reference.IsInverse, node.NodeId));
            }
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            node.GetChildren(context, children);
            foreach (BaseInstanceState child in children) RemovePredefinedNode(context, child, referencesToRemove);
        }

        protected bool IsNodeIdInNamespace(NodeId nodeId)
        {
            return nodeId != null && nodeId.NamespaceIndex == NamespaceIndex;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>Holds the standard nodes of namespace 0: the Objects folder and the Server object.</summary>
    public class DiagnosticsNodeManager : CustomNodeManager2
    {
        public DiagnosticsNodeManager(IServerInternal server, ApplicationConfiguration configuration)
            : base(server, configuration, "http://opcfoundation.org/UA/")
        {
        }

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            FolderState objects = new FolderState(null);
            objects.Create(SystemContext, ObjectIds.ObjectsFolder, new QualifiedName("Objects"), null, false);
            objects.TypeDefinitionId = ObjectTypeIds.FolderType;
            ServerObjectState server = new ServerObjectState(objects);
            server.Create(SystemContext, ObjectIds.Server, new QualifiedName("Server"), null, false);
            objects.AddReference(ReferenceTypeIds.Organizes, false, server.NodeId);
            server.AddReference(ReferenceTypeIds.Organizes, true, objects.NodeId);
            AddPredefinedNode(SystemContext, objects);
            AddPredefinedNode(SystemContext, server);
        }
    }
}

namespace Opc.Ua.Client
{
    /// <summary>
    /// Empty in this stub; the client library's MonitoredItem has members for its settings and
    /// notifications.
    /// </summary>
    public class MonitoredItem { }

    public class MonitoredItemNotificationEventArgs : EventArgs { }
}
