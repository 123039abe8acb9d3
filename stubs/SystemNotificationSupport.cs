// Stand-in for SystemNotificationSupport (SNS), the agent's plug-in that passes on the operating system's
// device and suspend/resume notifications. The host hands it each event through Raise, as the OS would.
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Plugins.SystemNotification.Events;

namespace Torritix.GalveVex.Plugins.SystemNotification
{
    public interface ISystemNotificationSupport
    {
        IEventListener GetEventListener<T>(Action<T> handler, object? argument = null);
    }

    public class SystemNotificationSupport : ISystemNotificationSupport
    {
        private readonly List<object> _listeners = new();

        public IEventListener GetEventListener<T>(Action<T> handler, object? argument = null)
        {
            var listener = new EventListener<T>(handler, argument as DeviceChangeEvent.UserArgument);
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
            return listener;
        }

        /// <summary>passes an event of the OS to each listener of its type</summary>
        public void Raise<T>(T e)
        {
            EventListener<T>[] listeners;
            lock (_listeners)
            {
                listeners = _listeners.OfType<EventListener<T>>().ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.Deliver(e);
            }
        }

        private class EventListener<T>(Action<T> handler, DeviceChangeEvent.UserArgument? argument) : IEventListener
        {
            private TimeSpan _delay = TimeSpan.Zero;
            private volatile bool _running;

            public void SetDelayInterval(TimeSpan delay) => _delay = delay;

            public Task RunAsync()
            {
                _running = true;
                return Task.CompletedTask;
            }

            public void Dispose() => _running = false;

            public void Deliver(T e)
            {
                // the real plug-in passes on only the devices that its caller asked for
                if (!_running || e is DeviceChangeEvent d && argument != null &&
                    !argument.Devices.Any(dev => dev.classGuid == d.ClassId && dev.isMatch(d.DeviceName)))
                {
                    return;
                }

                if (_delay == TimeSpan.Zero)
                {
                    handler(e);
                }
                else
                {
                    _ = Task.Delay(_delay).ContinueWith(_ =>
                    {
                        if (_running)
                        {
                            handler(e);
                        }
                    });
                }
            }
        }
    }
}

namespace Torritix.GalveVex.Plugins.SystemNotification.Events
{
    public class DeviceChangeEvent
    {
        public enum EventType { Arrival, Removal }

        public EventType Type { get; init; }
        public Guid ClassId { get; init; }
        public string DeviceName { get; init; } = "";

        /// <summary>in UTC</summary>
        public DateTime OccurrenceTime { get; init; }

        /// <summary>the devices a listener asks for: device class GUID and a test of the device name</summary>
        public class UserArgument(List<(Guid classGuid, Func<string, bool> isMatch)> devices)
        {
            public List<(Guid classGuid, Func<string, bool> isMatch)> Devices { get; } = devices;
        }
    }

    public class SuspendResumeNotificationEvent
    {
        public enum SuspendResumeType { Suspend, Resume }

        public SuspendResumeType Type { get; init; }

        /// <summary>in UTC</summary>
        public DateTime OccurrenceTime { get; init; }
    }
}
