using System;

namespace WebSiteSynchService
{
    public class Log
    {
        public enum LogKind { Normal, Error, Finished }

        // The window log that Error.Handle writes to; the open synchronisation window sets it.
        public static Action<string, LogKind> Target;
    }
}
