// Stand-in for the agent's SDK: ItemId, IDtpLog (with a log that writes lines to a TextWriter),
// DtpException, PluginNotReadyException and DebugExProperty.
namespace Torritix.GalveVex.Sdk.Common.Identifiers
{
    public record ItemId(string Value);
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        /// <returns>the log, to add details of the error with Debug</returns>
        IDtpLog Error(string message);

        void Error(Exception e, string message);

        void Trace(string message);

        void Debug(string message);

        void Debug(Exception e);
    }

    /// <summary>writes each entry as a line, with its level</summary>
    public class TextWriterLog(TextWriter writer) : IDtpLog
    {
        private readonly TextWriter _writer = TextWriter.Synchronized(writer);

        public IDtpLog Error(string message)
        {
            _writer.WriteLine("ERROR " + message);
            return this;
        }

        public void Error(Exception e, string message) => _writer.WriteLine($"ERROR {message}: {e}");

        public void Trace(string message) => _writer.WriteLine("TRACE " + message);

        public void Debug(string message) => _writer.WriteLine("DEBUG " + message);

        public void Debug(Exception e) => _writer.WriteLine("DEBUG " + e);
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);

    public class PluginNotReadyException(string message) : DtpException(message);
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Helpers
{
    public class DebugExProperty;
}
