// Stand-in for Assembly-CSharp (Sons.Loading): only the members Dortelio calls; plain fields, and the title and options menu scenes' objects made as they load; no game logic.
#nullable disable
namespace Sons
{
    public partial class Loading : global::Il2CppSystem.Object
    {
        public Loading(nint pointer) : base(pointer) { }
        public Loading() : base(global::System.IntPtr.Zero) { }
        public partial class SonsSceneManager : global::Il2CppSystem.Object
        {
            public SonsSceneManager(nint pointer) : base(pointer) { }
            public SonsSceneManager() : base(global::System.IntPtr.Zero) { }
            public static string OptionsMenuSceneName { get; set; } = "SonsOptionsMenu";

            /// <summary>
            /// The game's scene files: as the title or options menu scene loads, the game's objects it holds that
            /// Dortelio looks up come to exist, with their names and components, blank (no art, no layout).
            /// </summary>
            public static void LoadContent(global::UnityEngine.SceneManagement.Scene scene)
            {
                if (scene.name == "SonsTitleScene")
                {
                    Make(scene, null, "MenuButtons/SinglePlayerButton").AddComponent<global::UnityEngine.UI.Button>();
                    var dialogs = Make(scene, null, "ModalDialogManager").AddComponent<global::Sons.Gui.ModalDialogManager>();
                    var gui = Make(scene, dialogs.gameObject, "DynamicModalDialogGui").AddComponent<global::Sons.Gui.DynamicModalDialogGui>();
                    gui.gameObject.AddComponent<global::UnityEngine.RectTransform>();
                    gui.gameObject.AddComponent<global::UnityEngine.Canvas>();
                    gui.TitleTextString = Make(scene, gui.gameObject, "Panel/Title");
                    gui.BackTextString = Make(scene, gui.gameObject, "Panel/BackText");
                    gui.Option1TextString = Make(scene, gui.gameObject, "Panel/Option1Text");
                    gui.Option2TextString = Make(scene, gui.gameObject, "Panel/Option2Text");
                    gui.Option3TextString = Make(scene, gui.gameObject, "Panel/Option3Text");
                    foreach (var text in new[] { gui.TitleTextString, gui.BackTextString, gui.Option1TextString, gui.Option2TextString, gui.Option3TextString })
                        text.AddComponent<global::Sons.Gui.LinkTextGui>();
                    gui.Option1Button = Make(scene, gui.gameObject, "Panel/ButtonsLayout/Option1Button").AddComponent<global::UnityEngine.UI.Button>();
                    gui.Option2Button = Make(scene, gui.gameObject, "Panel/ButtonsLayout/Option2Button").AddComponent<global::UnityEngine.UI.Button>();
                    gui.Option3Button = Make(scene, gui.gameObject, "Panel/ButtonsLayout/Option3Button").AddComponent<global::UnityEngine.UI.Button>();
                    dialogs.GameStartingDialog = new global::Sons.Gui.ModalDialog { _gui = gui };
                    gui.ContentTextString = Make(scene, gui.gameObject, "Panel/Content");
                    gui.ContentTextString.AddComponent<global::TMPro.TextMeshProUGUI>();
                    gui.InputField = Make(scene, gui.gameObject, "Panel/InputField");
                    gui.InputField.AddComponent<global::UnityEngine.UI.HorizontalLayoutGroup>();
                    Make(scene, gui.InputField, "Label").AddComponent<global::TMPro.TextMeshProUGUI>();
                    var input = Make(scene, gui.InputField, "InputPanel/InputField").AddComponent<global::TMPro.TMP_InputField>();
                    input.placeholder = Make(scene, input.gameObject, "Placeholder").AddComponent<global::TMPro.TextMeshProUGUI>();
                    gui.BackButton = Make(scene, gui.gameObject, "Panel/ButtonsLayout/BackButton").AddComponent<global::UnityEngine.UI.Button>();
                    Make(scene, gui.BackButton.gameObject, "ContentPanel/TextBase").AddComponent<global::TMPro.TextMeshProUGUI>();
                }
                if (scene.name != OptionsMenuSceneName) return;
                var options = Make(scene, null, "OptionsPanel").AddComponent<global::Sons.Gui.Options.OptionsGuiManager>();
                options._optionGroups = new();
                foreach (var group in new[] { "DisplayPanel", "GameplayPanel", "ControlsPanel" })
                    options._optionGroups.Add(Make(scene, options.gameObject, group).AddComponent<global::Sons.Gui.Options.OptionsGuiGroup>());
                var frameRate = Make(scene, options.gameObject, "DisplayPanel/TargetFrameRate").AddComponent<global::TargetFrameRateOptionGui>();
                frameRate._optionGuiRoot = frameRate.gameObject;
                Make(scene, frameRate.gameObject, "LabelPanel/Label").AddComponent<global::TMPro.TextMeshProUGUI>();
                var fullscreen = Make(scene, options.gameObject, "DisplayPanel/Fullscreen").AddComponent<global::FullscreenOptionGui>();
                fullscreen._optionGuiRoot = fullscreen.gameObject;
                Make(scene, fullscreen.gameObject, "LabelPanel/Label").AddComponent<global::TMPro.TextMeshProUGUI>();
                Make(scene, fullscreen.gameObject, "DropdownPanel/Dropdown").AddComponent<global::SonsDropdown>();
                var section = Make(scene, options.gameObject, "GameplayPanel/ScrollPanel/Viewport/Content/GameplaySection/Panel");
                Make(scene, section, "LabelPanel/ScreenLabel").AddComponent<global::TMPro.TextMeshProUGUI>();
                var fov = Make(scene, section, "Options/FovOffset").AddComponent<global::Sons.UiElements.FovOffsetOptionGui>();
                fov._optionGuiRoot = fov.gameObject;
                var rebinding = Make(scene, options.gameObject, "ControlsPanel/Rebinding").AddComponent<global::RebindingInputOptionGui>();
                Make(scene, rebinding.gameObject, "InputSelectionPanel/Panel/InputButton01").AddComponent<global::UnityEngine.UI.Button>();
            }

            /// <summary>The object at path under parent (or a root of the scene), each missing part made.</summary>
            private static global::UnityEngine.GameObject Make(global::UnityEngine.SceneManagement.Scene scene, global::UnityEngine.GameObject parent, string path)
            {
                var transform = parent ? parent.transform : null;
                foreach (var name in path.Split('/'))
                {
                    var next = transform ? transform.Find(name) : null;
                    if (!next)
                    {
                        next = new global::UnityEngine.GameObject(name).transform;
                        if (transform) next.SetParent(transform, false);
                        else global::UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(next.gameObject, scene);
                    }
                    transform = next;
                }
                return transform.gameObject;
            }
        }
    }
}
