/*
 * Gathers dock details through a DiagWrapper and keeps the set of connected dock paths that the
 * event half of this class reads and updates. GetAllDockData parses a configuration string and
 * builds one DockInfo per valid line, keyed "Dock_" plus the upper-cased HID path. It then
 * replaces the connected set with exactly those paths. StartUp queues a first collection and then
 * subscribes to device and resume events, and OnResume calls GetAllDockData again to diff the set
 * before and after. Locks are taken wrapper first, then path set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Datatypes;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using DockDiag;

namespace Torritix.GalveVex.Plugins
{
    public interface IDockDataRetriever
    {
        void StartUp();

        /// <summary>
        /// unsubscribe from the system notifications
        /// </summary>
        void CloseDown();

        /// <summary>
        /// to get dock device information
        /// </summary>
        /// <returns>
        /// a collection contains <see cref="ItemId"/> which starts with "Dock_", <see cref="DockInfo"/> and timestamp, or an empty list when no dock data
        /// </returns>
        List<(ItemId id, DockInfo data, DateTimeOffset now)> GetAllDockData();

        /// <summary>
        /// occurs when the connection state of a dock device is reported
        /// </summary>
        event EventHandler<(ItemId id, DockStateEvent data, DateTimeOffset t)>? DockEventReceived;
    }

    public partial class DockDataRetriever : DebugExProperty, IDockDataRetriever
    {
        /// <summary>
        /// Pause between Present reports in PeriodicReportStateAsync, which come after its first
        /// ten-second delay.
        /// </summary>
        private TimeSpan _reportInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Device interface class GUIDs, used as keys of _classNameMap and matched against the last
        /// '#' segment that CreateDockStateEvent parses from a path.
        /// </summary>
        static readonly Guid GUID_HID = new("4D1E55B2-F16F-11CF-88CB-001111000030");
        // since v2.2: for the detection of USB Hub within dock device (both RLV and ARC are using USB IC v5(7*0) which gets enumerated as USB Hub)
        static readonly Guid GUID_USB_HUB = new("F18A0E88-C30C-11D0-8815-00A0C906BED8");

        /// <summary>
        /// Maps the module type from the wrapper to a name; any value not listed leaves
        /// ModuleTypeName null.
        /// </summary>
        static readonly Dictionary<uint, string> ModuleTypeNames = new() {
            { 0, "CABLE_ID_ADAPTER"},
            { 1, "CABLE_ID_45W_TBT" },
            { 2, "CABLE_ID_45W"},
            { 3, "CABLE_ID_130W_TBT"},
            { 4, "CABLE_ID_130W_DP"},
            { 5, "CABLE_ID_130W_UNIVERSAL"},
            { 6, "CABLE_ID_240W_TRIN"},
            { 7, "CABLE_ID_210W_DUAL_C"},
            { 8, "CABLE_ID_130W_TBT4"},
            {254, "CABLE_ID_UNKNOWN"},
        };

        private readonly IAgent _agent;
        private readonly IDtpLog _log;
        /// <summary>
        /// Locked as a whole in GetAllDockData, so Enumerate and the getters for one service tag
        /// are not interleaved with another collection.
        /// </summary>
        private readonly DiagWrapper _dockDiagWrapper = new DiagWrapper();

        /// <summary>
        /// device paths of the currently connected docks
        /// </summary>
        private readonly HashSet<string> _connectedDevicePaths = new(StringComparer.OrdinalIgnoreCase);

        public DockDataRetriever(IAgent agent, IDtpLog log)
        {
            _agent = agent;
            _log = log;
        }

        public void StartUp()
        {
            // The first collection is not awaited; until it finishes, the connected set can be
            // empty while events are already subscribed.
            _ = Task.Run(GetAllDockData);
            Event_StartUp();
        }

        public void CloseDown()
        {
            Event_CloseDown();
        }

        /// <summary>
        /// to get docking data/state by using libdock
        /// </summary>
        public List<(ItemId id, DockInfo data, DateTimeOffset now)> GetAllDockData()
        {
            List<(ItemId id, DockInfo data, DateTimeOffset now)> ret = new();

            lock (_dockDiagWrapper)
            {
                try
                {
                    var configuration = _dockDiagWrapper.GetConfiguration() ?? throw new DtpException("GetConfiguration() returned null");
                    var lineList = configuration.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lineList)
                    {
                        var fields = line.Split(',')
                            .Select(s => s.Trim()).ToArray();

                        // A line needs exactly three fields and a non-blank second one, the
                        // service tag: "Name, TAG1, x" passes, while "Name,,x" or a two-field line
                        // is logged and skipped.
                        if (fields.Length != 3 || string.IsNullOrWhiteSpace(fields[1]))
                        {
                            _log.Error("invalid dock configure string").Debug("dock configure string: " + line);
                            continue;
                        }

                        var serviceTag = fields[1];
                        // enumerate the module of specific serviceTag
                        _dockDiagWrapper.Enumerate(serviceTag);

                        // Upper-casing makes this path and its ItemId match the upper-cased forms
                        // in dock state events.
                        var devicePath = _dockDiagWrapper.GetHidPath(serviceTag)?.ToUpper();
                        //check devicePath cannot be Null or empty
                        if (string.IsNullOrWhiteSpace(devicePath))
                        {
                            _log.Error("HID path of the dock is null or empty").Debug("serviceTag of the dock: " + serviceTag);
                            continue;
                        }

                        var moduleType = (uint)_dockDiagWrapper.GetModuleType(serviceTag);

                        // A non-blank first field is used as the marketing name; otherwise the
                        // wrapper's name is used.
                        DockInfo dockInfo = new()
                        {
                            Description = "Dock",
                            MarketingName = !string.IsNullOrWhiteSpace(fields[0]) ? fields[0] : _dockDiagWrapper.GetMarketingName(serviceTag),
                            FirmwareVersion = _dockDiagWrapper.GetFirmwareVersion(serviceTag),
                            DevicePath = devicePath,
                            ServiceTag = serviceTag,
                            ModuleType = moduleType,
                            ModuleTypeName = ModuleTypeNames.TryGetValue(moduleType, out var v) ? v : null
                        };
                        dockInfo.Capability.Add("Dock");

                        ret.Add((new ItemId("Dock_" + devicePath), dockInfo, DateTimeOffset.UtcNow));
                    }
                }
                catch (Exception e)
                {
                    // A failure partway through keeps the docks already collected, and the set
                    // below is rebuilt from them.
                    _log.Error("failed to collect dock device information").Debug(e);
                }

                lock (_connectedDevicePaths)
                {
                    // The set is replaced, not merged, so a dock absent from this pass drops out;
                    // OnResume depends on this to find disconnections.
                    _connectedDevicePaths.Clear();
                    foreach (var i in ret)
                    {
                        _ = _connectedDevicePaths.Add(i.data.DevicePath);
                    }
                }
            }

            return ret;
        }
    }
}
