/*
 * Exposes a folder named after the machine under the standard Objects folder, plus a time-bias
 * property on the Server object, and keeps data-change monitored items on nodes this manager owns.
 * Native callers push values through UpdateTag or UpdateTagWithTimestamp. The node's change masks
 * are then cleared, which sends the new value to its monitored items. Value items whose variable
 * has a positive MinimumSamplingInterval are also put on a sampled list that a shared timer scans.
 * Creating, modifying, deleting and switching modes of monitored items, tag updates and the timer
 * scan all run under the single m_cs lock, so they never interleave.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Opc.Ua;
using Opc.Ua.Server;
using System.IO; 
using System.Xml.Serialization; 
using OpcUaServer;

partial class CAOPCUANodeMgr : CustomNodeManager2
{
    private List<Opc.Ua.NodeState> m_rootNotifiers;
    private Opc.Ua.FolderState m_root;
    private Opc.Ua.BaseObjectState m_ioLogik;
    private List<Opc.Ua.BaseInstanceState> m_ModuleList;
    private IServerInternal m_server;
    private Opc.Ua.Server.ServerSystemContext m_systemContext;
    private IList<string> m_namespaceUris;
    unsafe private ushort* m_pnamespaceIndexes;
    private List<CDataChangeMonitoredItem> m_sampledItems;
    private double m_minimumSamplingInterval;
    /// <summary>
    /// Lock object shared by every public entry point and the timer callback. Monitor is
    /// re-entrant, so helpers that lock it again while the caller already holds it do not deadlock.
    /// </summary>
    private Object m_cs = new Object();
    /// <summary>
    /// Last numeric identifier handed out by GenerateNodeId. It is incremented before use, so the
    /// first id issued is 1.
    /// </summary>
    private UInt32 m_dwNextNodeId = 0;
    /// <summary>
    /// Maps the NodeId.Format() string of each created node to its NodeId. Keys must be formatted
    /// the same way that RemoveTag rebuilds them from the native string, or removal misses the
    /// entry.
    /// </summary>
    private Dictionary<string, NodeId> m_NodeDictionary = new Dictionary<string, NodeId>();
    /// <summary>
    /// Created lazily by CreateSampledItem and disposed by DeleteSampledItem once the sampled list
    /// is empty, so it only runs while at least one sampled item exists.
    /// </summary>
    private System.Threading.Timer m_samplingTimer;


   /// <summary>
   /// Does any initialization required before the address space can be used.
   /// The externalReferences is an out parameter that allows the node manager to link to nodes
   /// in other node managers. For example, the 'Objects' node is managed by the CoreNodeManager and
   /// should have a reference to the root folder node(s) exposed by this node manager.  
   /// </summary> 
   public override void CreateAddressSpace(IDictionary<Opc.Ua.NodeId, IList<Opc.Ua.IReference>> externalReferences)
    {
        // Filled by TryGetValue below, or replaced by a new list when the Objects folder has no
        // entry yet.
        IList<Opc.Ua.IReference> references = null;
        Utils.Trace("CAOPCUANodeMgr::CreateAddressSpace begin");  

        // this managers root folder.
        base.CreateAddressSpace(externalReferences);

        // create the root folder
        m_root = new Opc.Ua.FolderState(null);
        // Takes the next generated numeric id; on a freshly built manager this is 1.
        m_root.NodeId = this.GenerateNodeId();
        m_root.BrowseName = new Opc.Ua.QualifiedName(System.Environment.MachineName, NamespaceIndex); 
        m_root.DisplayName = m_root.BrowseName.Name;
        m_root.TypeDefinitionId = Opc.Ua.ObjectTypeIds.FolderType;

        references = null;

        // Other node managers may already have added references to the Objects folder, so an
        // existing list is reused rather than overwritten.
        if (!externalReferences.TryGetValue(Opc.Ua.ObjectIds.ObjectsFolder, out references))
        {
            references = new List<Opc.Ua.IReference>();
            externalReferences[Opc.Ua.ObjectIds.ObjectsFolder] = references;
        }

        // organize the root by nodemanager_server/client nodeset.
        m_root.AddReference(Opc.Ua.ReferenceTypeIds.Organizes, true, Opc.Ua.ObjectIds.ObjectsFolder); 

        // Objects folder has an inverse reference to the root folder.
        references.Add(new Opc.Ua.NodeStateReference(Opc.Ua.ReferenceTypeIds.Organizes, false, m_root.NodeId));

        // Registers the root with the base manager so FindPredefinedNode and browsing can locate
        // it.
        AddPredefinedNode(SystemContext, m_root);

        // add node to dictionary.
        m_NodeDictionary.Add(m_root.NodeId.Format(), m_root.NodeId); 

        Utils.Trace("CAOPCUANodeMgr::CreateAddressSpace end");

        // Runs after the root exists. It adds the time-bias property to the Server object, which
        // is owned by the diagnostics node manager, not to this manager's folder.
        CreateServerTimezoneNode();
    }


    public override void DeleteAddressSpace()
    {
        base.DeleteAddressSpace();
    }

   /// <summary>
   /// Used to recieve notifications when monitored items are created or deleted. 
   /// </summary>
    public override void CreateMonitoredItems(OperationContext context, UInt32 subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors, IList<IMonitoredItem> monitoredItems, ref long globalIdCounter)
    {
        MonitoringFilterResult filterResult = null;
        MonitoredItemCreateRequest itemToCreate;
        ReadValueId itemToMonitor;
        IMonitoredItem result = null;
        IMonitoredItem monitoredItem = null;
        MonitoringFilterResult filterResult2 = null;
        ServerSystemContext systemContext = m_systemContext.Copy(context);
        // Shared across all items in this request so repeated lookups of the same NodeId reuse the
        // result.
        Dictionary<NodeId, NodeState> cache = new Dictionary<NodeId, NodeState>();
        List<ReadWriteOperationState> states = new List<ReadWriteOperationState>();
        lock (m_cs)
        {


            // First pass: items that target nodes needing no validation are created immediately.
            // The others are recorded in states for the second pass.
            for (int i = 0; i < itemsToCreate.Count; i++)
            {
                itemToCreate = itemsToCreate[i];

                if (itemToCreate.Processed)
                {
                    // Already claimed by another node manager.
                    continue;
                }

                itemToMonitor = itemToCreate.ItemToMonitor;
                NodeState source = this.GetManagerHandle(systemContext, itemToMonitor.NodeId, cache) as NodeState;

                // GetManagerHandle returns null for ids outside this namespace or unknown here.
                // The item stays unprocessed so another node manager can take it.
                if (source == null)
                {
                    continue;
                }

                itemToCreate.Processed = true;

                if (source.ValidationRequired)
                {
                    // Placeholder error. If validation in the second pass fails, the item keeps
                    // this code and is still marked processed.
                    errors[i] = StatusCodes.BadNodeIdUnknown;
                    ReadWriteOperationState state = new ReadWriteOperationState();
                    state.Source = source;
                    state.Index = i;
                    states.Add(state);
                    continue;
                }

                filterResult = null;
                monitoredItem = null;

                errors[i] = CreateMonitoredItem(systemContext, source, subscriptionId, publishingInterval, context.DiagnosticsMask, timestampsToReturn, itemToCreate, ref globalIdCounter, out filterResult, out monitoredItem);
                filterErrors[i] = filterResult;

                // On a bad result monitoredItems[i] is left untouched, while errors and
                // filterErrors still carry the outcome.
                if (ServiceResult.IsBad(errors[i]))
                {
                    continue;
                }

                monitoredItems[i] = monitoredItem;

            }

            // check if a predefined node needs validation.
            if (states.Count > 0)
            {
                // Second pass: each deferred node is validated and, only on success, created
                // through the same path as the first pass.
                for (int i = 0; i < states.Count; i++)
                {
                    ReadWriteOperationState state = states[i];

                    if (!ValidateNode(systemContext, state.Source))
                    {
                        continue;
                    }

                    itemToCreate = itemsToCreate[state.Index];

                    filterResult2 = null;
                    result = null;

                    errors[state.Index] = CreateMonitoredItem(systemContext, state.Source, subscriptionId, publishingInterval, context.DiagnosticsMask, timestampsToReturn, itemToCreate, ref globalIdCounter, out filterResult2, out result);
                    filterErrors[state.Index] = filterResult2;

                    if (ServiceResult.IsBad(errors[state.Index]))
                    {
                        continue;
                    }

                    monitoredItems[state.Index] = result;
                }
            }

        }

    }

   /// <summary>
   /// Used to recieve notifications when monitored items are deleted.
   /// </summary> 
    public override void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
    {
        
        // Reset before each call because DeleteMonitoredItem sets it only for items on nodes this
        // manager owns.
        bool processed = false;
        ServerSystemContext systemContext = m_systemContext.Copy(context);

        Monitor.Enter(m_cs);
        try
        {
            // Items already handled by another node manager are skipped. processedItems is updated
            // in place so later managers skip those handled here.
            for (int i = 0; i < monitoredItems.Count; i++)
            {
                if (processedItems[i])
                {
                    continue;
                }

                processed = false;
                errors[i] = DeleteMonitoredItem(systemContext, monitoredItems[i], out processed);
                processedItems[i] = processed;
            }
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
    }



   /// <summary>
   /// Allows the node manager to participate in the monitored item modify sequence. 
   /// </summary>
    public override void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems, IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors)
    {    
    
        MonitoredItemModifyRequest itemToModify;
        MonitoringFilterResult filterResult = null;
        ServerSystemContext systemContext = m_systemContext.Copy(context);

        Monitor.Enter(m_cs);
        try
        {
            // itemsToModify is indexed in parallel with monitoredItems. Processed is set inside
            // ModifyMonitoredItem only for items on predefined nodes of this manager.
            for (int i = 0; i < monitoredItems.Count; i++)
            {
                itemToModify = itemsToModify[i];

                if (itemToModify.Processed)
                {
                    continue;
                }

                filterResult = null;
                errors[i] = ModifyMonitoredItem(systemContext, context.DiagnosticsMask, timestampsToReturn, monitoredItems[i], itemToModify, out filterResult);
                filterErrors[i] = filterResult;
            }
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
 
    }



   /// <summary>
   /// Finds the data change item and, if found, sets the monitoring mode.
   /// </summary>
    protected virtual ServiceResult SetMonitoringMode(ISystemContext context, IMonitoredItem monitoredItem, MonitoringMode monitoringMode, out bool processed)     
    {
        processed = false;

        // Items created by this manager carry a CMonitoredNode as their manager handle. Any other
        // handle means the item belongs elsewhere, so it returns Good with processed left false.
        CMonitoredNode node = monitoredItem.ManagerHandle as CMonitoredNode;

        // check if the item is monitoring a predefined node.
        if (node == null)
        {
            return ServiceResult.Good;
        }

        NodeState source = this.FindPredefinedNode(node.Node.NodeId, null);

        if (source == null)
        {
            return ServiceResult.Good;
        }

        processed = true;


        // Every item reaching this point was created here by CreateMonitoredItem, which only
        // builds CDataChangeMonitoredItem instances.
        CDataChangeMonitoredItem dataMonitoredItem = monitoredItem as CDataChangeMonitoredItem;
        

        // report a initial data change event if item disabled.
        if (dataMonitoredItem.SetMonitoringMode(monitoringMode) == MonitoringMode.Disabled && monitoringMode != MonitoringMode.Disabled)
        {
            // Defaults used if the current value cannot be filled in below.
            DataValue value = new DataValue();
            value.Value = null;
            value.ServerTimestamp = DateTime.UtcNow;
            value.SourceTimestamp = DateTime.MinValue;
            value.StatusCode = StatusCodes.Good;
            ServiceResult error = StatusCodes.Good;


            // Only variables have a value to send. A predefined non-variable node yields Bad after
            // the mode has already been changed.
            BaseVariableState variable = source as BaseVariableState;

            if (variable == null)
            {
                return StatusCodes.Bad;
            }

            // check access level.
            if ((variable.AccessLevel & AccessLevels.CurrentRead) == 0)
            {
                // The value is still queued, but carries BadNotReadable as the error, so the
                // client sees the access failure instead of silence.
                error = StatusCodes.BadNotReadable;
            }

            // get the current value.
            if (variable.Timestamp == DateTime.MinValue)
            {
                // A variable never written has MinTime. Stamping it with the current time gives
                // the first notification a usable source timestamp, and later calls keep that
                // stamp.
                variable.Timestamp = DateTime.UtcNow;
            }

            value.Value = variable.Value;
            value.SourceTimestamp = variable.Timestamp;
            value.StatusCode = variable.StatusCode;

            // queue first value.
            dataMonitoredItem.QueueValue(value, error);
        }

        return ServiceResult.Good;
      
    }

   /// <summary>
   /// Used to recieve notifications when the monitoring mode for monitored items is changed.
   /// </summary>
   /// <remarks>
   /// Sets sampling for a monitored item if sampling is supported by that item.
   /// </remarks>
    public override void SetMonitoringMode(Opc.Ua.Server.OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors)
    {

        Utils.Trace("[CAOPCUANodeMgr::SetMonitoringMode] begin");
        
        ServerSystemContext systemContext = m_systemContext.Copy(context);

        Monitor.Enter(m_cs);
        try
        {
            // Mode changes are applied one item at a time. The per-item result goes to errors[i],
            // and processedItems[i] tells later node managers whether this one owned the item.
            for (int i = 0; i < monitoredItems.Count; i++)
            {
                if (processedItems[i])
                {
                    continue;
                }

                bool processed = false;
                errors[i] = this.SetMonitoringMode(systemContext, monitoredItems[i], monitoringMode, out processed);
                processedItems[i] = processed; 
            }

        Utils.Trace("[CAOPCUANodeMgr::SetMonitoringMode] end");
        }
        finally
        {
            Monitor.Exit(m_cs);
        }

    }

    /// <summary>
    /// Returns an HRESULT-style code to native callers: 0 on success, E_FAIL when the node is
    /// missing, the cast fails or an update throws.
    /// </summary>
    unsafe public int UpdateTag(char* sNodeId, tagVARIANT Value, ushort Quality)
    {
        Monitor.Enter(m_cs);
        try
        {
            // sNodeId must be a null-terminated UTF-16 string. A node that is not a DataItemState
            // throws on the cast; the catch logs it and the method returns E_FAIL.
            DataItemState variable = (DataItemState)FindNodeByNodeId(sNodeId);

            // The cast of a null lookup result is null rather than an exception, so an unknown id
            // reaches this check.
            if (variable == null)
                return unchecked((int)0x80004005); // E_FAIL


            // 1 when AccessLevel is anything other than exactly CurrentRead. For example,
            // CurrentRead|CurrentWrite gives 1 and CurrentRead alone gives 0. The flag is passed
            // on to UpdateVariable.
            int mask = (variable.AccessLevel != AccessLevels.CurrentRead ? 1 : 0);

            BaseVariableState baseVariable = variable;
            UpdateVariable(SystemContext, Value, Quality, mask, ref baseVariable);
            // Clearing the change masks with children included pushes the new value to the node's
            // monitored items. Without it, subscribers would not see the update until the next
            // sample.
            variable.ClearChangeMasks(SystemContext, true);

        }
        catch (Exception ex)
        {
             System.Diagnostics.Debug.WriteLine("[CAOPCUANodeMgr::UpdateTag] Exception. {0}", ex.Message);
             return unchecked((int)0x80004005); // E_FAIL
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
        return 0;
    }

    /// <summary>
    /// Same flow as UpdateTag, but the caller's timestamp replaces the one left by UpdateVariable.
    /// </summary>
    unsafe public int UpdateTagWithTimestamp(char* sNodeId, tagVARIANT Value, ushort Quality, DateTime timestamp)
    {
        Monitor.Enter(m_cs);
        try
        {
            DataItemState variable = (DataItemState)FindNodeByNodeId(sNodeId);

            if (variable == null)
                return unchecked((int)0x80004005); // E_FAIL


            int mask = (variable.AccessLevel != AccessLevels.CurrentRead ? 1 : 0);

            BaseVariableState baseVariable = variable;
            UpdateVariable(SystemContext, Value, Quality, mask, ref baseVariable);
            // Set after UpdateVariable and before ClearChangeMasks, so the notifications carry
            // this timestamp and not one chosen during the update.
            variable.Timestamp = timestamp;
            variable.ClearChangeMasks(SystemContext, true);

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[CAOPCUANodeMgr::UpdateTagWithTimestamp] Exception. {0}", ex.Message);
            return unchecked((int)0x80004005); // E_FAIL
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
        return 0;
    }

    /// <summary>
    /// Unlike the update methods there is no catch here. A node that is not a BaseDataVariableState
    /// throws to the caller after the lock is released. A missing node returns E_FAIL.
    /// </summary>
    unsafe public int RemoveTag(char* sNodeId)
    {
        Monitor.Enter(m_cs);
        try
        {
            BaseDataVariableState variable = (BaseDataVariableState)FindNodeByNodeId(sNodeId);

            if (variable == null)
                return unchecked((int)0x80004005); // E_FAIL

            List<Opc.Ua.Server.LocalReference> referencesToRemove = new List<Opc.Ua.Server.LocalReference>();
            // The node is deleted from the address space first. RemovePredefinedNode then collects
            // references held by other node managers, which must be removed through the master
            // node manager.
            DeleteNode(SystemContext, variable.NodeId);
            RemovePredefinedNode(SystemContext, variable, referencesToRemove);

            if (referencesToRemove.Count > 0)
            {
                m_server.NodeManager.RemoveReferences(referencesToRemove);
            }

            variable.ClearChangeMasks(SystemContext, true);

            // Rebuilds the dictionary key from the native string. Dictionary.Remove returns false
            // without throwing when no entry matches.
            string strNodeId = new String(sNodeId);
            m_NodeDictionary.Remove(strNodeId);
            return 0;
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
    }

   /// <summary>
   /// Does the data change scan.
   /// </summary>
   /// <remarks>
   /// Called by the sampling timer at a fixed interval.
   /// </remarks>
    public void DoSample(object state)
    {
        // Runs on a thread-pool thread from the timer. Taking m_cs keeps the sampled list from
        // changing under the loop.
        Monitor.Enter(m_cs);

            try
            {

                for (int i = 0; i < m_sampledItems.Count; i++)
                {
                    // get the sampled item to check.
                    CDataChangeMonitoredItem monitoredItem = m_sampledItems[i];

                    // the data change is applied if the sampling timeout has expired.
                    if (monitoredItem.GetTimeToNextSample() < m_minimumSamplingInterval)
                    {
                        // The remaining time is compared with one timer tick. An item due within
                        // the next tick is sampled now rather than late. The timer's state
                        // argument is passed through cast as NodeState.
                        monitoredItem.ValueChanged(SystemContext, (NodeState)state);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged and swallowed so a failing item cannot stop the timer
                // callback.
                Utils.Trace(e, "Unexpected error during diagnostics scan.");
            }
            finally
            {
                Monitor.Exit(m_cs);
            }

    }


    //=============================Private Methods================================



   /// <summary>
   /// Generates an unique node id.
   /// </summary>  
    private NodeId GenerateNodeId()
    {
        // No lock is taken here. UInt32 arithmetic is unchecked by default, so after 4294967295
        // the counter wraps to 0 and ids start repeating.
        m_dwNextNodeId++;
        return new Opc.Ua.NodeId(m_dwNextNodeId, NamespaceIndex);
    }




    /// <summary>
    /// Creates a child object under nodeParent with a fresh numeric id. It links it both as a child
    /// and by an Organizes reference, records it in the dictionary, and registers it as predefined.
    /// The dictionary Add throws if the formatted id already exists.
    /// </summary>
    private BaseObjectState CreateObjNode(BaseObjectState nodeParent, string sDisplayName, string sQualifiedName)
    {
        BaseObjectState node = null;
        QualifiedName qn = new QualifiedName(sQualifiedName, NamespaceIndex); 
        node = new BaseObjectState(nodeParent);
        node.Create(SystemContext, GenerateNodeId(), qn, null, true); 
        node.BrowseName = qn; 
        node.DisplayName = sDisplayName;
        node.TypeDefinitionId = Opc.Ua.ObjectTypeIds.BaseObjectType;

        nodeParent.AddChild(node); 

        nodeParent.AddReference(Opc.Ua.ReferenceTypeIds.Organizes, false, node.NodeId); 

        // add node to dictionary.
        m_NodeDictionary.Add(node.NodeId.Format(), node.NodeId); 
 
        AddPredefinedNode(SystemContext, node);

        return node;
    }


    /// <summary>
    /// Raises the request to the variable's minimum, then rounds up to a multiple of the server's
    /// base interval. Example with base 100 and variable minimum 50: a request of 250 gives 250 %
    /// 100 = 50, then Truncate(2.5)+1 = 3, so 300. A request of 30 is raised to 50, then 50 % 100 ≠
    /// 0 gives 1 × 100 = 100. A request of 400 stays 400. The modulo casts to int, so the base
    /// interval must be at least 1.
    /// </summary>
    private double CalculateSamplingInterval(BaseVariableState variable, double samplingInterval)
    {
        // adjust the sampling interval if smaller than minimum
        if (samplingInterval < variable.MinimumSamplingInterval)
        {
            samplingInterval = variable.MinimumSamplingInterval;
        }
        // round interval to next multiple of the internal sampling interval of the server
        if (((int)samplingInterval % (int)m_minimumSamplingInterval) != 0)
        {
            // Count of base intervals, rounded up.
            samplingInterval = Math.Truncate(samplingInterval / m_minimumSamplingInterval) + 1;
            samplingInterval = m_minimumSamplingInterval * samplingInterval;
        }

        return samplingInterval;
    }

    private void CreateSampledItem(double samplingInterval, CDataChangeMonitoredItem monitoredItem)
    {
        // Adding the same item twice would make DoSample trigger it twice per tick, and
        // DeleteSampledItem removes only one entry.
        m_sampledItems.Add(monitoredItem);

        if (m_samplingTimer == null)
        {
            int interval = (int)m_minimumSamplingInterval;
            // The first sampled item starts the timer, with both the due time and the period equal
            // to the base interval. Every item then shares this one timer.
            m_samplingTimer = new System.Threading.Timer(new TimerCallback(DoSample), null, interval, interval);
        }
    }

    private void DeleteSampledItem(CDataChangeMonitoredItem monitoredItem)
    {
        for (int ii = 0; ii < m_sampledItems.Count; ii++)
        {
            // Matches by reference and removes only the first occurrence.
            if (Object.ReferenceEquals(monitoredItem, m_sampledItems[ii]))
            {
                m_sampledItems.RemoveAt(ii);
                break;
            }
        }
        
        if (m_sampledItems.Count == 0)
        {
            // Read into a local before disposing. The field is cleared so the next
            // CreateSampledItem starts a fresh timer.
            System.Threading.Timer timer = m_samplingTimer;
            
            if (timer != null)
            {
                timer.Dispose();
                m_samplingTimer = null;
            }   
        }
     }

    /// <summary>
   /// Creates a new monitored item.
   /// </summary>
    protected virtual ServiceResult CreateMonitoredItem(
        ISystemContext context,
        NodeState source,
        uint subscriptionId,
        double publishingInterval,
        DiagnosticsMasks diagnosticsMasks,
        TimestampsToReturn timestampsToReturn,
        MonitoredItemCreateRequest itemToCreate,
        ref long globalIdCounter,
        out MonitoringFilterResult filterError,
        out IMonitoredItem monitoredItem)
    {
        ServiceResult result;
        DataChangeFilter filter = null;
        Opc.Ua.Range range = null;

        filterError = null;

        // check for valid handle.
        monitoredItem = null;


        // get the default attribute value.            
        Opc.Ua.DataValue value = new Opc.Ua.DataValue();
        value.Value = null;
        value.ServerTimestamp = DateTime.UtcNow;
        value.SourceTimestamp = DateTime.MinValue;
        value.StatusCode = StatusCodes.Good;

        // check if the node is a predefined node.
        BaseVariableState defaultVariable = FindPredefinedNode(source.NodeId, null) as BaseVariableState;

        if (defaultVariable == null)
        {
            result = StatusCodes.Bad;
            Debug.WriteLine("[CAOPCUANodeMgr::CreateMonitoredItem] Can not find predefined node {0}; {1}", source.DisplayName, source.NodeId);
            return result;
        }

        // get the current value.
        if (defaultVariable.Timestamp == DateTime.MinValue)
        {
            // Same MinTime stamping as in SetMonitoringMode, so the variable gets a real timestamp
            // the first time it is monitored.
            defaultVariable.Timestamp = DateTime.UtcNow;
        }

        value.Value = defaultVariable.Value;
        value.SourceTimestamp = defaultVariable.Timestamp;

        // construct the result. 
        result = StatusCodes.Good;

        // validate the parameters.
        MonitoringParameters parameters = itemToCreate.RequestedParameters;

        filter = null;
        range = null;

        // A filter is optional. When present it must pass ValidateDataChangeFilter, or its error
        // is returned and no item is created.
        if (!ExtensionObject.IsNull(parameters.Filter))
        {
            result = ValidateDataChangeFilter(
                context,
                source,
                itemToCreate.ItemToMonitor.AttributeId,
                parameters.Filter,
                out filter,
                out range);

            if (ServiceResult.IsBad(result))
            {
                return result;
            }
        }

        // get the node to monitor.  
        CMonitoredNode node = source.Handle as CMonitoredNode;

        // create a new node.
        if (node == null)
        {
            // create a new handle.
            node = new CMonitoredNode(m_server, this, source);
            // store the weak reference.
            source.Handle = node;
        }

        // get the unique identifier.
        uint id = Utils.IncrementIdentifier(ref globalIdCounter);
        // A negative request means the client wants the default. For example, -1 with a 500 ms
        // publishing interval becomes 500.
        double samplingInterval = itemToCreate.RequestedParameters.SamplingInterval;

        // set the default sampling interval.
        if (samplingInterval < 0)
        {
            samplingInterval = publishingInterval;
        }

        bool isSampled = false;

        // check if sampling is available for variable.
        if (itemToCreate.ItemToMonitor.AttributeId == Attributes.Value)
        {
            // Only the Value attribute can be timer-sampled. Other attributes keep the requested
            // or default interval and never join the sampled list.
            BaseVariableState variable = source as BaseVariableState;

            // A variable with MinimumSamplingInterval of 0 is not put on the timer. It is reported
            // only when its change masks are cleared, as in UpdateTag.
            if (variable.MinimumSamplingInterval > 0)
            {
                samplingInterval = CalculateSamplingInterval(variable, samplingInterval);
                isSampled = true;
            }
        }

        NumericRange indexRange = itemToCreate.ItemToMonitor.ParsedIndexRange;

            // create the item.
            CDataChangeMonitoredItem datachangeItem = node.CreateDataChangeItem(
                context,
                id,
                itemToCreate.ItemToMonitor.AttributeId,
                indexRange,
                itemToCreate.ItemToMonitor.DataEncoding,
                diagnosticsMasks,
                timestampsToReturn,
                itemToCreate.MonitoringMode,
                itemToCreate.RequestedParameters.ClientHandle,
                samplingInterval,
                itemToCreate.RequestedParameters.QueueSize,
                itemToCreate.RequestedParameters.DiscardOldest,
                filter,
                range,
                true);

            // check if sampling is required.
            if (isSampled)
            {
                // Adds the item to the timer scan, starting the timer if this is the first sampled
                // item.
                CreateSampledItem(samplingInterval, datachangeItem);
            }
            
            monitoredItem = datachangeItem;

        return ServiceResult.Good;
    }

   /// <summary>
   /// Frees any resources allocated for the monitored item.
   /// </summary>
    protected virtual ServiceResult DeleteMonitoredItem(ISystemContext context, IMonitoredItem monitoredItem, out bool processed)
    {
        processed = false;

        // Items from other node managers return Good with processed false, so the caller leaves
        // them for the next manager.
        CMonitoredNode node = monitoredItem.ManagerHandle as CMonitoredNode;

        // check if the item is monitoring a predefined node.
        if (node == null)
        {
            return ServiceResult.Good;
        }

        if (FindPredefinedNode(node.Node.NodeId, null) == null)
        {
            return ServiceResult.Good;
        }

        processed = true;


        CDataChangeMonitoredItem dataMonitoredItem = monitoredItem as CDataChangeMonitoredItem;

        // stop monitoring sampled variables.
        if (dataMonitoredItem.AttributeId == Attributes.Value)
        {
            BaseVariableState variable = node.Node as BaseVariableState;

            if (variable.MinimumSamplingInterval > 0)
            {
                DeleteSampledItem(dataMonitoredItem);
            }
        }

        // Detaches the item from the shared CMonitoredNode. Other items on the same node are
        // unaffected.
        node.DeleteItem(dataMonitoredItem);

        return ServiceResult.Good;

    }

   /// <summary>
   /// Modifies an monitored item.
   /// </summary>
    protected virtual ServiceResult ModifyMonitoredItem(
        ISystemContext context,
        DiagnosticsMasks diagnosticsMasks,
        TimestampsToReturn timestampsToReturn,
        IMonitoredItem monitoredItem,
        MonitoredItemModifyRequest itemToModify,
        out MonitoringFilterResult filterError)
    {
        Utils.Trace("[CAOPCUANodeMgr::ModifyMonitoredItem] begin");

        filterError = null;

        // check for valid handle.
        CMonitoredNode node = monitoredItem.ManagerHandle as CMonitoredNode;


        // check if the item is monitoring a predefined node.
        if (node == null)
        {
            return ServiceResult.Good;
        }

        // check if the node is a predefined node.
        if (FindPredefinedNode(node.Node.NodeId, null) == null)
        {
            return ServiceResult.Good;
        }

        // Marked processed before the filter check, so a filter error is reported by this manager
        // instead of the request going to another.
        itemToModify.Processed = true;

        // update item.
        CDataChangeMonitoredItem dataChangeMonitor = monitoredItem as CDataChangeMonitoredItem;

        // validate the parameters.
        MonitoringParameters parameters = itemToModify.RequestedParameters;


        DataChangeFilter filter = null;
        Opc.Ua.Range range = null;

        // A missing filter leaves filter and range null, and these are then passed to Modify.
        if (!ExtensionObject.IsNull(parameters.Filter))
        {
            ServiceResult result = ValidateDataChangeFilter(
                context,
                node.Node,
                dataChangeMonitor.AttributeId,
                parameters.Filter,
                out filter,
                out range);

            if (ServiceResult.IsBad(result))
            {
                return result;
            }
        }

        // get the old sampling interval.
        double samplingInterval = dataChangeMonitor.SamplingInterval;

        // calculate the sampling interval.
        samplingInterval = itemToModify.RequestedParameters.SamplingInterval;

        if (dataChangeMonitor.AttributeId == Attributes.Value)
        {
            BaseVariableState variable = node.Node as BaseVariableState;

            if (variable.MinimumSamplingInterval > 0)
            {
                samplingInterval = CalculateSamplingInterval(variable, samplingInterval);
            }
        }

        // apply any changes.
        dataChangeMonitor.Modify(
            diagnosticsMasks,
            timestampsToReturn,
            itemToModify.RequestedParameters.ClientHandle,
            samplingInterval,
            itemToModify.RequestedParameters.QueueSize,
            itemToModify.RequestedParameters.DiscardOldest,
            filter,
            range);

        Utils.Trace("[CAOPCUANodeMgr::ModifyMonitoredItem] end");

        return ServiceResult.Good;

    }

   /// <summary>
   /// Checks if the value needs validation.
   /// </summary>
    protected virtual bool ValidateNode(ServerSystemContext context, NodeState node)
    {
        // Nodes that need no validation always pass. Otherwise the node's own Validate decides.
        if (node.ValidationRequired)
        {
            return node.Validate(context);
        }

        return true;
    }

   /// <summary>
   /// Validates the data change filter passed by the client.
   /// </summary>
    protected ServiceResult ValidateDataChangeFilter(
        ISystemContext context,
        NodeState source,
        uint attributeId,
        ExtensionObject requestedFilter,
        out DataChangeFilter filter,
        out Opc.Ua.Range range)
    {
        filter = null;
        range = null;

        // check the filter type.
        filter = requestedFilter.Body as DataChangeFilter;

        if (filter == null)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // only the value attribute can be monitored in this way.
        if (attributeId != Attributes.Value)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // check the variable.
        BaseVariableState variable = source as BaseVariableState;

        if (variable == null)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // check for deadband support.
        if (filter.DeadbandType != (uint)DeadbandType.None)
        {
            // check if type is numeric.
            if (!TypeInfo.IsNumericType(TypeInfo.GetBuiltInType(variable.DataType, base.Server.TypeTree)))
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }
        }

        // check for valid deadband type.
        ServiceResult result = filter.Validate();

        if (ServiceResult.IsBad(result))
        {
            return result;
        }

        // check for valid deadband value.
        if (filter.DeadbandType == (uint)DeadbandType.Percent)
        {
            // find the 'EU Units' property.
            NodeState euUnits = variable.FindChild(context, new QualifiedName("EU Units", NamespaceIndex));

            if (!(euUnits is BaseVariableState))
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // set the range for the variable.
            range = new Opc.Ua.Range(0, 0);
        }

        return ServiceResult.Good;
    }

   /// <summary>
   /// Returns a unique handle for the node.
   /// </summary>
    protected object GetManagerHandle(ISystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState> cache)
    {
        Monitor.Enter(m_cs);

        try
        {       
            // Ids from other namespaces return null, which tells CreateMonitoredItems to leave the
            // item for another node manager.
            if (!IsNodeIdInNamespace(nodeId))
            {
                return null;
            }

            // Monitor is re-entrant, so taking m_cs here works when called from
            // CreateMonitoredItems, which already holds it.
            // check if it is a predefined node.
            return FindPredefinedNode(nodeId, null);
        }
        finally
        {
            Monitor.Exit(m_cs);
        }
    }



    protected void CreateServerTimezoneNode()
    {
        // The cast throws if the diagnostics manager has no Server object of this type. It runs
        // once during CreateAddressSpace.
        Opc.Ua.ServerObjectState server = (Opc.Ua.ServerObjectState)m_server.DiagnosticsNodeManager.FindPredefinedNode(Opc.Ua.ObjectIds.Server, null);

        var timeBiasNode = new PropertyState<System.Int16>(server);
        timeBiasNode.TypeDefinitionId = VariableTypeIds.PropertyType;
        timeBiasNode.MinimumSamplingInterval = 0;
        timeBiasNode.Historizing = false;
        timeBiasNode.ReferenceTypeId = ReferenceTypeIds.HasProperty;
        // Leave PropertyState here for OPC UA Full compliance.
        timeBiasNode.Create(this.SystemContext, new NodeId("{9322EC99-5937-4d53-864F-6E1FFE00FA5A}", NamespaceIndex), new QualifiedName("Server Time Bias", NamespaceIndex), null, true);
        timeBiasNode.ValueRank = ValueRanks.Scalar;
        timeBiasNode.DisplayName = timeBiasNode.BrowseName.Name;
        timeBiasNode.AccessLevel = AccessLevels.CurrentRead;
        timeBiasNode.UserAccessLevel = AccessLevels.CurrentRead;
        // The time zone offset is negated and stored as Int16. For example, an offset of 60 gives
        // -60.
        timeBiasNode.Value = (System.Int16)(-Utils.GetTimeZoneInfo().Offset);

        server.AddChild(timeBiasNode);
        // Registered with this manager even though its parent belongs to the diagnostics manager,
        // so reads of this id resolve here.
        AddPredefinedNode(this.SystemContext, timeBiasNode);
    }
        
    /// <summary>
    /// Managed cleanup runs only when disposing is true. Either way the base class gets the same
    /// flag.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Stops the sampling timer, so it no longer calls DoSample after shutdown.
                if (m_samplingTimer != null)
                {
                    m_samplingTimer.Dispose();
                    m_samplingTimer = null;
                }
            }
            finally
            {
                // The base class is disposed in both branches, even if the try block throws.
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }

}
