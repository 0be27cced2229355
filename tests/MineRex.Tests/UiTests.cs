using System;
using System.IO;
using System.Linq;
using FishNet.Managing;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Networking;
using MineRex.Player;
using MineRex.UI;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace MineRex.Tests
{
    /// <summary>The menu and the in-world windows as the host's scenes join them, driven by clicks, typing and keys.</summary>
    public abstract class UiTest : AvatarTest
    {
        /// <summary>The one live, active button of that name (under a window when given).</summary>
        protected static Button ButtonNamed(string name, string under = null) => Named<Button>(name, under);

        protected static T Named<T>(string name, string under = null) where T : Component
            => Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Single(c => c.name == name && (under == null || c.transform.IsChildOf(GameObject.Find(under).transform)));

        /// <summary>Clicks a button as the pointer does (an inactive or disabled one ignores it) and lets a frame run.</summary>
        protected static void Click(string name, string under = null)
        {
            ButtonNamed(name, under).OnPointerClick(new PointerEventData(EventSystem.current));
            Frames(1);
        }

        /// <summary>Selects a text field and types into it.</summary>
        protected static void Type(TMP_InputField field, string text)
        {
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = text;
            EventSystem.current.SetSelectedGameObject(null);
            Frames(1);
        }

        protected static MainMenuView Menu => Object.FindAnyObjectByType<MainMenuView>();

        /// <summary>The texts of the active labels under a window's root object, joined, to read what it shows.</summary>
        protected static string Shown(string root)
            => string.Join(" | ", GameObject.Find(root).GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    public class MainMenuJobTests : UiTest
    {
        [Fact]
        public void TheMenuShowsItsSectionsAndSoloHostsWithTheTidiedNameAndLoadsTheWorld()
        {
            BootToMenu();
            var screen = Object.FindAnyObjectByType<MainMenuScreen>();
            Assert.True(screen.IsBuilt);
            // Steam is online, so the friends section opens first with a lobby made for it.
            Assert.Equal(MainMenuScreen.Section.Friends, screen.Current);
            Frames(2);
            Assert.Contains(Loc.T("lobby.members", 1), Shown("MainMenuScreen"));
            Click("PlayIp");
            Assert.Equal(MainMenuScreen.Section.Direct, screen.Current);
            Assert.Contains(Loc.T("menu.direct_hint"), Shown("MainMenuScreen"));

            Type(Named<TMP_InputField>("NameInput", "MainMenuScreen"), "  Вася \t Пупкин  ");
            Click("PlaySolo");
            Frames(4);

            Assert.Equal(NetworkMode.Host, Network.Mode);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            Assert.True(NetworkPlayer.TryFind(0, out NetworkPlayer player));
            Assert.True(player.IsLocal);
            Assert.Equal("Вася Пупкин", player.PlayerName);
            Assert.Equal(LastSessionRole.Host, LastSessionStore.Current.Role);
        }
    }
}
