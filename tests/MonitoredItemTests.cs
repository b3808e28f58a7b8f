/*
 * Exercises monitored items on wrapper tags through the SDK's MasterNodeManager, in the way a
 * subscription creates them. xUnit constructs the class once per test, so each test gets its own
 * started Host, and Dispose tears it down. The Create overloads build one
 * MonitoredItemCreateRequest with client handle 42 and return the item or its error. Publish
 * drains an item's queue into a list, and the tests compare the drained values with tag updates
 * made through the Host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Opc.Ua;
using Opc.Ua.Server;
using OpcUaServer;
using Xunit;

public class MonitoredItemTests : System.IDisposable
{
    private readonly Host m_host = new Host();

    public MonitoredItemTests() => m_host.Start();

    public void Dispose() => m_host.Dispose();

    private MasterNodeManager Master => m_host.Server.ServerInternal.NodeManager;

    /// <summary>Creates one item as a subscription does; returns it, or null with the error.</summary>
    private IMonitoredItem Create(NodeId nodeId, out ServiceResult error, MonitoringMode mode = MonitoringMode.Reporting, uint queueSize = 1, bool discardOldest = true, object filter = null, double samplingInterval = 0)
    {
        // A null filter becomes an ExtensionObject with no body, which the server treats as "no
        // filter".
        var request = new MonitoredItemCreateRequest
        {
            ItemToMonitor = new ReadValueId { NodeId = nodeId },
            MonitoringMode = mode,
            RequestedParameters = new MonitoringParameters { ClientHandle = 42, QueueSize = queueSize, DiscardOldest = discardOldest, SamplingInterval = samplingInterval, Filter = new ExtensionObject(filter) }
        };
        var errors = new ServiceResult[1];
        var items = new IMonitoredItem[1];
        // Subscription id 1 and a publishing interval of 1000 are passed for a single request; the
        // arrays hold exactly one slot for each output.
        Master.CreateMonitoredItems(new OperationContext(), 1, 1000, TimestampsToReturn.Both, new[] { request }, errors, new MonitoringFilterResult[1], items);
        error = errors[0];
        return items[0];
    }

    private IMonitoredItem Create(string tagId, MonitoringMode mode = MonitoringMode.Reporting, uint queueSize = 1, bool discardOldest = true)
    {
        IMonitoredItem item = Create(m_host.Node(tagId).NodeId, out ServiceResult error, mode, queueSize, discardOldest);
        // The string overload fails the test outright on any bad status, so it suits only nodes
        // that are expected to accept the item.
        Assert.False(ServiceResult.IsBad(error));
        return item;
    }

    private static List<MonitoredItemNotification> Publish(IMonitoredItem item)
    {
        var notifications = new Queue<MonitoredItemNotification>();
        // Publish empties the item's queue, so a second call returns only what arrived in between.
        item.Publish(new OperationContext(), notifications);
        return notifications.ToList();
    }

    private static object[] Values(IMonitoredItem item) => Publish(item).Select(n => n.Value.Value).ToArray();

    [Fact]
    public void ReportingItem_PublishesCurrentValueThenUpdatesInOrder()
    {
        string id = m_host.CreateTag("Dev.Temp", 1.0);
        IMonitoredItem item = Create(id, queueSize: 5);
        m_host.Update(id, 2.0);
        m_host.Update(id, 3.0);
        List<MonitoredItemNotification> published = Publish(item);
        // The current value at creation time comes first, followed by each update in order, all
        // fitting within the queue size of 5.
        Assert.Equal(new object[] { 1.0, 2.0, 3.0 }, published.Select(n => n.Value.Value));
        Assert.All(published, n => Assert.Equal(42u, n.ClientHandle));
        Assert.Empty(Publish(item));
    }

    [Fact]
    public void Queue_KeepsWhatItsSizeAndDiscardPolicyAllow()
    {
        string id = m_host.CreateTag("Temp", 1.0);
        // With a queue size of 0 only the latest value survives: after the updates to 2.0 and 3.0,
        // only 3.0 is left.
        IMonitoredItem newest = Create(id, queueSize: 0);
        IMonitoredItem dropOldest = Create(id, queueSize: 2, discardOldest: true);
        IMonitoredItem keepOldest = Create(id, queueSize: 2, discardOldest: false);
        m_host.Update(id, 2.0);
        m_host.Update(id, 3.0);
        Assert.Equal(new object[] { 3.0 }, Values(newest));
        // A size of 2 that discards the oldest drops the initial 1.0 and keeps 2.0 and 3.0.
        Assert.Equal(new object[] { 2.0, 3.0 }, Values(dropOldest));
        // With discardOldest false the first entry 1.0 is kept and the last slot is overwritten,
        // so 2.0 gives way to 3.0.
        Assert.Equal(new object[] { 1.0, 3.0 }, Values(keepOldest));
    }

    [Fact]
    public void DisabledItem_GetsTheCurrentValueWhenReportingStarts()
    {
        string id = m_host.CreateTag("Temp", 1.0);
        IMonitoredItem item = Create(id, MonitoringMode.Disabled);
        m_host.Update(id, 2.0);
        Assert.Empty(Publish(item));
        var errors = new ServiceResult[1];
        // Switching to Reporting queues the tag's current value, 2.0, even though that update
        // happened while the item was disabled.
        Master.SetMonitoringMode(new OperationContext(), MonitoringMode.Reporting, new[] { item }, errors);
        Assert.Equal(new object[] { 2.0 }, Values(item));

        Master.SetMonitoringMode(new OperationContext(), MonitoringMode.Disabled, new[] { item }, errors);
        // With AccessLevel 0 the next switch to Reporting still carries the last value but with
        // BadNotReadable.
        m_host.Node(id).AccessLevel = 0;
        Master.SetMonitoringMode(new OperationContext(), MonitoringMode.Reporting, new[] { item }, errors);
        MonitoredItemNotification unreadable = Publish(item).Single();
        Assert.Equal(2.0, unreadable.Value.Value);
        Assert.Equal(StatusCodes.BadNotReadable, unreadable.Value.StatusCode.Code);
    }

    [Fact]
    public void Filters_AreCheckedAgainstTheTag()
    {
        string number = m_host.CreateTag("Number", 1.0), text = m_host.CreateTag("Text", "abc");
        NodeId numberId = m_host.Node(number).NodeId;
        ServiceResult error;
        // A body that is not a monitoring filter is refused, and no item is returned.
        Assert.Null(Create(numberId, out error, filter: "not a filter"));
        Assert.Equal(StatusCodes.BadMonitoredItemFilterUnsupported, error.StatusCode.Code);
        // An absolute deadband is rejected on a string tag.
        Create(m_host.Node(text).NodeId, out error, filter: new DataChangeFilter { DeadbandType = (uint)DeadbandType.Absolute });
        Assert.Equal(StatusCodes.BadMonitoredItemFilterUnsupported, error.StatusCode.Code);

        var percent = new DataChangeFilter { DeadbandType = (uint)DeadbandType.Percent, DeadbandValue = 10 };
        // A percent deadband is refused until the tag has an "EU Units" property, and accepted
        // once SetProperty adds one.
        Create(numberId, out error, filter: percent);
        Assert.Equal(StatusCodes.BadMonitoredItemFilterUnsupported, error.StatusCode.Code);
        m_host.SetProperty(number, "EU Units", "degC");
        Assert.NotNull(Create(numberId, out error, filter: percent));

        // A negative deadband value gives BadDeadbandFilterInvalid rather than "unsupported".
        Create(numberId, out error, filter: new DataChangeFilter { DeadbandType = (uint)DeadbandType.Absolute, DeadbandValue = -1 });
        Assert.Equal(StatusCodes.BadDeadbandFilterInvalid, error.StatusCode.Code);
    }

    [Fact]
    public void ItemOnAnUnknownNode_IsLeftToTheOtherManagers()
    {
        // Unknown ids give BadNodeIdUnknown both in namespace 2 and in namespace 0.
        Assert.Null(Create(new NodeId(999, 2), out ServiceResult error));
        Assert.Equal(StatusCodes.BadNodeIdUnknown, error.StatusCode.Code);
        Create(new NodeId(999, 0), out error);
        Assert.Equal(StatusCodes.BadNodeIdUnknown, error.StatusCode.Code);
    }

    [Fact]
    public void SampledItems_RunOnTheTimerWithRoundedIntervals()
    {
        // The node manager keeps its sampling timer in a private field, so the test reads it
        // through reflection.
        FieldInfo timerField = typeof(CAOPCUANodeMgr).GetField("m_samplingTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        string id = m_host.CreateTag("Sampled", 1.0), slow = m_host.CreateTag("Slow", 1.0);
        m_host.Node(id).MinimumSamplingInterval = 100;
        m_host.Node(slow).MinimumSamplingInterval = 200;
        var item = (CDataChangeMonitoredItem)Create(m_host.Node(id).NodeId, out _, queueSize: 10, samplingInterval: 250);
        var slowItem = (CDataChangeMonitoredItem)Create(m_host.Node(slow).NodeId, out _, samplingInterval: 50);
        // The interval is rounded up to a multiple of the node's minimum: 250 with a minimum of
        // 100 becomes 300, and 50 is raised to the 200 minimum.
        Assert.Equal(300, item.SamplingInterval);
        Assert.Equal(200, slowItem.SamplingInterval);
        Assert.Single(Publish(item));
        // The sampling timer queues the unchanged value again once the interval has passed.
        int sampled = 0;
        // Polls for up to 100 × 50 ms, about five seconds, until the timer has queued a sample.
        for (int i = 0; i < 100 && sampled == 0; i++)
        {
            Thread.Sleep(50);
            sampled = Publish(item).Count;
        }
        Assert.NotEqual(0, sampled);

        var modify = new MonitoredItemModifyRequest { RequestedParameters = new MonitoringParameters { ClientHandle = 42, SamplingInterval = 420, QueueSize = 10 } };
        Master.ModifyMonitoredItems(new OperationContext(), TimestampsToReturn.Both, new[] { item }, new[] { modify }, new ServiceResult[1], new MonitoringFilterResult[1]);
        // Modifying to 420 rounds to 500 with the same 100 minimum.
        Assert.Equal(500, item.SamplingInterval);

        object timer = timerField.GetValue(m_host.NodeManager);
        Master.DeleteMonitoredItems(new OperationContext(), new[] { item }, new ServiceResult[1]);
        // One timer is shared by all sampled items: it survives while slowItem remains, becomes
        // null once the last is deleted, and is created again for the next sampled item.
        Assert.Same(timer, timerField.GetValue(m_host.NodeManager));
        Master.DeleteMonitoredItems(new OperationContext(), new[] { slowItem }, new ServiceResult[1]);
        Assert.Null(timerField.GetValue(m_host.NodeManager));
        Create(m_host.Node(id).NodeId, out _, samplingInterval: 100);
        Assert.NotNull(timerField.GetValue(m_host.NodeManager));
    }

    [Fact]
    public void DeletedItem_NoLongerGetsUpdates()
    {
        string id = m_host.CreateTag("Temp", 1.0);
        IMonitoredItem item = Create(id, queueSize: 5);
        var errors = new ServiceResult[1];
        Master.DeleteMonitoredItems(new OperationContext(), new[] { item }, errors);
        Assert.False(ServiceResult.IsBad(errors[0]));
        // Drains the notifications queued before the deletion so that the following assertion sees
        // only what arrives after it.
        Publish(item);
        m_host.Update(id, 2.0);
        Assert.Empty(Publish(item));
    }
}
