// Stand-in for the UI kit: its entry point, the per-plug-in scope, and the host's view of what
// is shown. The kit cannot be had here; nothing is drawn, the host reads and clicks the widgets.
using System.Collections.Generic;
using System.Linq;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;

namespace MelsaNex.UiKit
{
    public static class UiKit
    {
        // Every call gives a fresh scope; the scopes share the windows and settings pages below.
        public static UiScope CreateScope(string id) => new UiScope(id);
    }

    // What one plug-in reaches the kit through: the game's own screens and the kit's windows.
    public sealed class UiScope
    {
        internal UiScope(string id)
        {
            Id = id;
            Native = new NativeUi();
            Custom = new CustomUi();
        }

        public string Id { get; }
        public NativeUi Native { get; }
        public CustomUi Custom { get; }
    }

    // The host's side: what is on screen right now.
    public static class Ui
    {
        internal static readonly List<UiWindow> OpenWindows = new List<UiWindow>();
        internal static readonly List<SettingsBlock> ShownBlocks = new List<SettingsBlock>();

        // A copy, so the host can close windows while it walks the list.
        public static IReadOnlyList<UiWindow> Windows => OpenWindows.ToArray();

        // OrderBy is stable, so blocks with the same Order stay in the order they were added.
        public static IReadOnlyList<SettingsBlock> Blocks(SettingsPage page)
            => ShownBlocks.Where(b => b.Page == page).OrderBy(b => b.Order).ToArray();
    }
}
