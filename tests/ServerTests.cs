/*
 * Checks server startup, shutdown, tag upkeep, sessions and certificate trust through the Module1
 * exports, each test inside its own disposed Host. Start is called with the shipped configuration,
 * a generated one, or invalid paths, and the address space is inspected through the SDK's node
 * managers. Session tests call StartReceiveClientConnection before CreateSession, because the
 * server refuses sessions until then. Refused captures the status code of the
 * ServiceResultException that a refused call throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

public unsafe class ServerTests
{
    private static uint Refused(Action action) => Assert.Throws<ServiceResultException>(action).StatusCode;

    [Fact]
    public void StartServer_WithShippedConfiguration_BuildsTheAddressSpace()
    {
        using (var host = new Host())
        {
            // The shipped configuration is located four directories above the test output folder.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../config/OPCUAWrapper.Config.xml");
            Assert.Equal(0, host.Start(config));
            DiagnosticsNodeManager diagnostics = host.Server.ServerInternal.DiagnosticsNodeManager;
            // Only forward Organizes references from the Objects folder are kept, and the
            // wrapper's root folder must be among their targets.
            var organizes = Host.References(diagnostics.FindPredefinedNode(ObjectIds.ObjectsFolder, null))
                .Where(r => r.ReferenceTypeId.Equals(ReferenceTypeIds.Organizes) && !r.IsInverse).Select(r => r.TargetId);
            Assert.Contains(new NodeId(1, 2), organizes);
            var root = (FolderState)host.NodeManager.FindPredefinedNode(new NodeId(1, 2), null);
            Assert.Equal(Environment.MachineName, root.BrowseName.Name);

            NodeState server = diagnostics.FindPredefinedNode(ObjectIds.Server, null);
            var bias = (BaseVariableState)server.FindChild(null, new QualifiedName("Server Time Bias", 2));
            // The bias is the negative of the local UTC offset in minutes, stored as a short; at
            // UTC+2, for example, it is -120.
            Assert.Equal((short)-TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, bias.Value);
        }
    }

    [Fact]
    public void StartServer_WithoutConfiguration_ReturnsEFail()
    {
        using (var host = new Host())
        {
            // Both a missing file and XML that is not an application configuration make Start
            // return the E_FAIL HRESULT.
            Assert.Equal(-2147467259, host.Start(Path.Combine(host.Dir, "missing.xml")));
            File.WriteAllText(Path.Combine(host.Dir, "other.xml"), "<Other/>");
            Assert.Equal(-2147467259, host.Start(Path.Combine(host.Dir, "other.xml")));
        }
    }

    [Fact]
    public void StopServer_ClosesSessionsAndRefusesNewOnes()
    {
        using (var host = new Host())
        {
            // Calling StopServer before any Start must not throw.
            Module1.StopServer(host.T);
            host.Start();
            Module1.StartReceiveClientConnection(host.T);
            host.Server.CreateSession("client", null);
            Module1.StopServer(host.T);
            // Stopping closes the open session and leaves the server refusing new ones with
            // BadServerHalted.
            Assert.Equal(0u, host.SessionCount);
            Assert.Equal(StatusCodes.BadServerHalted, Refused(() => host.Server.CreateSession("client", null)));
        }
    }

    [Fact]
    public void CreateTag_BuildsObjectsAndVariables()
    {
        using (var host = new Host())
        {
            host.Start();
            // Dotted names become a chain of objects ending in a variable, so "Dev.Group.Temp"
            // creates the objects Dev and Group and the variable Temp beneath them.
            string temp = host.CreateTag("Dev.Group.Temp", 21.5, 0xC0, true);
            string name = host.CreateTag("Dev.Group.Name", "pump", 0x40);
            string flat = host.CreateTag("Flat", 7, 0x00);
            // Ids come back as NodeId strings in namespace 2; the second tag gets the next number.
            Assert.Equal("ns=2;i=4", temp);
            Assert.Equal("ns=2;i=5", name);

            var tempNode = (DataItemState)host.Node(temp);
            var group = (BaseObjectState)tempNode.Parent;
            Assert.Equal("Group", group.BrowseName.Name);
            Assert.Same(group, host.Node(name).Parent);
            Assert.Equal("Dev", ((BaseObjectState)group.Parent).BrowseName.Name);
            // A name without dots hangs the variable directly under the root folder, ns=2;i=1.
            Assert.Equal(new NodeId(1, 2), host.Node(flat).Parent.NodeId);

            Assert.Equal(21.5, tempNode.Value);
            Assert.Equal(new NodeId((uint)BuiltInType.Double), tempNode.DataType);
            // Quality maps to status: 0xC0 gives Good, 0x40 Uncertain and 0x00 Bad, and the
            // writable flag adds CurrentWrite to CurrentRead.
            Assert.Equal(StatusCodes.Good, tempNode.StatusCode.Code);
            Assert.Equal(AccessLevels.CurrentRead | AccessLevels.CurrentWrite, tempNode.AccessLevel);
            Assert.Equal(new NodeId((uint)BuiltInType.String), host.Node(name).DataType);
            Assert.Equal(StatusCodes.Uncertain, host.Node(name).StatusCode.Code);
            Assert.Equal(AccessLevels.CurrentRead, host.Node(name).AccessLevel);
            Assert.Equal(StatusCodes.Bad, host.Node(flat).StatusCode.Code);
        }
    }

    [Fact]
    public void UpdateTag_SetsValueAndReportsTheChange()
    {
        using (var host = new Host())
        {
            host.Start();
            string id = host.CreateTag("Dev.Temp", 1.0, 0xC0, true);
            BaseVariableState node = host.Node(id);
            NodeStateChangeMasks reported = NodeStateChangeMasks.None;
            node.OnStateChanged += (context, n, changes) => reported |= changes;
            DateTime before = DateTime.UtcNow;

            host.Update(id, 2.5, 0x40);
            Assert.Equal(2.5, node.Value);
            Assert.Equal(StatusCodes.Uncertain, node.StatusCode.Code);
            // Without an explicit timestamp the update is stamped with the current UTC time.
            Assert.InRange(node.Timestamp, before, DateTime.UtcNow);
            Assert.True(reported.HasFlag(NodeStateChangeMasks.Value));
            // An update leaves the access level as it was at creation.
            Assert.Equal(AccessLevels.CurrentRead | AccessLevels.CurrentWrite, node.AccessLevel);

            // Updating an unknown id is ignored rather than throwing, and the existing node keeps
            // its value.
            host.Update("ns=2;i=99", 3.0);
            Assert.Equal(2.5, node.Value);
        }
    }

    [Fact]
    public void UpdateTagWithTimestamp_UsesTheFileTime()
    {
        using (var host = new Host())
        {
            host.Start();
            string id = host.CreateTag("Temp", 1.0);
            var stamp = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            long fileTime = stamp.ToFileTimeUtc();
            // The 64-bit file time is split into the FILETIME's low and high 32-bit halves.
            var ft = new _FILETIME { dwLowDateTime = (uint)fileTime, dwHighDateTime = (uint)(fileTime >> 32) };
            tagVARIANT v = Host.Variant(4.0);
            fixed (char* p = id) Module1.UpdateTagWithTimestamp(host.T, p, &v, 0xC0, ft);
            Assert.Equal(4.0, host.Node(id).Value);
            Assert.Equal(stamp, host.Node(id).Timestamp);
        }
    }

    [Fact]
    public void RemoveTag_TakesTheTagOut()
    {
        using (var host = new Host())
        {
            host.Start();
            string id = host.CreateTag("Dev.Temp", 1.0);
            BaseVariableState node = host.Node(id);
            NodeState parent = node.Parent;
            host.Remove(id);
            // After removal the id is found neither by the id lookup nor among the predefined
            // nodes, and the parent no longer lists the node as a child.
            Assert.Null(host.Node(id));
            Assert.Null(host.NodeManager.FindPredefinedNode(node.NodeId, null));
            Assert.DoesNotContain(node, Host.Children(parent));
            host.Update(id, 5.0);
            // A later update to the removed id does not reach the detached node object.
            Assert.Equal(1.0, node.Value);
        }
    }

    [Fact]
    public void SetTagProperty_CreatesThenUpdatesTheProperty()
    {
        using (var host = new Host())
        {
            host.Start();
            string id = host.CreateTag("Temp", 1.0);
            host.SetProperty(id, "EU Units", "degC");
            // Properties are looked up by browse name in namespace 2 and are linked to the
            // variable by HasProperty.
            var property = (PropertyState)host.Node(id).FindChild(null, new QualifiedName("EU Units", 2));
            Assert.Equal("degC", property.Value);
            Assert.Equal(ReferenceTypeIds.HasProperty, property.ReferenceTypeId);
            host.SetProperty(id, "EU Units", "K");
            // A second SetProperty with the same name updates the existing PropertyState rather
            // than adding another.
            Assert.Same(property, host.Node(id).FindChild(null, new QualifiedName("EU Units", 2)));
            Assert.Equal("K", property.Value);
        }
    }

    [Fact]
    public void Sessions_AreRefusedUntilStartReceiveClientConnectionAndCounted()
    {
        using (var host = new Host())
        {
            host.Start();
            Assert.Equal(StatusCodes.BadServerHalted, Refused(() => host.Server.CreateSession("early", null)));
            Assert.Equal(0, Module1.StartReceiveClientConnection(host.T));
            Session first = host.Server.CreateSession("first", null);
            host.Server.CreateSession("second", null);
            // SessionCount follows opens and closes: two sessions give 2, and closing one leaves
            // 1.
            Assert.Equal(2u, host.SessionCount);
            host.Server.CloseSession(first.Id);
            Assert.Equal(1u, host.SessionCount);
        }
    }

    [Fact]
    public void Session_WithUntrustedCertificate_OpensOnceTrusted()
    {
        using (var host = new Host())
        {
            host.Start();
            Module1.StartReceiveClientConnection(host.T);
            string der = Certificates.Make(host.Dir, "client") + ".der";
            var certificate = new X509Certificate2(der);

            Assert.Equal(StatusCodes.BadCertificateUntrusted, Refused(() => host.Server.CreateSession("client", certificate)));
            // The refused certificate is written to the rejected store as exactly one file.
            Assert.Single(Directory.GetFiles(host.Rejected));

            // The trusted folder is created before TrustCertificate is given the DER path and a
            // destination inside it.
            Directory.CreateDirectory(host.Trusted);
            fixed (char* src = der) fixed (char* dest = Path.Combine(host.Trusted, "client.der"))
                Assert.Equal(0, Module1.TrustCertificate(host.T, src, dest));
            // After TrustCertificate returns 0, the same certificate opens a session.
            host.Server.CreateSession("client", certificate);
            Assert.Equal(1u, host.SessionCount);
        }
    }
}
