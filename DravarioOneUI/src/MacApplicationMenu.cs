/*
 * Builds a native menu whose entries either run callbacks the caller supplies or message the
 * running Cocoa application directly. Build makes each entry through Item, which ties its action
 * to the Click event. The three visibility entries go through Send, which looks up the shared
 * application object on every call before sending it the selector. Quit asks the desktop lifetime
 * to shut down.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;

namespace Dravario.One.UI;

// The macOS application menu. Hide, Hide Others and Show All send the matching selectors
// straight to the shared NSApplication through libobjc.

[SupportedOSPlatform("macos")]
public static partial class MacApplicationMenu
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// objc_msgSend is bound twice under different names because the native entry point is untyped,
    /// so each binding fixes one argument and return shape.
    /// </summary>
    [LibraryImport(Objc, EntryPoint = "objc_msgSend")]
    private static partial nint objc_msgSend(nint receiver, nint sel);

    [LibraryImport(Objc, EntryPoint = "objc_msgSend")]
    private static partial void objc_msgSend_void(nint receiver, nint sel, nint arg);

    [LibraryImport(Objc, EntryPoint = "objc_getClass")]
    internal static partial nint objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [LibraryImport(Objc, EntryPoint = "sel_registerName")]
    internal static partial nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

    // `name` is inserted into the About, Hide and Quit items.
    public static NativeMenu Build(string name, Action about, Action settings) => new()
    {
        Items =
        {
            Item("About " + name, null, about),
            new NativeMenuItemSeparator(),
            Item("Settings…", new KeyGesture(Key.OemComma, KeyModifiers.Meta), settings),
            new NativeMenuItemSeparator(),
            Item("Hide " + name,  new KeyGesture(Key.H, KeyModifiers.Meta), () => Send("hide:")),
            Item("Hide Others",   new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Alt), () => Send("hideOtherApplications:")),
            Item("Show All",      null, () => Send("unhideAllApplications:")),
            new NativeMenuItemSeparator(),
            Item("Quit " + name,  new KeyGesture(Key.Q, KeyModifiers.Meta), Quit),
        },
    };

    // Without a classic desktop lifetime there is nothing to shut down, so Quit does nothing.
    static void Quit() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();

    /// <summary>
    /// A null gesture leaves the item without a shortcut.
    /// </summary>
    static NativeMenuItem Item(string header, KeyGesture? gesture, Action act)
    {
        var item = new NativeMenuItem(header) { Gesture = gesture };
        item.Click += (_, _) => act();
        return item;
    }

    static void Send(string selector)
    {
        // Sending sharedApplication to the NSApplication class yields the application instance;
        // sel_registerName returns the existing selector for a name already registered.
        nint app = MacApplicationMenu.objc_msgSend(MacApplicationMenu.objc_getClass("NSApplication"), MacApplicationMenu.sel_registerName("sharedApplication"));
        // Each of these selectors takes one sender argument, and 0 passes nil for it.
        MacApplicationMenu.objc_msgSend_void(app, MacApplicationMenu.sel_registerName(selector), 0);
    }
}
