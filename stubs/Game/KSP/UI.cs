// Stand-in for the game's UI pieces the mod touches: the application launcher (toolbar) and its
// buttons, the UI master controller, the part action controller and the localizer.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        internal ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        public bool IsOn { get; private set; }
        public bool IsEnabled { get; private set; } = true;
        public void SetTrue(bool makeCall = true) { if (IsOn) return; IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { if (!IsOn) return; IsOn = false; if (makeCall) onFalse?.Invoke(); }
        public void Enable(bool makeCall = true) { IsEnabled = true; if (makeCall) onEnable?.Invoke(); }
        public void Disable(bool makeCall = true) { IsEnabled = false; if (makeCall) onDisable?.Invoke(); }
    }

    // The toolbar: created with each scene that has one, then Ready.
    public class ApplicationLauncher : MonoBehaviour
    {
        [System.Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) { Instance = null; Ready = false; } }
        internal void MakeReady() { Ready = true; GameEvents.onGUIApplicationLauncherReady.Fire(); }
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, onHover = onHover, onHoverOut = onHoverOut, onEnable = onEnable, onDisable = onDisable, scenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);
        internal IEnumerable<ApplicationLauncherButton> Visible => buttons.Where(b => (b.scenes & Current) != 0);
        static AppScenes Current =>
            HighLogic.LoadedScene == GameScenes.SPACECENTER ? AppScenes.SPACECENTER : HighLogic.LoadedScene == GameScenes.FLIGHT ? AppScenes.FLIGHT :
            HighLogic.LoadedSceneIsEditor ? (EditorDriver.editorFacility == EditorFacility.VAB ? AppScenes.VAB : AppScenes.SPH) : AppScenes.NEVER;
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; internal set; }
        public bool IsUIShowing = true;
        public Canvas mainCanvas, appCanvas, tooltipCanvas;
        public Object CurrentTooltip;
        void Awake()
        {
            Instance = this;
            mainCanvas = MakeCanvas("MainCanvas"); appCanvas = MakeCanvas("AppCanvas"); tooltipCanvas = MakeCanvas("TooltipCanvas");
        }
        Canvas MakeCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster));
            go.transform.SetParent(transform, false);
            return go.GetComponent<Canvas>();
        }
        /// <summary>
        /// Only the reference is cleared here, while the game also destroys the tooltip object
        /// itself.
        /// </summary>
        public void DestroyCurrentTooltip() { CurrentTooltip = null; }
    }
}

public class UIPartActionController : MonoBehaviour
{
    public static UIPartActionController Instance { get; internal set; }
    void Awake() { Instance = this; }
    /// <summary>
    /// The body is empty, so nothing is deselected and no part action window closes, unlike the
    /// game's controller, which closes the open windows.
    /// </summary>
    public void Deselect(bool allowDeselectOfPinned) { }
}

namespace KSP.Localization
{
    /// <summary>
    /// The class has no members here, unlike the game's Localizer, which offers Format to look up
    /// localization tags.
    /// </summary>
    public static class Localizer { }
}
