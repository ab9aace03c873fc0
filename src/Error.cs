using System;

namespace WebSiteSynchService
{
    public static class Error
    {
        // Shows the error in the window's log, so a running read is not stalled by a message box.
        public static void Handle(string text, Exception ex)
        {
            // A shop call blocked on with .Result fails with the shop's error wrapped.
            if (ex is AggregateException)
                ex = ex.InnerException;
            Log.Target?.Invoke("Error: " + (text + " " + ex.Message).Trim(), Log.LogKind.Error);
        }
    }
}
