using System.Linq;
using System.Reflection;
using MineRex.Activities;
using MineRex.Networking;
using MineRex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.Host
{
    /// <summary>
    /// The menu and the in-world windows. "MainMenu": MainMenuView on the legacy form its fields
    /// name (under a Canvas with the title), which adds the menu screen itself, the Steam lobby
    /// panel, the settings window and the invite toast. "WorldNew": the settings window, the pause
    /// menu with the chat view beside it, the controls help with the F3 toggle, the onboarding
    /// hints, the phone, and the house of games by the test activity, listing every runner the
    /// world holds. The settings window's object also keeps the UI font on (UiFontSkin).
    /// </summary>
    public static partial class Scenes
    {
        /// <summary>Where the house of games stands: beside the test activity at (12, 0, 0).</summary>
        public static readonly Vector3 ActivityHousePosition = new(7f, 1f, -3f);

        static partial void Menu()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            FormLabel("Title", canvas.transform);
            var form = new GameObject("MainMenuForm", typeof(RectTransform));
            form.transform.SetParent(canvas.transform, false);
            form.AddComponent<Image>();
            form.AddComponent<VerticalLayoutGroup>();
            FormLabel("NameLabel", form.transform);
            TMP_InputField name = FormField("NameInput", form.transform);
            FormLabel("AddressLabel", form.transform);
            TMP_InputField address = FormField("AddressInput", form.transform);
            Button host = FormButton("HostButton", form.transform);
            Button join = FormButton("JoinButton", form.transform);

            var view = form.AddComponent<MainMenuView>();
            Serialize(view, "_nameInput", name);
            Serialize(view, "_addressInput", address);
            Serialize(view, "_hostButton", host);
            Serialize(view, "_joinButton", join);
            Serialize(view, "_statusText", FormLabel("Status", form.transform));
            // The same NetworkConfig asset the Bootstrap scene's NetworkRoot holds.
            var root = Object.FindAnyObjectByType<NetworkRoot>();
            if (root != null) Serialize(view, "_config", typeof(NetworkRoot).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(root));

            Serialize(new GameObject("LobbyMenuPanel").AddComponent<LobbyMenuPanel>(), "_menu", view);
            UiSettingsWindow();
            new GameObject("InviteToast").AddComponent<InviteToast>();
        }

        static partial void WorldUi()
        {
            SettingsWindow settings = UiSettingsWindow();
            var ui = new GameObject("WorldUi");
            ui.AddComponent<PauseMenu>().Init(settings);
            ui.AddComponent<ChatView>();
            ui.AddComponent<ControlsHelp>();
            ui.AddComponent<DebugPanelsToggle>();
            ui.AddComponent<OnboardingHints>();
            ui.AddComponent<MobilePhone>();

            var house = new GameObject("GamesHouse");
            house.transform.position = ActivityHousePosition;
            house.AddComponent<BoxCollider>().size = new Vector3(1.2f, 2f, 1.2f);
            // Every runner this scene holds, in the order the scene built them.
            house.AddComponent<ActivityHouseMenu>().Configure(Object.FindObjectsByType<ActivityRunner>(FindObjectsSortMode.InstanceID)
                .Where(runner => runner.gameObject.scene == house.scene).ToArray());
        }

        static SettingsWindow UiSettingsWindow()
        {
            var go = new GameObject("SettingsWindow");
            go.AddComponent<UiFontSkin>();
            return go.AddComponent<SettingsWindow>();
        }

        static TextMeshProUGUI FormLabel(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        static TMP_InputField FormField(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var field = go.AddComponent<TMP_InputField>();
            field.targetGraphic = go.AddComponent<Image>();
            field.textComponent = FormLabel("Text", go.transform);
            return field;
        }

        static Button FormButton(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.AddComponent<Image>();
            FormLabel("Text", go.transform);
            return button;
        }
    }
}
