// Stand-in for the game: its build interface, tool-tips, building information panels and skin
// registry. The game cannot be had here; these do its part in plain code. Methods that plug-ins
// patch are kept from inlining so that patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public enum Civilization { Europe, MiddleEast, Viking, Ancient, Maya }

    public class SkinRegistry : MonoBehaviour
    {
        public List<BuildingVisual> markets = new List<BuildingVisual>();
    }

    public class StructuredText : Il2CppSystem.Object
    {
        private readonly Il2CppSystem.FormattableString _text;
        public StructuredText(Il2CppSystem.FormattableString text) => _text = text;
        public override string ToString() => _text.ToString();
    }

    public class HasToolTip : MonoBehaviour
    {
        public StructuredText text;
    }

    public class ButtonIcon : MonoBehaviour
    {
        public Sprite Icon { get; set; }
        public Il2CppSystem.Action onClick;
        public BuildingType type;
        public bool unlocked = true;
        // A click leaves the button selected, as the event system does.
        public void Click()
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
            onClick?.Invoke();
        }
    }

    public class SpecializedPanel : MonoBehaviour
    {
        public RectTransform rectTransform;
    }

    // Shows the panel of the selected building's type; the others stay hidden.
    public class BuildingInformation : MonoBehaviour
    {
        private readonly Dictionary<BuildingType, SpecializedPanel> _panels = new Dictionary<BuildingType, SpecializedPanel>();
        private SpecializedPanel _shown;

        public void AddSpecializedPanel(BuildingType type, SpecializedPanel panel)
        {
            panel.gameObject.SetActive(false);
            panel.transform.SetParent(transform, false);
            _panels[type] = panel;
        }

        public void Show(Building building)
        {
            Hide();
            if (_panels.TryGetValue(building.type, out var panel) && panel != null)
            {
                _shown = panel;
                panel.gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            if (_shown != null) _shown.gameObject.SetActive(false);
            _shown = null;
        }
    }

    public class BuildInterface : MonoBehaviour
    {
        public Il2CppReferenceArray<BuildingType> buildableBuildingTypes;
        public BuildingInformation buildingInformation;
        public Component researchButton;
        public BuildData data;
        public List<ButtonIcon> buttons = new List<ButtonIcon>();

        // The build menu of an island: a button per building type, the building information
        // and the research button.
        public static BuildInterface Create(BuildData data)
        {
            var go = new GameObject("BuildInterface");
            go.AddComponent<UnityEngine.EventSystems.EventSystem>();
            var build = go.AddComponent<BuildInterface>();
            build.data = data;
            build.buildableBuildingTypes = new Il2CppReferenceArray<BuildingType>(GameData.Types.Types.Length);
            for (int i = 0; i < GameData.Types.Types.Length; i++) build.buildableBuildingTypes[i] = GameData.Types.Types[i];
            var info = new GameObject("BuildingInformation");
            info.transform.SetParent(go.transform, false);
            build.buildingInformation = info.AddComponent<BuildingInformation>();
            var research = new GameObject("ResearchButton");
            research.transform.SetParent(go.transform, false);
            var button = research.AddComponent<ButtonIcon>();
            button.Icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            button.Icon.name = "research";
            button.onClick = new Il2CppSystem.Action(() => GameState.Log.LogInfo("the research window opens"));
            research.AddComponent<HasToolTip>().text = new StructuredText(
                Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create("Research", new Il2CppReferenceArray<Il2CppSystem.Object>(0)));
            build.researchButton = button;
            build.InitBuildingButtons();
            return build;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitBuildingButtons()
        {
            foreach (var old in buttons) Object.Destroy(old.gameObject);
            buttons.Clear();
            foreach (var type in buildableBuildingTypes)
            {
                var go = new GameObject("Build " + type.name);
                go.transform.SetParent(transform, false);
                var button = go.AddComponent<ButtonIcon>();
                button.type = type;
                buttons.Add(button);
            }
            RefreshButtons();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshButtons()
        {
            foreach (var button in buttons) button.unlocked = data.Unlocked(button.type);
        }

        public void Select(Building building) => buildingInformation.Show(building);
        public void Deselect() => buildingInformation.Hide();
    }
}
