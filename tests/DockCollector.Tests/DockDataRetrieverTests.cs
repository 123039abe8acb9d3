/*
 * Tests of DockDataRetriever that drive it through a SystemNotificationSupport, handed to it
 * inside an Agent. Each test writes the dock list into the file named by DOCKDIAG_DOCKS before
 * building the retriever, and the library reads that file again on every call, so rewriting it
 * changes which docks exist. Events arrive through Raise and are collected with their ids, and log
 * output is read back from a StringWriter. Timed behaviour such as resume comparison and the
 * delayed Present report is checked by polling with WaitForEvents.
 */
using System.Diagnostics;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Plugins;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Xunit;
using State = Torritix.GalveVex.Datatypes.DockStateEvent.Types.DockStateType;

namespace DockCollector.Tests;

// one class: its tests run one after another, as they share the DOCKDIAG_DOCKS variable
public class DockDataRetrieverTests
{
    /// <summary>
    /// Braced GUID that ends each path after its last '#'. new Guid accepts it in this form.
    /// </summary>
    const string HidGuid = "{4d1e55b2-f16f-11cf-88cb-001111000030}";
    const string PathA = @"\\?\HID#VID_413C&PID_B06E#6&2c2b3bf3&5&0000#" + HidGuid;
    const string PathB = @"\\?\HID#VID_413C&PID_B06E#7&3d62cc7f&1&0000#" + HidGuid;
    /// <summary>
    /// Each dock line has '|' fields: configuration ("name, tag, third"), HID path, module type,
    /// marketing name and firmware. DockB leaves the configuration name empty, and the tests expect
    /// its MarketingName to come from the fourth field, "Library B".
    /// </summary>
    const string DockA = "Dock A, TAGA, 1 | " + PathA + " | 8 | Library A | 01.00.15";
    const string DockB = ", TAGB, 1 | " + PathB + " | 3 | Library B | 01.00.12";

    readonly SystemNotificationSupport _sns = new();
    readonly StringWriter _log = new();
    /// <summary>
    /// Appended to under a lock by the handler set up in Retriever, because events may arrive on
    /// delayed tasks.
    /// </summary>
    readonly List<(string id, DockStateEvent data)> _events = new();

    DockDataRetriever Retriever(params string[] docks) => Retriever(new Agent(_sns), docks);

    DockDataRetriever Retriever(IAgent agent, params string[] docks)
    {
        // The docks are written before the retriever is constructed, so anything it reads at that
        // point already sees them.
        WriteDocks(docks);
        var retriever = new DockDataRetriever(agent, new TextWriterLog(_log));
        retriever.DockEventReceived += (_, e) => { lock (_events) _events.Add((e.id.Value, e.data)); };
        return retriever;
    }

    static void WriteDocks(params string[] docks)
    {
        // A fixed file name in the temp folder, overwritten on every call.
        var file = Path.Combine(Path.GetTempPath(), "dockcollector-tests-docks.txt");
        File.WriteAllLines(file, docks);
        Environment.SetEnvironmentVariable("DOCKDIAG_DOCKS", file);
    }

    void RaiseDevice(DeviceChangeEvent.EventType type, string path) => _sns.Raise(new DeviceChangeEvent
    {
        Type = type, ClassId = new Guid(HidGuid), DeviceName = path, OccurrenceTime = DateTime.UtcNow,
    });

    // waits for count events of the given states; returns them and the time they took
    (List<DockStateEvent>, TimeSpan) WaitForEvents(int count, int seconds, params State[] states)
    {
        var watch = Stopwatch.StartNew();
        List<DockStateEvent> found;
        // Polls every 100 ms until count events of the given states arrive or the time limit
        // passes. The Assert then demands exactly count, so a surplus also fails.
        while ((found = _events.ToList().Select(e => e.data).Where(e => states.Contains(e.StateType)).ToList()).Count < count &&
            watch.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            Thread.Sleep(100);
        }
        Assert.Equal(count, found.Count);
        return (found, watch.Elapsed);
    }

    [Fact]
    public void GetAllDockData_ReportsEachDock()
    {
        var docks = Retriever(DockA, DockB).GetAllDockData();

        // Ids are "Dock_" followed by the upper-cased HID path, in the order of the file's lines.
        Assert.Equal(new[] { "Dock_" + PathA.ToUpper(), "Dock_" + PathB.ToUpper() }, docks.Select(d => d.id.Value));
        var a = docks[0].data;
        // Module type 8 is expected to map to "CABLE_ID_130W_TBT4", and 3 (DockB) to
        // "CABLE_ID_130W_TBT".
        Assert.Equal(("Dock A", "01.00.15", "TAGA", 8u, "CABLE_ID_130W_TBT4"), (a.MarketingName, a.FirmwareVersion, a.ServiceTag, a.ModuleType, a.ModuleTypeName));
        Assert.Equal(new[] { "Dock" }, a.Capability);
        Assert.Equal(("Library B", "CABLE_ID_130W_TBT"), (docks[1].data.MarketingName, docks[1].data.ModuleTypeName));
    }

    [Fact]
    public void StartUp_SubscribesToDockDevicesThroughSns()
    {
        Retriever(DockA).StartUp();

        // Only DockA is listed, yet an arrival of PathB is expected to produce exactly one event.
        RaiseDevice(DeviceChangeEvent.EventType.Arrival, PathB);

        Assert.Single(_events);
        Assert.DoesNotContain("ERROR", _log.ToString());
    }

    [Fact]
    public void ArrivalAndRemoval_RaiseConnectedAndDisconnected()
    {
        Retriever().StartUp();

        RaiseDevice(DeviceChangeEvent.EventType.Arrival, PathA);
        RaiseDevice(DeviceChangeEvent.EventType.Removal, PathA);

        // Checked without waiting, so these events must arrive before Raise returns.
        Assert.Equal(new[] { State.Connected, State.Disconnected }, _events.Select(e => e.data.StateType));
        var (id, data) = _events[0];
        Assert.Equal(("DockEvent_" + PathA.ToUpper(), PathA.ToUpper(), "HID"), (id, data.DevicePath, data.DeviceClass));
        Assert.Equal(new Guid(HidGuid), new Guid(data.DeviceClassGuid));
    }

    [Fact]
    public void Resume_ReportsDocksThatCameAndWentWhileAsleep()
    {
        Retriever(DockA).StartUp();
        Thread.Sleep(1000);
        // From here on only DockB exists: after resume, B should be reported as Connected and A as
        // Disconnected.
        WriteDocks(DockB);

        _sns.Raise(new SuspendResumeNotificationEvent { Type = SuspendResumeNotificationEvent.SuspendResumeType.Resume, OccurrenceTime = DateTime.UtcNow });

        var (found, took) = WaitForEvents(2, 30, State.Connected, State.Disconnected);
        // The comparison is expected to arrive more than 19 seconds after the resume.
        Assert.True(took > TimeSpan.FromSeconds(19));
        Assert.Contains(found, e => e.StateType == State.Connected && e.DevicePath == PathB.ToUpper());
        Assert.Contains(found, e => e.StateType == State.Disconnected && e.DevicePath == PathA.ToUpper());
    }

    [Fact]
    public void StartUp_ReportsConnectedDocksPresentAfterTenSeconds()
    {
        Retriever(DockA).StartUp();

        var (_, took) = WaitForEvents(1, 15, State.Present);
        // The Present report is expected after more than 9 seconds but within 15.
        Assert.True(took > TimeSpan.FromSeconds(9));
        Assert.Equal(("DockEvent_" + PathA.ToUpper(), State.Present), (_events[0].id, _events[0].data.StateType));
    }

    [Fact]
    public void CloseDown_StopsDeviceNotifications()
    {
        var retriever = Retriever();
        retriever.StartUp();

        // The closedown comes before the arrival, so the listener has already stopped and drops
        // the event.
        retriever.CloseDown();
        RaiseDevice(DeviceChangeEvent.EventType.Arrival, PathA);

        Assert.Empty(_events);
    }

    [Fact]
    public void GetAllDockData_SkipsBadDocksAndKeepsGoodOnes()
    {
        // The first line has no '|' fields, the second has an empty HID path, and the third is
        // DockA with module type 99. Only the third is expected to be kept, with a null
        // ModuleTypeName.
        var docks = Retriever("a malformed line", "Dock C, TAGC, 1 |  | 8 | Library C | 1.0", DockA.Replace("| 8 |", "| 99 |")).GetAllDockData();

        var dock = Assert.Single(docks).data;
        Assert.Equal(("TAGA", 99u, null), (dock.ServiceTag, dock.ModuleType, dock.ModuleTypeName));
        Assert.Contains("ERROR invalid dock configure string", _log.ToString());
        Assert.Contains("ERROR HID path of the dock is null or empty", _log.ToString());
    }

    [Fact]
    public void GetAllDockData_WithoutConfiguration_LogsAndGivesEmptyList()
    {
        var retriever = Retriever();
        // Set after construction to a missing file, so GetConfiguration returns null.
        Environment.SetEnvironmentVariable("DOCKDIAG_DOCKS", "/nonexistent/docks.txt");

        Assert.Empty(retriever.GetAllDockData());
        Assert.Contains("ERROR failed to collect dock device information", _log.ToString());
    }

    [Fact]
    public void DeviceEvents_OfOtherDevicesOrMalformedNames_GiveNoEvent()
    {
        Retriever().StartUp();

        // Three arrivals: a different product id, a path without the "\\?\" prefix, and a name
        // with no '#' parts. None may produce an event, and both log lines below are expected.
        RaiseDevice(DeviceChangeEvent.EventType.Arrival, @"\\?\HID#VID_046D&PID_C52B#1&2&3#" + HidGuid);
        RaiseDevice(DeviceChangeEvent.EventType.Arrival, "HID#VID_413C&PID_B06E#" + HidGuid);
        RaiseDevice(DeviceChangeEvent.EventType.Arrival, @"\\?\HID_VID_413C&PID_B06E");

        Assert.Empty(_events);
        Assert.Contains("TRACE invalid device path received", _log.ToString());
        Assert.Contains("ERROR invalid device name", _log.ToString());
    }

    [Fact]
    public void StartUp_WithoutSns_LogsAndGoesOn()
    {
        // An Agent with no plug-ins, so no SNS can be found; StartUp must log this and not throw.
        Retriever(new Agent()).StartUp();

        Assert.Contains("ERROR DockCollector: failed to finding SNS", _log.ToString());
    }
}
