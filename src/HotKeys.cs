using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JetSS;

internal sealed class HotKeys : NativeWindow, IDisposable
{
    public event Action<ActionKind>? Pressed;
    private readonly HashSet<int> registered = [];
    private static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// Parent -3 makes this a message-only window, which needs no visible form to receive hotkey
    /// messages. Mono's X11 driver has no such parent, so there it is a top-level window never shown.
    /// </summary>
    public HotKeys() => CreateHandle(new() { Caption = "JetSS.HotKeys", Parent = Mono ? IntPtr.Zero : new IntPtr(-3) });
    public bool Register(ActionKind kind, Shortcut shortcut)
    {
        // Any earlier binding for this action is removed first, so re-registering with a new
        // shortcut cannot leave the old one active.
        Unregister(kind);
        // The action's enum value serves as the hotkey id, and 0x4000 is added to the shortcut's
        // modifiers.
        bool ok = Native.RegisterHotKey(Handle, (int)kind, shortcut.Modifiers | 0x4000, (uint)shortcut.Key);
        if (ok) registered.Add((int)kind);
        return ok;
    }
    public void Unregister(ActionKind kind) { Native.UnregisterHotKey(Handle, (int)kind); registered.Remove((int)kind); }
    public void Suspend() { foreach (int id in registered) Native.UnregisterHotKey(Handle, id); registered.Clear(); }
    public List<string> Resume(Settings settings)
    {
        Suspend();
        List<string> failed = [];
        // Every action is tried even after a failure; the titles of those that could not be
        // registered are returned for reporting.
        foreach (ActionKind kind in Enum.GetValues<ActionKind>()) if (!Register(kind, settings.ShortcutFor(kind))) failed.Add(UI.Title(kind));
        return failed;
    }
    /// <summary>
    /// 786 is the hotkey message; ids that do not match an ActionKind are ignored.
    /// </summary>
    protected override void WndProc(ref Message m) { if (m.Msg == 786 && Enum.IsDefined(typeof(ActionKind), m.WParam.ToInt32())) Pressed?.Invoke((ActionKind)m.WParam.ToInt32()); base.WndProc(ref m); }
    /// <summary>
    /// Mono's DestroyHandle takes every window for a control's and throws; there the window is only
    /// released, and goes with the process.
    /// </summary>
    public void Dispose() { Suspend(); if (Mono) ReleaseHandle(); else DestroyHandle(); }
}
