using System;

namespace WebSiteSynchService
{
    public static class Error
    {
        // Shows the error in the window's log, so a running read is not stalled by a message box.
        public static void Handle(string text, Exception ex)
        {
            Log.Target?.Invoke("Error: " + (text + " " + ex.GetBaseException().Message).Trim(), Log.LogKind.Error);
        }
    }
}
