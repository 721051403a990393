// Stand-in for the UI kit's own windows and its icon theme. The kit cannot be had here; a window
// is a tree of engine objects that the host finds through Ui.Windows and closes with Close.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom
{
    public sealed class CustomUi
    {
        // One theme for every scope, so an icon name gives the same sprite to everyone.
        private static readonly UiTheme SharedTheme = new UiTheme();

        internal CustomUi() { }

        public UiTheme Theme => SharedTheme;

        // The window is built before it is shown, so the host never sees a half-built window.
        public UiWindow Window(Action<UiWindowBuilder> build)
        {
            var window = new UiWindow();
            build(new UiWindowBuilder(window));
            Ui.OpenWindows.Add(window);
            return window;
        }
    }

    public sealed class UiTheme
    {
        private static readonly string[] Names =
            { "coin", "resources", "robbers", "fire", "crown", "meteorite", "wheel", "clock", "close" };

        private readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

        internal UiTheme() { }

        // The real icons cannot be had, so each is a blank square named after the icon; it is
        // made on first use and kept, so callers get the same sprite each time.
        public Sprite? Icon(string name)
        {
            if (Array.IndexOf(Names, name) < 0) return null;
            if (_icons.TryGetValue(name, out var icon)) return icon;
            var texture = new Texture2D(32, 32) { name = name };
            icon = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            icon.name = name;
            _icons[name] = icon;
            return icon;
        }
    }

    public sealed class UiWindowBuilder
    {
        private readonly UiWindow _window;
        internal UiWindowBuilder(UiWindow window) => _window = window;

        public UiContainer Body => _window.Body;

        public UiWindowBuilder Title(string title)
        {
            _window.Title = title;
            _window.Root.name = "Window " + title;
            return this;
        }

        // Size and position go where a layout would read them; nothing is drawn here.
        public UiWindowBuilder Size(int w, int h)
        {
            var layout = _window.Root.GetComponent<LayoutElement>() ?? _window.Root.AddComponent<LayoutElement>();
            layout.preferredWidth = w;
            layout.preferredHeight = h;
            return this;
        }

        public UiWindowBuilder Position(int x, int y)
        {
            _window.Root.transform.localPosition = new Vector3(x, y, 0);
            return this;
        }

        // Nobody drags here, and the host closes through Close, so these change nothing.
        public UiWindowBuilder Draggable() => this;
        public UiWindowBuilder Closable() => this;

        public void OnClose(Action closed) => _window.Closed.Add(closed);
    }

    public sealed class UiWindow
    {
        internal readonly GameObject Root;
        internal readonly List<Action> Closed = new List<Action>();

        internal UiWindow()
        {
            Root = new GameObject("Window");
            Root.AddComponent<RectTransform>();
            Body = new UiContainer("Body", Root);
        }

        public string Title { get; internal set; } = "";
        public bool IsOpen { get; private set; } = true;
        public UiContainer Body { get; }

        // IsOpen turns false first, so a Close from inside a callback does nothing.
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            foreach (var closed in Closed) closed();
            Ui.OpenWindows.Remove(this);
            UnityEngine.Object.Destroy(Root);
        }
    }
}
