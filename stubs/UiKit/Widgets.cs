// Stand-in for the UI kit's widgets. The kit cannot be had here; each widget is one engine object
// under its container's object, keeps what it would show, and the host clicks it through Click.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom
{
    public class UiWidget
    {
        internal UiWidget(string name, GameObject parent)
        {
            Object = new GameObject(name);
            // UI objects carry a rect transform in the engine.
            Object.AddComponent<RectTransform>();
            if (parent != null) Object.transform.SetParent(parent.transform);
        }

        public GameObject Object { get; }
        public string Label { get; protected set; } = "";
        public bool IsInteractable { get; protected set; } = true;

        internal LayoutElement Layout()
            => Object.GetComponent<LayoutElement>() ?? Object.AddComponent<LayoutElement>();
    }

    public class UiContainer : UiWidget
    {
        private readonly List<UiWidget> _children = new List<UiWidget>();

        internal UiContainer(string name, GameObject parent) : base(name, parent) { }

        // Depth-first, so a row's widgets come right after the row, as they are shown.
        public IReadOnlyList<UiWidget> Widgets
        {
            get
            {
                var all = new List<UiWidget>();
                foreach (var child in _children)
                {
                    all.Add(child);
                    if (child is UiContainer inner) all.AddRange(inner.Widgets);
                }
                return all;
            }
        }

        public T? Find<T>(string text) where T : UiWidget
        {
            foreach (var widget in Widgets)
                if (widget is T found && found.Label == text) return found;
            return null;
        }

        // Nothing is laid out here, so spacing has nowhere to go.
        public UiContainer Spacing(int spacing) => this;

        public UiContainer Height(int height)
        {
            Layout().preferredHeight = height;
            return this;
        }

        public UiText Text(string text) => Add(new UiText("Text", Object, text));
        public UiText Paragraph(string text) => Add(new UiText("Paragraph", Object, text));
        public UiButton Button(string label, Action click) => Add(new UiButton(Object, label, click));
        public UiToggle Toggle(string label, bool value, Action<bool> changed) => Add(new UiToggle(Object, label, value, changed));
        public UiImage Image(Texture2D? texture) => Add(new UiImage(Object, texture));

        // A separator is a bare widget as tall as its line.
        public UiContainer Separator(int thickness)
        {
            Add(new UiWidget("Separator", Object)).Layout().preferredHeight = thickness;
            return this;
        }

        public UiContainer Row(Action<UiContainer> build)
        {
            var row = Add(new UiContainer("Row", Object));
            build(row);
            return row;
        }

        private T Add<T>(T widget) where T : UiWidget
        {
            _children.Add(widget);
            return widget;
        }
    }

    public sealed class UiText : UiWidget
    {
        internal UiText(string name, GameObject parent, string text) : base(name, parent) => Value = text;

        // The label is what is shown, so it follows the text.
        public string Value
        {
            get => Label;
            set => Label = value;
        }

        public Color Colour { get; private set; } = new Color(1f, 1f, 1f);

        public UiText Color(Color colour)
        {
            Colour = colour;
            return this;
        }

        public UiText FillWidth()
        {
            Layout().flexibleWidth = 1;
            return this;
        }

        public UiText FixedW(int width)
        {
            Layout().preferredWidth = width;
            return this;
        }
    }

    public sealed class UiButton : UiWidget
    {
        private readonly Action _click;

        internal UiButton(GameObject parent, string label, Action click) : base("Button", parent)
        {
            Label = label;
            _click = click;
        }

        public UiButton FixedW(int width)
        {
            Layout().preferredWidth = width;
            return this;
        }

        public UiButton Interactable(bool on)
        {
            IsInteractable = on;
            return this;
        }

        // The host's click; a greyed-out button ignores it, as on screen.
        public void Click()
        {
            if (IsInteractable) _click();
        }
    }

    public sealed class UiToggle : UiWidget
    {
        private readonly Action<bool> _changed;

        internal UiToggle(GameObject parent, string label, bool value, Action<bool> changed) : base("Toggle", parent)
        {
            Label = label;
            Value = value;
            _changed = changed;
        }

        public bool Value { get; private set; }

        // For the caller to show a value it already knows, so no callback.
        public UiToggle Set(bool value)
        {
            Value = value;
            return this;
        }

        public UiToggle Interactable(bool on)
        {
            IsInteractable = on;
            return this;
        }

        // The host's click: the value flips first, so the callback sees the new one.
        public void Click()
        {
            if (!IsInteractable) return;
            Value = !Value;
            _changed(Value);
        }
    }

    public sealed class UiImage : UiWidget
    {
        internal UiImage(GameObject parent, Texture2D? texture) : base("Image", parent)
        {
            Object.AddComponent<LayoutElement>();
            // Callers hang their icon objects under this child, over the picture.
            var icons = new GameObject("Icons");
            icons.AddComponent<RectTransform>();
            icons.transform.SetParent(Object.transform);
            Texture = texture;
        }

        public Transform Root => Object.transform;
        public Texture2D? Texture { get; private set; }

        public UiImage SetTexture(Texture2D? texture)
        {
            Texture = texture;
            return this;
        }
    }
}
