using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Sdk.ClientCoreExtensions;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.GalveVex.Plugins
{
    public partial class DockDataRetriever
    {
        // key=GUID, value="class name"
        private readonly Dictionary<Guid, string> _classNameMap = new()
        {
            { GUID_HID, "HID" },

            // since v2.2: for the detection of USB Hub within dock device (both RLV and ARC are using USB IC v5(7*0) which gets enumerated as USB Hub)
            { GUID_USB_HUB, "USB_HUB" },
        };

        // those devices are supported by this plugin, for device arrival/removal notification
        private readonly List<(Guid classGuid, string pathPattern)> _supportedDeviceList = new()
        {
            (GUID_HID, @"HID\VID_413C&PID_B06E"),
        };

        /// <summary>
        /// Null until Event_StartUp creates them, and again after Event_CloseDown; a failed
        /// subscription leaves them null.
        /// </summary>
        private IEventListener? _dockEventListener;
        private IEventListener? _resumeEventListener;

        /// <summary>
        /// occurs when the connection of dock device is added or removed
        /// </summary>
        public event EventHandler<(ItemId id, DockStateEvent data, DateTimeOffset t)>? DockEventReceived;

        /// <summary>
        /// internal event handler for DeviceChangeEvent raised by SystemNotificationSupport plugin
        /// </summary>
        /// <param name="e"></param>
        private void OnDeviceEvent(DeviceChangeEvent e)
        {
            // currently DeviceChangeEvent.EventType, which is inherited from SDK, does not have
            // values other than those used here. in case SNS changes the definition of this type, we look
            // it up here to make sure.
            if (e.Type != DeviceChangeEvent.EventType.Arrival && e.Type != DeviceChangeEvent.EventType.Removal)
            {
                _log.Error("internal error").Debug("check the definition of DeviceChangeEvent.EventType");
                return;
            }

            // Only classes in _classNameMap produce an event; any other GUID is logged and
            // dropped.
            if (!_classNameMap.TryGetValue(e.ClassId, out var className))
            {
                _log.Error("internal error").Debug($"received unexpected class Guid: {e.ClassId}");
                return;
            }

            bool isReady = e.Type == DeviceChangeEvent.EventType.Arrival;

            // Uppercasing makes paths that differ only in case give the same id.
            ItemId id = ToDockEventItemId(e.DeviceName);

            DockStateEvent ds = new()
            {
                DeviceClassGuid = e.ClassId.ToString(),
                DeviceClass = className,
                DevicePath = e.DeviceName.ToUpper(),
                StateType = isReady ? DockStateEvent.Types.DockStateType.Connected : DockStateEvent.Types.DockStateType.Disconnected,
                Timestamp = Timestamp.FromDateTime(e.OccurrenceTime),
            };

            // Handlers run before the set is updated and outside any try, so an exception from one
            // leaves _connectedDevicePaths as it was.
            DockEventReceived?.Invoke(this, (id, ds, e.OccurrenceTime));

            lock (_connectedDevicePaths)
            {
                if (isReady)
                {
                    // The set ignores case, so a repeated arrival adds nothing and removing an
                    // unknown path does nothing.
                    _connectedDevicePaths.Add(e.DeviceName);
                }
                else
                {
                    _connectedDevicePaths.Remove(e.DeviceName);
                }
            }
        }

        /// <summary>
        /// Example: @"\\?\hid#vid_413c&amp;pid_b06e#..." gives
        /// @"DockEvent_\\?\HID#VID_413C&amp;PID_B06E#...".
        /// </summary>
        private ItemId ToDockEventItemId(string path) => new("DockEvent_" + path.ToUpper());

        /// <summary>
        /// to create a <see cref="DockStateEvent"/>
        /// </summary>
        /// <param name="type">state type of the dock device</param>
        /// <param name="devicePath">device path which must contain the valid Device Class GUID</param>
        /// <param name="now">a DateTimeOffset (which will then converted to Timestamp field) </param>
        /// <returns>IPC data type DockStateEvent</returns>
        private DockStateEvent CreateDockStateEvent(DockStateEvent.Types.DockStateType type, string devicePath, DateTimeOffset now)
        {
            DockStateEvent ds = new()
            {
                DevicePath = devicePath.ToUpper(),
                StateType = type,
                Timestamp = Timestamp.FromDateTimeOffset(now),
            };

            // Split always returns at least one field, so only the GUID parse of the last field
            // decides.
            var fields = devicePath.Split('#');
            // expected format as below:
            // \\?\HID#VID_413C&PID_B06E#6&2c2b3bf3&5&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            // the GUID is the device class
            if (fields.Length > 0 && Guid.TryParse(fields.Last(), out var id))
            {
                // Stored uppercase here, while OnDeviceEvent stores the lowercase form from
                // Guid.ToString().
                ds.DeviceClassGuid = id.ToString().ToUpper();
                ds.DeviceClass = _classNameMap.TryGetValue(id, out var val) ? val : null;
            }
            else
            {
                // The event is still returned, with DeviceClassGuid and DeviceClass unset.
                _log.Error("invalid device path: does not contain a legal Device Class GUID");
            }

            return ds;
        }

        /// <summary>
        /// handle system resume event, to notify DCM the connection change that may occurred during system sleeping
        /// </summary>
        /// <param name="e"></param>
        private void OnResume(SuspendResumeNotificationEvent e)
        {
            // Suspend notifications are ignored.
            if (e.Type == SuspendResumeNotificationEvent.SuspendResumeType.Resume)
            {
                HashSet<string> original;
                lock (_connectedDevicePaths)
                {
                    // take a snapshot, will be used to calculate the difference later
                    original = _connectedDevicePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
                }

                // Rebuilds _connectedDevicePaths from libdock. Called between the two locks, not
                // inside one, so the locks are always taken in the order _dockDiagWrapper, then
                // _connectedDevicePaths.
                GetAllDockData();

                // what are lost/arrived?
                lock (_connectedDevicePaths)
                {
                    // Compared ignoring case because libdock paths are uppercased and event paths
                    // are not. Example: before {A}, after {B} gives B Connected, then A
                    // Disconnected.
                    var pathChanges = _connectedDevicePaths.Except(original, StringComparer.OrdinalIgnoreCase).
                        Select(path => (path, DockStateEvent.Types.DockStateType.Connected)).
                        ToList();

                    pathChanges.AddRange(
                        original.Except(_connectedDevicePaths, StringComparer.OrdinalIgnoreCase).
                        Select(path => (path, DockStateEvent.Types.DockStateType.Disconnected))
                        );

                    var now = DateTimeOffset.UtcNow;
                    foreach (var (path, state) in pathChanges)
                    {
                        var id = ToDockEventItemId(path);
                        var data = CreateDockStateEvent(state, path, now);
                        // Each delivery is caught on its own so one failing handler does not stop
                        // the rest.
                        try
                        {
                            // Handlers run inside the lock, so a handler must not wait on another
                            // thread that takes it.
                            DockEventReceived?.Invoke(this, (id, data, e.OccurrenceTime));
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "unexpected error in delivering DockStateEvent");
                        }
                    }
                }
            }
        }

        private async Task PeriodicReportStateAsync()
        {
            // The first Present report comes 10 s after startup, then one every _reportInterval.
            await Task.Delay(TimeSpan.FromSeconds(10));

            while (true)
            {
                lock (_connectedDevicePaths)
                {
                    var now = DateTimeOffset.UtcNow;
                    foreach (var path in _connectedDevicePaths)
                    {
                        var id = ToDockEventItemId(path);
                        var data = CreateDockStateEvent(DockStateEvent.Types.DockStateType.Present, path, now);
                        try
                        {
                            DockEventReceived?.Invoke(this, (id, data, now));
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "unexpected error in delivering DockStateEvent");
                        }
                    }
                }
                await Task.Delay(_reportInterval);
            }
        }

        private void Event_StartUp()
        {
            // For each supported device SNS gets its class GUID and a test of the device name, and
            // passes on only matching devices.
            DeviceChangeEvent.UserArgument argument = new(_supportedDeviceList.Select(dev =>
            (
                dev.classGuid,
                new Func<string, bool>(rawName => IsMatchedDevice(rawName, dev.pathPattern))
            )).ToList());

            // Holds the step in progress so the log names the one that failed; a failure skips the
            // later steps and their listeners stay null.
            string? step = null;
            try
            {
                step = "finding SNS";
                var sns = _agent.PluginManager.FindPlugin<ISystemNotificationSupport>() ??
                    throw new PluginNotReadyException("plugin of ISystemNotificationSupport is not found");

                step = "subscribe for DeviceChangeEvent";
                _dockEventListener = sns.GetEventListener<DeviceChangeEvent>(OnDeviceEvent, argument);

                step = "subscribe for SuspendResumeNotificationEvent";
                _resumeEventListener = sns.GetEventListener<SuspendResumeNotificationEvent>(OnResume);
                // OnResume then runs 20 s after the resume notification.
                _resumeEventListener.SetDelayInterval(TimeSpan.FromSeconds(20));
            }
            catch (Exception e)
            {
                _log.Error($"DockCollector: failed to {step}").Debug(e);
            }

            // Only listeners that were created are started; the returned tasks are not awaited.
            _dockEventListener?.RunAsync();
            _resumeEventListener?.RunAsync();

            // Not awaited, and started even when subscribing failed.
            PeriodicReportStateAsync();
        }

        private void Event_CloseDown()
        {
            // Each Dispose has its own try so a failure of the first still disposes the second.
            try
            {
                _dockEventListener?.Dispose();
            }
            catch (Exception e)
            {
                _log.Error("DockCollector: failed to unsubscribe DeviceChangeEvent").Debug(e);
            }

            try
            {
                _resumeEventListener?.Dispose();
            }
            catch (Exception e)
            {
                _log.Error("DockCollector: failed to unsubscribe SuspendResumeNotificationEvent").Debug(e);
            }

            // Cleared even when Dispose threw.
            _dockEventListener = null;
            _resumeEventListener = null;
        }

        private bool IsMatchedDevice(string rawName, string expectedName)
        {
            // the received device name in the DeviceChangeEvent occurrences is like
            // \\?\HID#VID_413C&PID_B06E#7&3d62cc7f&1&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}
            int prefix = -1;
            // Rejects names without a leading "\\", without a backslash after it, or with nothing
            // after that backslash. In @"\\?\HID#..." that backslash is at index 3.
            if (!rawName.StartsWith(@"\\") || rawName.Length <= 2 || (prefix = rawName.IndexOf('\\', 2)) < 0 || prefix + 1 >= rawName.Length)
            {
                _log.Trace("invalid device path received: " + rawName);
                return false;
            }

            // Example: "HID#VID_413C&PID_B06E#7&...#{...}" gives "HID" and "VID_413C&PID_B06E",
            // joined as @"HID\VID_413C&PID_B06E" and compared ignoring case.
            var parts = rawName[(prefix + 1)..].Split('#');
            //for HID class, all we need to check is the VID & PID part
            if (parts.Length < 2)
            {
                _log.Error("invalid device name").Debug("device name: " + rawName);
                return false;
            }

            return string.Equals(parts[0] + @"\" + parts[1], expectedName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
