using System;
using CECommon.Structures;

namespace CEActStuf.Example
{
    /// <summary>
    /// Prints each progress message with its type as it is reported.
    /// </summary>
    public class ConsoleProgress : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value)
        {
            Console.WriteLine("[" + value.Type + "] " + value.Message);
        }
    }
}
