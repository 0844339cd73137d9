// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System;

namespace CECommon.Exceptions
{
    /// <summary>
    /// Thrown when a settings file lacks a required value.
    /// </summary>
    public class LoadConfigFileException : Exception
    {
        public LoadConfigFileException(string message) : base(message)
        {
        }
    }
}
