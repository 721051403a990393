// Stand-in for the UI kit's access to the game's own settings screen. The kit cannot be had
// here; a block is kept in a list per page instead of being put on a screen.
using System;
using MelsaNex.UiKit.Custom;
using UnityEngine;

namespace MelsaNex.UiKit.Native
{
    public enum SettingsPage { Game, Graphics, Audio, Controls, PlayOnline }

    public sealed class SettingsBlockSpec
    {
        public string Id { get; set; }
        public SettingsPage Page { get; set; }
        public string Title { get; set; }
        public int Order { get; set; }
        public Action<SettingsBlock> Build { get; set; }
    }

    public sealed class NativeUi
    {
        internal NativeUi() { }
        public SettingsPages Settings { get; } = new SettingsPages();
    }

    public sealed class SettingsPages
    {
        internal SettingsPages() { }

        // The block is filled before it is shown, so the host never sees a half-built block.
        public SettingsBlockHandle AddBlock(SettingsBlockSpec spec)
        {
            var block = new SettingsBlock(spec);
            spec.Build(block);
            Ui.ShownBlocks.Add(block);
            return new SettingsBlockHandle(block);
        }
    }

    // A block has no container above it: its object is a root object of its own.
    public sealed class SettingsBlock : UiContainer
    {
        internal SettingsBlock(SettingsBlockSpec spec) : base("Settings block " + spec.Id, null)
        {
            Id = spec.Id;
            Title = spec.Title;
            Page = spec.Page;
            Order = spec.Order;
        }

        public string Id { get; }
        public string Title { get; }
        public SettingsPage Page { get; }
        public int Order { get; }

        // The game's settings rows put their title on the left and the button on the right.
        public UiButton AddButton(string title, string label, Action click)
        {
            UiButton button = null;
            Row(r =>
            {
                r.Text(title);
                button = r.Button(label, click);
            });
            return button;
        }
    }

    public sealed class SettingsBlockHandle : IDisposable
    {
        private SettingsBlock _block;
        internal SettingsBlockHandle(SettingsBlock block) => _block = block;

        // The handle forgets its block, so a second Dispose finds nothing to remove.
        public void Dispose()
        {
            if (_block == null) return;
            Ui.ShownBlocks.Remove(_block);
            UnityEngine.Object.Destroy(_block.Object);
            _block = null;
        }
    }
}
