using System;
using MelsaNex.ModCore;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;

namespace MelsaNex.Casino;

/// <summary>Text lookup from texts.json plus a settings-block helper that rebuilds the block whenever the
/// language changes.</summary>
internal static class Tx
{
    internal static TextSet? Set;
    internal static void Load() => Set = ModCore.ModCore.Texts.Load("texts.json", null);
    /// <summary>
    /// Falls back to the key itself when no set is loaded or the lookup yields null.
    /// </summary>
    internal static string T(string key) => Set?.Get(key) ?? key;
    internal static string T(string key, params object[] values) => Set?.Get(key, values) ?? key;

    internal static SettingsBlockHandle? Block(UiScope ui, Func<SettingsBlockSpec> spec)
    {
        if (ui is null) return null;
        SettingsBlockHandle handle = ui.Native.Settings.AddBlock(spec());
        // Each language change disposes the current block and adds a rebuilt one from a fresh
        // spec.
        ModCore.ModCore.Texts.LanguageChanged += () =>
        {
            handle?.Dispose();
            handle = ui.Native.Settings.AddBlock(spec());
        };
        return handle;
    }
}
