// Stand-in for the node classes of the OPC Foundation's OPC UA .NET stack (namespace Opc.Ua):
// only the members that this project calls, written from their callers.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public delegate void NodeStateChangedHandler(ISystemContext context, NodeState node, NodeStateChangeMasks changes);

    public class NodeState
    {
        private readonly List<IReference> m_references = new List<IReference>();
        private readonly List<BaseInstanceState> m_children = new List<BaseInstanceState>();

        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public object Handle { get; set; }
        public bool ValidationRequired { get; set; }
        public NodeStateChangeMasks ChangeMasks { get; set; }
        public NodeStateChangedHandler OnStateChanged;

        public virtual bool Validate(ISystemContext context) { return true; }

        /// <summary>
        /// assignNodeIds is ignored in this stub; in the stack it makes Create assign node ids to
        /// the node's children.
        /// </summary>
        public void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            NodeId = nodeId;
            BrowseName = browseName;
            DisplayName = displayName ?? browseName.Name;
        }

        public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            m_references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));
            ChangeMasks |= NodeStateChangeMasks.References;
        }

        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            ChangeMasks |= NodeStateChangeMasks.References;
            return m_references.Remove(new NodeStateReference(referenceTypeId, isInverse, targetId));
        }

        public void GetReferences(ISystemContext context, IList<IReference> references)
        {
            foreach (IReference reference in m_references) references.Add(reference);
        }

        public void AddChild(BaseInstanceState child)
        {
            child.Parent = this;
            m_children.Add(child);
            ChangeMasks |= NodeStateChangeMasks.Children;
        }

        public void RemoveChild(BaseInstanceState child)
        {
            m_children.Remove(child);
            ChangeMasks |= NodeStateChangeMasks.Children;
        }

        public void GetChildren(ISystemContext context, IList<BaseInstanceState> children)
        {
            foreach (BaseInstanceState child in m_children) children.Add(child);
        }

        public BaseInstanceState FindChild(ISystemContext context, QualifiedName browseName)
        {
            return m_children.Find(child => browseName.Equals(child.BrowseName));
        }

        /// <summary>
        /// indexRange and dataEncoding are ignored in this stub, unlike the stack, which applies
        /// the index range to the value and checks the requested encoding.
        /// </summary>
        public ServiceResult ReadAttribute(ISystemContext context, uint attributeId, NumericRange indexRange, QualifiedName dataEncoding, DataValue value)
        {
            return ReadAttribute(attributeId, value);
        }

        /// <summary>
        /// Only NodeId, BrowseName and DisplayName are read here; the stack's NodeState also serves
        /// NodeClass, Description and the other common attributes, which this stub reports as
        /// BadAttributeIdInvalid.
        /// </summary>
        protected virtual ServiceResult ReadAttribute(uint attributeId, DataValue value)
        {
            switch (attributeId)
            {
                case Attributes.NodeId: value.Value = NodeId; break;
                case Attributes.BrowseName: value.Value = BrowseName; break;
                case Attributes.DisplayName: value.Value = DisplayName; break;
                default: return StatusCodes.BadAttributeIdInvalid;
            }
            return ServiceResult.Good;
        }

        /// <summary>Reports the changes since the last call to OnStateChanged and clears them.</summary>
        public void ClearChangeMasks(ISystemContext context, bool includeChildren)
        {
            if (includeChildren)
            {
                foreach (BaseInstanceState child in m_children.ToArray()) child.ClearChangeMasks(context, true);
            }
            NodeStateChangeMasks changes = ChangeMasks;
            ChangeMasks = NodeStateChangeMasks.None;
            if (changes != NodeStateChangeMasks.None) OnStateChanged?.Invoke(context, this, changes);
        }
    }

    public class BaseInstanceState : NodeState
    {
        public BaseInstanceState(NodeState parent) { Parent = parent; }

        public NodeState Parent { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
    }

    public class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState parent) : base(parent) { }
    }

    public class FolderState : BaseObjectState
    {
        public FolderState(NodeState parent) : base(parent) { }
    }

    public class ServerObjectState : BaseObjectState
    {
        public ServerObjectState(NodeState parent) : base(parent) { }
    }

    public class BaseVariableState : BaseInstanceState
    {
        private object m_value;
        private StatusCode m_statusCode;
        private DateTime m_timestamp;

        public BaseVariableState(NodeState parent) : base(parent) { }

        public object Value { get { return m_value; } set { m_value = value; ChangeMasks |= NodeStateChangeMasks.Value; } }
        public StatusCode StatusCode { get { return m_statusCode; } set { m_statusCode = value; ChangeMasks |= NodeStateChangeMasks.Value; } }
        public DateTime Timestamp { get { return m_timestamp; } set { m_timestamp = value; ChangeMasks |= NodeStateChangeMasks.Value; } }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; } = AccessLevels.CurrentRead;
        public byte UserAccessLevel { get; set; } = AccessLevels.CurrentRead;
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }

        protected override ServiceResult ReadAttribute(uint attributeId, DataValue value)
        {
            switch (attributeId)
            {
                case Attributes.Value:
                    if ((AccessLevel & AccessLevels.CurrentRead) == 0) return StatusCodes.BadNotReadable;
                    value.Value = Value;
                    value.StatusCode = StatusCode;
                    value.SourceTimestamp = Timestamp;
                    break;
                case Attributes.DataType: value.Value = DataType; break;
                case Attributes.ValueRank: value.Value = ValueRank; break;
                case Attributes.AccessLevel: value.Value = AccessLevel; break;
                case Attributes.UserAccessLevel: value.Value = UserAccessLevel; break;
                case Attributes.MinimumSamplingInterval: value.Value = MinimumSamplingInterval; break;
                case Attributes.Historizing: value.Value = Historizing; break;
                default: return base.ReadAttribute(attributeId, value);
            }
            return ServiceResult.Good;
        }
    }

    public class BaseDataVariableState : BaseVariableState
    {
        public BaseDataVariableState(NodeState parent) : base(parent) { }
    }

    public class DataItemState : BaseDataVariableState
    {
        public DataItemState(NodeState parent) : base(parent) { }
    }

    public class PropertyState : BaseVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { }
    }

    public class PropertyState<T> : PropertyState
    {
        public PropertyState(NodeState parent) : base(parent) { DataType = TypeInfo.GetDataTypeId(default(T)); }
    }
}
