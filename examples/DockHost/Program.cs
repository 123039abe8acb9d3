// The start: plays the agent and the OS around DockDataRetriever, driven by commands on standard input.
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Plugins;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

// sns is passed to the Agent as its only plug-in and is also kept here, so each event raised below
// reaches whatever listeners the retriever has registered with it.
var sns = new SystemNotificationSupport();
var dock = new DockDataRetriever(new Agent(sns), new TextWriterLog(Console.Error));
// Prints one line per event: the id, then state, device path, device class, class GUID and
// timestamp.
dock.DockEventReceived += (_, e) => Console.WriteLine(
    $"{e.id.Value}: {e.data.StateType} {e.data.DevicePath} {e.data.DeviceClass} {e.data.DeviceClassGuid} {e.data.Timestamp}");
dock.StartUp();

// The loop ends at end of input, when ReadLine returns null, or on the line "quit". CloseDown runs
// in both cases.
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    // Splitting into at most two parts keeps a device path that follows the command whole, even if
    // it contains spaces.
    var words = line.Trim().Split(' ', 2);
    switch (words[0])
    {
        case "docks":
            foreach (var (id, info, _) in dock.GetAllDockData())
            {
                Console.WriteLine($"{id.Value}: {info}");
            }
            break;
        // The when guard covers both words, so "arrive" or "remove" without a path falls through
        // to the help text. The class GUID is the text after the last '#', braces allowed;
        // anything unparseable gives Guid.Empty.
        case "arrive" or "remove" when words.Length == 2:
            sns.Raise(new DeviceChangeEvent
            {
                Type = words[0] == "arrive" ? DeviceChangeEvent.EventType.Arrival : DeviceChangeEvent.EventType.Removal,
                ClassId = Guid.TryParse(words[1].Split('#').Last(), out var classId) ? classId : Guid.Empty,
                DeviceName = words[1],
                OccurrenceTime = DateTime.UtcNow,
            });
            break;
        case "resume":
            sns.Raise(new SuspendResumeNotificationEvent
            {
                Type = SuspendResumeNotificationEvent.SuspendResumeType.Resume,
                OccurrenceTime = DateTime.UtcNow,
            });
            break;
        default:
            Console.WriteLine("commands: docks | arrive <device path> | remove <device path> | resume | quit");
            break;
    }
}

dock.CloseDown();
