// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System;

namespace CECommon.Structures
{
    /// <summary>
    /// A message that an activity reports through IProgress, kept so that a host can show it.
    /// </summary>
    public class ProgressMessage
    {
        public ProgressMessage(string message)
        {
            this.Message = message;
            this.Type = ProgressTypes.Information;
        }

        /// <summary>
        /// An error report; the flag is taken for the host's signature and not kept here.
        /// </summary>
        public ProgressMessage(string message, Exception exception, bool flag, int processId)
        {
            this.Message = message;
            this.Exception = exception;
            this.ProcessId = processId;
            this.Type = ProgressTypes.Error;
        }

        public ProgressMessage(string message, int processId, ProgressTypes type)
        {
            this.Message = message;
            this.ProcessId = processId;
            this.Type = type;
        }

        public string Message { get; }

        public ProgressTypes Type { get; }

        public int ProcessId { get; }

        public Exception Exception { get; }
    }
}
