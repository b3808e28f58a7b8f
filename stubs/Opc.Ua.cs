// Stand-in for the OPC Foundation's OPC UA .NET stack (namespace Opc.Ua), which no package
// registry here serves: only the members that this project calls, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;

namespace Opc.Ua
{
    public static class Utils
    {
        public static void Trace(string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public static void Trace(Exception e, string format, params object[] args)
        {
            Trace(format, args);
            System.Diagnostics.Trace.WriteLine(e.ToString());
        }

        public static uint IncrementIdentifier(ref long identifier)
        {
            return (uint)Interlocked.Increment(ref identifier);
        }

        public static TimeZoneDataType GetTimeZoneInfo()
        {
            return new TimeZoneDataType { Offset = (short)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes };
        }
    }

    /// <summary>Offset is in minutes east of UTC.</summary>
    public class TimeZoneDataType
    {
        public short Offset { get; set; }
    }

    public class NodeId
    {
        public NodeId(uint value, ushort namespaceIndex = 0) { Identifier = value; NamespaceIndex = namespaceIndex; }
        public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }

        public object Identifier { get; }
        public ushort NamespaceIndex { get; }

        public string Format()
        {
            return (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";") + (Identifier is uint ? "i=" : "s=") + Identifier;
        }

        public override string ToString() { return Format(); }
        public override bool Equals(object obj) { return obj is NodeId other && other.NamespaceIndex == NamespaceIndex && other.Identifier.Equals(Identifier); }
        public override int GetHashCode() { return Identifier.GetHashCode() ^ NamespaceIndex; }
    }

    public class QualifiedName
    {
        public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }

        public string Name { get; }
        public ushort NamespaceIndex { get; }

        /// <summary>
        /// The namespace index is always prefixed, so namespace 0 gives "0:Name", whereas the OPC
        /// UA stack writes only the name when the index is 0.
        /// </summary>
        public override string ToString() { return NamespaceIndex + ":" + Name; }
        public override bool Equals(object obj) { return obj is QualifiedName other && other.NamespaceIndex == NamespaceIndex && other.Name == Name; }
        public override int GetHashCode() { return (Name ?? "").GetHashCode() ^ NamespaceIndex; }
    }

    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public string Text { get; }
        public static implicit operator LocalizedText(string text) { return text == null ? null : new LocalizedText(text); }
        public override string ToString() { return Text; }
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85), Server = new NodeId(2253);
    }

    public static class ObjectTypeIds
    {
        public static readonly NodeId BaseObjectType = new NodeId(58), FolderType = new NodeId(61);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId Organizes = new NodeId(35), HasProperty = new NodeId(46), HasComponent = new NodeId(47);
    }

    public static class VariableTypeIds
    {
        public static readonly NodeId PropertyType = new NodeId(68), DataItemType = new NodeId(2365);
    }

    /// <summary>The OPC UA built-in types; the number of each is also its DataType's id in namespace 0.</summary>
    public enum BuiltInType
    {
        Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, Guid,
        ByteString, XmlElement, NodeId, ExpandedNodeId, StatusCode, QualifiedName, LocalizedText, ExtensionObject,
        DataValue, Variant, DiagnosticInfo
    }

    public interface ITypeTable { }

    public class TypeTable : ITypeTable { }

    public static class TypeInfo
    {
        /// <summary>
        /// The typeTree argument is ignored: any id outside namespace 0, not numeric or above 25
        /// gives Null, whereas the OPC UA stack walks the type table up to the built-in supertype,
        /// so a subtype such as Duration resolves to Double there but to Null here.
        /// </summary>
        public static BuiltInType GetBuiltInType(NodeId datatypeId, ITypeTable typeTree)
        {
            if (datatypeId == null || datatypeId.NamespaceIndex != 0 || !(datatypeId.Identifier is uint id) || id > (uint)BuiltInType.DiagnosticInfo)
            {
                return BuiltInType.Null;
            }
            return (BuiltInType)id;
        }

        public static bool IsNumericType(BuiltInType builtInType)
        {
            return builtInType >= BuiltInType.SByte && builtInType <= BuiltInType.Double;
        }

        /// <summary>
        /// Values are mapped by their TypeCode only, so a Guid, an array such as int[] or any other
        /// object falls to the default case and gets Variant's id, whereas the OPC UA stack gives
        /// Guid's id for a Guid and the element type's id for an array.
        /// </summary>
        public static NodeId GetDataTypeId(object value)
        {
            BuiltInType type;
            switch (Type.GetTypeCode(value?.GetType()))
            {
                case TypeCode.Boolean: type = BuiltInType.Boolean; break;
                case TypeCode.SByte: type = BuiltInType.SByte; break;
                case TypeCode.Byte: type = BuiltInType.Byte; break;
                case TypeCode.Int16: type = BuiltInType.Int16; break;
                case TypeCode.UInt16: type = BuiltInType.UInt16; break;
                case TypeCode.Int32: type = BuiltInType.Int32; break;
                case TypeCode.UInt32: type = BuiltInType.UInt32; break;
                case TypeCode.Int64: type = BuiltInType.Int64; break;
                case TypeCode.UInt64: type = BuiltInType.UInt64; break;
                case TypeCode.Single: type = BuiltInType.Float; break;
                case TypeCode.Double: case TypeCode.Decimal: type = BuiltInType.Double; break;
                case TypeCode.String: type = BuiltInType.String; break;
                case TypeCode.DateTime: type = BuiltInType.DateTime; break;
                default: type = value is byte[] ? BuiltInType.ByteString : BuiltInType.Variant; break;
            }
            return new NodeId((uint)type);
        }
    }

    public struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public uint Code { get; }
        public static implicit operator StatusCode(uint code) { return new StatusCode(code); }
        /// <summary>
        /// The code is always printed as eight hex digits, whereas the OPC UA stack prints the
        /// symbolic name of a known code.
        /// </summary>
        public override string ToString() { return string.Format("0x{0:X8}", Code); }
    }

    public static class StatusCodes
    {
        public const uint Good = 0, Uncertain = 0x40000000, Bad = 0x80000000;
        public const uint BadServerHalted = 0x800E0000, BadCertificateUntrusted = 0x801A0000;
        public const uint BadNodeIdUnknown = 0x80340000, BadAttributeIdInvalid = 0x80350000, BadNotReadable = 0x803A0000;
        public const uint BadMonitoredItemFilterUnsupported = 0x80440000, BadDeadbandFilterInvalid = 0x808E0000;
    }

    public class ServiceResult
    {
        public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);

        public ServiceResult(StatusCode code) { StatusCode = code; }

        public StatusCode StatusCode { get; }

        public static bool IsBad(ServiceResult result) { return result != null && (result.StatusCode.Code & 0x80000000) != 0; }
        public static implicit operator ServiceResult(uint code) { return new ServiceResult(code); }
        public static implicit operator ServiceResult(StatusCode code) { return new ServiceResult(code); }
        public override string ToString() { return StatusCode.ToString(); }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(uint code) : base(string.Format("0x{0:X8}", code)) { StatusCode = code; }
        public uint StatusCode { get; }
    }

    public class DataValue
    {
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }

    public enum MonitoringMode { Disabled, Sampling, Reporting }

    public enum TimestampsToReturn { Source, Server, Both, Neither }

    [Flags]
    public enum DiagnosticsMasks { None = 0 }

    public enum DeadbandType { None, Absolute, Percent }

    public enum DataChangeTrigger { Status, StatusValue, StatusValueTimestamp }

    public enum ApplicationType { Server, Client, ClientAndServer }

    [Flags]
    public enum NodeStateChangeMasks { None = 0, Children = 1, References = 2, NonValue = 4, Value = 8, Deleted = 16 }

    public static class AccessLevels
    {
        public const byte CurrentRead = 1, CurrentWrite = 2;
    }

    public static class ValueRanks
    {
        public const int Scalar = -1;
    }

    public static class Attributes
    {
        public const uint NodeId = 1, BrowseName = 3, DisplayName = 4, Value = 13, DataType = 14, ValueRank = 15;
        public const uint AccessLevel = 17, UserAccessLevel = 18, MinimumSamplingInterval = 19, Historizing = 20;
    }

    public struct NumericRange { }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public NumericRange ParsedIndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
    }

    public class MonitoringParameters
    {
        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; }
        public ExtensionObject Filter { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
    }

    public class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class MonitoredItemModifyRequest
    {
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class MonitoringFilterResult { }

    public class ExtensionObject
    {
        public ExtensionObject(object body) { Body = body; }
        public object Body { get; }
        public static bool IsNull(ExtensionObject extension) { return extension == null || extension.Body == null; }
    }

    public class DataChangeFilter
    {
        public DataChangeTrigger Trigger { get; set; }
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }

        public ServiceResult Validate()
        {
            bool valid = DeadbandValue >= 0 && DeadbandType <= (uint)Opc.Ua.DeadbandType.Percent
                && (DeadbandType != (uint)Opc.Ua.DeadbandType.Percent || DeadbandValue <= 100);
            return valid ? ServiceResult.Good : StatusCodes.BadDeadbandFilterInvalid;
        }
    }

    public class Range
    {
        public Range(double high, double low) { High = high; Low = low; }
        public double High { get; }
        public double Low { get; }
    }

    public interface ISystemContext { }

    public class SystemContext : ISystemContext { }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        NodeId TargetId { get; }
    }

    public class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            ReferenceTypeId = referenceTypeId; IsInverse = isInverse; TargetId = targetId;
        }

        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeId TargetId { get; }
        public override bool Equals(object obj) { return obj is IReference r && r.ReferenceTypeId.Equals(ReferenceTypeId) && r.IsInverse == IsInverse && r.TargetId.Equals(TargetId); }
        public override int GetHashCode() { return TargetId.GetHashCode(); }
    }

    /// <summary>Read by XmlSerializer from the configuration file.</summary>
    [XmlRoot(Namespace = Namespace)]
    public class ApplicationConfiguration
    {
        public const string Namespace = "http://opcfoundation.org/UA/SDK/Configuration.xsd";

        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; } = new SecurityConfiguration();
        public ServerConfiguration ServerConfiguration { get; set; } = new ServerConfiguration();

        /// <summary>
        /// applicationType and systemType are ignored and XmlSerializer always builds this class,
        /// whereas the OPC UA stack deserializes into systemType, which may be a subclass of
        /// ApplicationConfiguration.
        /// </summary>
        public static ApplicationConfiguration Load(FileInfo file, ApplicationType applicationType, Type systemType)
        {
            using (FileStream stream = file.OpenRead())
            {
                return (ApplicationConfiguration)new XmlSerializer(typeof(ApplicationConfiguration), Namespace).Deserialize(stream);
            }
        }
    }

    public class SecurityConfiguration
    {
        public CertificateStoreIdentifier TrustedPeerCertificates { get; set; } = new CertificateStoreIdentifier();
        public CertificateStoreIdentifier RejectedCertificateStore { get; set; } = new CertificateStoreIdentifier();
        public bool AutoAcceptUntrustedCertificates { get; set; }
    }

    public class CertificateStoreIdentifier
    {
        /// <summary>A folder of certificate files.</summary>
        public string StorePath { get; set; }
    }

    public class ServerConfiguration
    {
        [XmlArrayItem("String", Namespace = "http://opcfoundation.org/UA/2008/02/Types.xsd")]
        public List<string> BaseAddresses { get; set; } = new List<string>();
    }

    public class CertificateIdentifier
    {
        private readonly X509Certificate2 m_certificate;

        public CertificateIdentifier(X509Certificate2 certificate) { m_certificate = certificate; }

        public override bool Equals(object obj)
        {
            return obj is CertificateIdentifier other && other.m_certificate.Thumbprint == m_certificate.Thumbprint;
        }

        public override int GetHashCode() { return m_certificate.Thumbprint.GetHashCode(); }
    }
}
