using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Activities.Shamans;
using MineRex.Core;
using MineRex.Data;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// "Шаманы" in the hosted world: the office the players walk into, the call played at the aal
    /// by the host (keys, looks, buttons) and simulated players (their requests).
    /// </summary>
    public abstract class ShamanTest : AvatarTest
    {
        /// <summary>The aal's centre, where the host's scene table puts it.</summary>
        protected static readonly Vector3 Aal = new(-130f, 0f, -135f);

        protected static ActivityRunner Runner => ActivityRunner.All.Single(r => r.ActivityId == ShamanActivity.ActivityId);
        protected static ShamanActivity Game => Runner.GetComponent<ShamanActivity>();
        protected static ShamanHud Hud => Object.FindAnyObjectByType<ShamanHud>();

        protected static void As(NetworkConnection client, System.Action request)
        {
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>Walks a player to a point in steps, as the position updates of a walking player come.</summary>
        protected static void WalkTo(NetworkPlayer player, Vector3 to)
        {
            Vector3 from = player.transform.position;
            for (int i = 1; i <= 10; i++)
            {
                player.transform.position = Vector3.Lerp(from, to, i / 10f);
                Frames(1);
            }
        }

        /// <summary>Walks up to something, looks at it and presses E.</summary>
        protected static void Use(NetworkPlayer player, string thing)
        {
            Vector3 at = Find(thing).transform.position;
            Vector3 away = player.transform.position - at;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -Vector3.forward;
            WalkTo(player, new Vector3(at.x, 0.9f, at.z) + away * 1.2f);
            LookAt(player, at);
            Press(Key.E);
        }

        /// <summary>The host walks in through the office door; the guests ask the room in.</summary>
        protected static void IntoTheOffice(NetworkPlayer host, params NetworkConnection[] guests)
        {
            PlaceAt(host, new Vector3(-120f, 0.9f, -99f));
            Use(host, "ShamanOfficeDoor");
            foreach (NetworkConnection guest in guests) As(guest, Runner.GetComponent<ActivityRoom>().RequestEnter);
            Frames(40, 0.05f);
        }

        /// <summary>Everyone in the office is ready (the host by the button); the countdown takes them to the location.</summary>
        protected static void Go(NetworkPlayer host, params NetworkConnection[] guests)
        {
            Use(host, "ShamanReadyButton");
            foreach (NetworkConnection guest in guests) As(guest, Runner.RequestToggleReady);
            Seconds(6f);
            Assert.Equal(ActivityState.Running, Runner.State);
        }

        protected static string[] Clips() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Where(s => s.clip != null).Select(s => s.clip.name).ToArray();
    }

    public class ShamanJobTests : ShamanTest
    {
        [Fact]
        public void TheOfficeBoardShowsTheCallsAndTheHostsButtonsPickTheCaseAndTheLocation()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection guest);
            IntoTheOffice(host, guest);
            var board = Find("ShamanOfficeBoard").GetComponent<TextMeshPro>();
            Frames(20);
            Assert.Contains("» <b>Аал</b>", board.text);
            Assert.Contains("Дело: Неспокойная юрта (1 из 2)", board.text);
            Assert.Contains("Зимняя тайга — скоро", board.text);
            Assert.Contains("Гость — <color=#888888>не готов</color>", board.text);
            var caseButton = Find("ShamanCaseButton").GetComponent<ShamanCaseButton>();
            Assert.Equal("Другое дело (сейчас: Неспокойная юрта)", caseButton.Prompt);

            // Only the host picks: a guest's request changes nothing.
            As(guest, Game.RequestNextCase);
            Frames(2);
            Assert.Equal("restless-yurt", Game.ChosenCaseId);

            Use(host, "ShamanCaseButton");
            Frames(20);
            Assert.Equal("cold-corner", Game.ChosenCaseId);
            Assert.Contains("Дело: Холодный угол (2 из 2)", board.text);

            Use(host, "ShamanLocationButton");
            Frames(20);
            Assert.Equal("city-flat", Game.ChosenCaseId);
            Assert.Equal("ShamanLocation_kyzyl-house", Game.ArenaScene);
            Assert.Contains("» <b>Дом в Кызыле</b>", board.text);
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_kyzyl-house").isLoaded);
            Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_aal").IsValid());
            Assert.Equal("Другая локация (сейчас: Дом в Кызыле)", Find("ShamanLocationButton").GetComponent<ShamanCaseButton>().Prompt);

            Use(host, "ShamanLocationButton");
            Frames(20);
            Assert.Equal("restless-yurt", Game.ChosenCaseId);
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_aal").isLoaded);
        }

        [Fact]
        public void TheRiteIsFoundByEvidenceTheJournalNamesTheSpiritAndItsRiteSolvesTheCase()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection guest);
            IntoTheOffice(host, guest);
            Use(host, "ShamanCaseButton");
            Go(host, guest);
            Assert.Equal("cold-corner", Game.CaseId);
            Assert.InRange(Vector3.Distance(host.transform.position, Aal + new Vector3(0f, 0.9f, -14f)), 0f, 1.5f);
            Assert.True(Hud.IsCurtainShown || Hud.IsIntroShown);
            Assert.Contains("Сейчас: обойдите участок с приборами и найдите улики", Hud.JournalText);

            // The mirror shows a reflection at the lair; standing there shows its cold.
            Use(host, "Mirror");
            Assert.Equal("Mirror", Part<PropGrabber>(host).Held.name);
            foreach (Transform anchor in Game.EvidenceAnchors)
            {
                WalkTo(host, anchor.position + new Vector3(0.5f, 0.9f, -0.5f));
                Frames(20);
            }
            Assert.Single(Game.Found);
            string journal = Hud.JournalText;
            string spirit = journal.Contains("это Сквозняк") ? "draft" : "jealous";
            Assert.Contains(spirit == "draft" ? "это Сквозняк; шаг обряда 1 из 2" : "это Ревнивица; шаг обряда 1 из 2", journal);

            Press(Key.J);
            Assert.True(Hud.IsJournalOpen);
            Assert.Contains("Улики", Hud.JournalWindowText);
            Assert.Contains(spirit == "draft" ? "• холод" : "• отражение", Hud.JournalWindowText);
            Press(Key.Escape);
            Assert.False(Hud.IsJournalOpen);

            // The mirror goes in the pocket (slot 1) and the hand takes the rite's tool.
            Press(Key.Digit2);
            Frames(5);
            Assert.Null(Part<PropGrabber>(host).Held);
            Vector3 hearth = Aal + new Vector3(0f, 0f, 4f);
            if (spirit == "draft")
            {
                Use(host, "Incense");
                for (int degrees = 0; degrees <= 420; degrees += 30)
                {
                    float a = degrees * Mathf.Deg2Rad;
                    WalkTo(host, hearth + new Vector3(Mathf.Cos(a) * 2f, 0.9f, Mathf.Sin(a) * 2f));
                }
                Frames(10);
                Assert.Equal(1, Game.RiteStep);
            }
            else
            {
                Use(host, "Bell");
                Use(host, "BellButton");
                Frames(2);
                Assert.Contains("Shaman_2", Clips());
                Press(Key.E);
                Frames(2);
                Assert.Equal(1, Game.RiteStep);
            }
            Assert.Contains("Верно — дух успокаивается", Hud.ToastText);

            Use(host, "SilenceButton");
            Seconds(6f);
            Assert.Equal(ShamanActivity.OutcomeSolved, Game.Outcome);
            Frames(2);
            Assert.Equal(ActivityState.Results, Runner.State);
            Assert.Equal(ActivityStopReason.Finished, Runner.LastStopReason);
            Assert.Equal(100f + Mathf.Round(100f - Game.Anger), Runner.Ranking.First(e => e.ClientId == 0).Score);
            Assert.Contains("Дело раскрыто", Hud.JournalText);
            Assert.Contains(spirit == "draft" ? "Дух: Сквозняк" : "Дух: Ревнивица", Hud.JournalText);
        }
    }
}
