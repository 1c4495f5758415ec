namespace BusySimulatorLauncher;

/// <summary>
/// Hidden window whose handle the hotkeys are registered against; it hands the id of each
/// WM_HOTKEY to the action it was given.
/// </summary>
internal sealed class HotkeyWindow : NativeWindow, IDisposable
{
    private readonly Action<int> _onHotkey;

    public HotkeyWindow(Action<int> onHotkey)
    {
        _onHotkey = onHotkey;
        // Mono's X11 backend throws for a CreateParams without a Caption.
        CreateHandle(new CreateParams { Caption = "PanicMode Launcher Hotkeys" });
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeMethods.WM_HOTKEY)
        {
            _onHotkey(m.WParam.ToInt32());
        }

        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Mono's X11 backend can only destroy the windows of controls and throws for this one;
        // there the handle is released and the window goes with the connection.
        if (Type.GetType("Mono.Runtime") is null)
        {
            DestroyHandle();
        }
        else
        {
            ReleaseHandle();
        }
    }
}
