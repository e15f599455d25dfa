// Test data: the event handler that the bridge loads from <Namespace.Class>.dll for Guest.Screen.
// It notes each call in Screen.Log, with the folder it was loaded from.
using System;
using System.IO;
using System.Reflection;

public class GarreRenCallBack
{
    public void SetupHandlers(object control, int ctlInfoHandle)
    {
        if (ctlInfoHandle < 0)
            throw new InvalidOperationException("handler refused " + ctlInfoHandle);
        Note(control, "setup " + ctlInfoHandle + " from " +
            Path.GetFileName(Path.GetDirectoryName(GetType().Assembly.Location)));
    }

    public void UnHookHandlers(object control)
    {
        Note(control, "unhook");
    }

    static void Note(object control, string what)
    {
        FieldInfo log = control.GetType().GetField("Log");
        log.SetValue(null, log.GetValue(null) + what + ";");
    }
}
