using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Opc.Ua;
using Opc.Ua.Server;
using OpcUaServer;

partial class CAOPCUANodeMgr
{
    /// <summary>
    /// A node that needs validation, and the index of its request, kept for the second pass of
    /// CreateMonitoredItems.
    /// </summary>
    private class ReadWriteOperationState
    {
        public NodeState Source;
        public int Index;
    }

    public CAOPCUANodeMgr(IServerInternal server, ApplicationConfiguration configuration)
        : base(server, configuration, "urn:" + System.Environment.MachineName + ":CAOPCUANodeMgr")
    {
        m_server = server;
        m_systemContext = SystemContext;
        m_namespaceUris = server.NamespaceUris;
        m_sampledItems = new List<CDataChangeMonitoredItem>();
        // The sampling timer's tick, in milliseconds; sampling intervals are rounded up to it.
        m_minimumSamplingInterval = 100;
    }

   /// <summary>
   /// Finds a node by the id text that CreateTag returned; null when the id is unknown.
   /// </summary>
    unsafe public NodeState FindNodeByNodeId(char* sNodeId)
    {
        NodeId nodeId;

        if (!m_NodeDictionary.TryGetValue(new String(sNodeId), out nodeId))
        {
            return null;
        }

        return FindPredefinedNode(nodeId, null);
    }

   /// <summary>
   /// Sets the value and its data type from the VARIANT, the status from the OPC quality and the
   /// timestamp to now. A mask of 1 makes the variable writable, 0 read-only.
   /// </summary>
    unsafe private void UpdateVariable(ISystemContext context, tagVARIANT Value, ushort quality, int mask, ref BaseVariableState variable)
    {
        object value = Marshal.GetObjectForNativeVariant((IntPtr)(&Value));

        variable.Value = value;
        variable.DataType = TypeInfo.GetDataTypeId(value);
        variable.AccessLevel = (byte)(AccessLevels.CurrentRead | (mask != 0 ? AccessLevels.CurrentWrite : 0));
        variable.UserAccessLevel = variable.AccessLevel;

        switch ((TAG_QUALITY)(quality & 0xC0))
        {
            case TAG_QUALITY.Good:
                variable.StatusCode = StatusCodes.Good;
                break;
            case TAG_QUALITY.Uncertain:
                variable.StatusCode = StatusCodes.Uncertain;
                break;
            default:
                variable.StatusCode = StatusCodes.Bad;
                break;
        }

        variable.Timestamp = DateTime.UtcNow;
    }

   /// <summary>
   /// Creates a tag. A name "A.B.C" puts the variable C under the objects A and B, which are made
   /// when no earlier tag made them; a name without a dot puts it under the root folder. Returns
   /// the new node's id text.
   /// </summary>
    unsafe public string CreateTag(char* sTagName, tagVARIANT Value, ushort InitialQuality, int IsWritable)
    {
        lock (m_cs)
        {
            string[] names = new String(sTagName).Split('.');
            BaseObjectState parent = m_root;

            for (int i = 0; i < names.Length - 1; i++)
            {
                BaseObjectState child = parent.FindChild(SystemContext, new QualifiedName(names[i], NamespaceIndex)) as BaseObjectState;
                parent = child ?? CreateObjNode(parent, names[i], names[i]);
            }

            string name = names[names.Length - 1];
            DataItemState variable = new DataItemState(parent);
            variable.Create(SystemContext, GenerateNodeId(), new QualifiedName(name, NamespaceIndex), name, true);
            variable.TypeDefinitionId = VariableTypeIds.DataItemType;
            variable.ReferenceTypeId = ReferenceTypeIds.HasComponent;
            variable.ValueRank = ValueRanks.Scalar;

            BaseVariableState baseVariable = variable;
            UpdateVariable(SystemContext, Value, InitialQuality, IsWritable, ref baseVariable);

            parent.AddChild(variable);
            m_NodeDictionary.Add(variable.NodeId.Format(), variable.NodeId);
            AddPredefinedNode(SystemContext, variable);

            return variable.NodeId.Format();
        }
    }

   /// <summary>
   /// Sets the value of the tag's property of that name, creating the property the first time.
   /// </summary>
    unsafe public int SetTagProperty(char* sNodeId, char* sPropertyName, tagVARIANT Value)
    {
        lock (m_cs)
        {
            BaseVariableState variable = FindNodeByNodeId(sNodeId) as BaseVariableState;

            if (variable == null)
                return unchecked((int)0x80004005); // E_FAIL

            QualifiedName browseName = new QualifiedName(new String(sPropertyName), NamespaceIndex);
            BaseVariableState property = variable.FindChild(SystemContext, browseName) as PropertyState;

            if (property == null)
            {
                property = new PropertyState(variable);
                property.Create(SystemContext, GenerateNodeId(), browseName, browseName.Name, true);
                property.TypeDefinitionId = VariableTypeIds.PropertyType;
                property.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                property.ValueRank = ValueRanks.Scalar;
                variable.AddChild(property);
                AddPredefinedNode(SystemContext, property);
            }

            UpdateVariable(SystemContext, Value, (ushort)TAG_QUALITY.Good, 0, ref property);
            property.ClearChangeMasks(SystemContext, false);
            return 0;
        }
    }
}
