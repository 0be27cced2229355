/*
 * Exercises the shaman activity at two levels. ShamanTest gives hosted-world helpers that walk the
 * host avatar in ten-frame steps, aim, press keys and run guest requests as a given connection.
 * ShamanJobTests chains these from the office door through the ready countdown into a running
 * call, then checks the board, HUD, rites, pockets, vote and horror hunt. The remaining classes
 * call the rule types directly with hand-picked numbers whose expected results pin each rule: pack
 * parsing and validation, case layout, rite tracking, spirit mood, horror timings, perception,
 * hiding, sanity, case choice, voting and the synthesised sounds.
 */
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
using MineRex.UiKit;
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

        /// <summary>
        /// Single throws unless exactly one registered runner carries the shaman activity id, so a
        /// scene with no shaman runner or with two fails every test at its first use.
        /// </summary>
        protected static ActivityRunner Runner => ActivityRunner.All.Single(r => r.ActivityId == ShamanActivity.ActivityId);
        protected static ShamanActivity Game => Runner.GetComponent<ShamanActivity>();
        /// <summary>
        /// Finds any one ShamanHud in the loaded scenes; the tests read it right after steps that
        /// should have refreshed it.
        /// </summary>
        protected static ShamanHud Hud => Object.FindAnyObjectByType<ShamanHud>();

        /// <summary>
        /// Runs a request as if the given client had sent it, so server-side checks that look at
        /// the caller (host only, in reach, possessed) see that guest.
        /// </summary>
        protected static void As(NetworkConnection client, System.Action request)
        {
            // The using statement disposes the SpeakFor scope even when the request throws, so the
            // next call runs as the host again.
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>Walks a player to a point in steps, as the position updates of a walking player come.</summary>
        protected static void WalkTo(NetworkPlayer player, Vector3 to)
        {
            // The start is captured once, so every step interpolates along the same straight line
            // even though the loop moves the player.
            Vector3 from = player.transform.position;
            // Ten steps from 1 to 10 make the last Lerp land exactly on the target. For example,
            // walking from x 0 to x 10 visits 1, 2 … 10, one frame each, so code that samples
            // position per frame sees a walk and not a teleport.
            for (int i = 1; i <= 10; i++)
            {
                player.transform.position = Vector3.Lerp(from, to, i / 10f);
                Frames(1);
            }
        }

        /// <summary>Walks up to something, looks at it and presses E.</summary>
        protected static void Use(NetworkPlayer player, string thing)
        {
            // Only the thing's position is used; its rotation and size play no part in where the
            // player stands.
            Vector3 at = Find(thing).transform.position;
            Vector3 away = player.transform.position - at;
            // Flattening the offset keeps the approach on the ground plane when the thing sits
            // higher or lower than the player.
            away.y = 0f;
            // When the player already stands within 0.1 units of the thing (squared 0.01), there
            // is no direction to back away along, so the player is put on the thing's negative z
            // side.
            away = away.sqrMagnitude > 0.01f ? away.normalized : -Vector3.forward;
            // Stops 1.2 units short of the thing at standing height 0.9, the height every helper
            // here puts players at.
            WalkTo(player, new Vector3(at.x, 0.9f, at.z) + away * 1.2f);
            LookAt(player, at);
            // E is pressed only after the walk and the look, so whatever the interaction reads
            // (aim, reach) sees the final pose.
            Press(Key.E);
        }

        /// <summary>Stands behind a thing on its line to a point, looks at it and pushes it (the right button); it comes to rest.</summary>
        protected static void PushToward(NetworkPlayer player, string thing, Vector3 to)
        {
            // along points from the thing toward the goal; flattening it keeps the push
            // horizontal.
            Vector3 at = Find(thing).transform.position, along = to - at;
            along.y = 0f;
            // Standing one unit behind the thing on the far side from the goal makes the
            // right-click push head toward the goal.
            WalkTo(player, new Vector3(at.x, 0.9f, at.z) - along.normalized);
            LookAt(player, at);
            Click(Mouse.current.rightButton);
            // Waits a second and a half after the click so the pushed body has settled before the
            // next push or assertion.
            Seconds(1.5f);
        }

        /// <summary>The host walks in through the office door; the guests ask the room in.</summary>
        protected static void IntoTheOffice(NetworkPlayer host, params NetworkConnection[] guests)
        {
            // The host starts at a fixed point by the office and then uses the door, rather than
            // being placed inside.
            PlaceAt(host, new Vector3(-120f, 0.9f, -99f));
            Use(host, "ShamanOfficeDoor");
            // Guests ask to enter through the runner's ActivityRoom while running as their own
            // connection; the host went in through the door instead.
            foreach (NetworkConnection guest in guests) As(guest, Runner.GetComponent<ActivityRoom>().RequestEnter);
            // Gives the room time to move the guests before Arrive tells the harness they landed.
            Frames(40, 0.05f);
            foreach (NetworkConnection guest in guests) Arrive(guest);
            Frames(10, 0.05f);
        }

        /// <summary>Everyone in the office is ready (the host by the button); the countdown takes them to the location.</summary>
        protected static void Go(NetworkPlayer host, params NetworkConnection[] guests)
        {
            // The host readies with the in-world button, while guests toggle ready by request; the
            // runner starts the countdown once everyone is ready.
            Use(host, "ShamanReadyButton");
            foreach (NetworkConnection guest in guests) As(guest, Runner.RequestToggleReady);
            // Six seconds span the countdown and the trip to the location; the tests that follow
            // rely on being there already.
            Seconds(6f);
            // Guests are moved again on the location change, so each must arrive a second time.
            foreach (NetworkConnection guest in guests) Arrive(guest);
            Frames(2);
            // Every scenario built on Go starts from a running call; failing here means the
            // countdown did not finish.
            Assert.Equal(ActivityState.Running, Runner.State);
        }

        /// <summary>
        /// Lists the clips assigned to every AudioSource, whether playing or not, so a sound counts
        /// as heard once its clip is on some source; sounds are found by the names ShamanSounds
        /// gives them.
        /// </summary>
        protected static string[] Clips() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .Where(s => s.clip != null).Select(s => s.clip.name).ToArray();
    }

    /// <summary>
    /// End-to-end scenarios in the hosted world: each starts a host, sometimes guests, goes through
    /// the office and drives the call with keys, looks and requests.
    /// </summary>
    public class ShamanJobTests : ShamanTest
    {
        [Fact]
        public void TheOfficeBoardShowsTheCallsAndTheHostsButtonsPickTheCaseAndTheLocation()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection guest);
            IntoTheOffice(host, guest);
            // The board is a TextMeshPro in the office, so the checks below match rich-text tags
            // such as b and color as well as the words.
            var board = Find("ShamanOfficeBoard").GetComponent<TextMeshPro>();
            Frames(20);
            // The chevron marks the currently chosen location on the board.
            Assert.Contains("» <b>Аал</b>", board.text);
            // The case line shows the case's place among the cases of its location, here the first
            // of two.
            Assert.Contains("Дело: Неспокойная юрта (1 из 2)", board.text);
            Assert.Contains("Зимняя тайга — скоро", board.text);
            Assert.Contains("Гость — <color=#888888>не готов</color>", board.text);
            var caseButton = Find("ShamanCaseButton").GetComponent<ShamanCaseButton>();
            // The case button's prompt names the current case, so it changes whenever the choice
            // does.
            Assert.Equal("Другое дело (сейчас: Неспокойная юрта)", caseButton.Prompt);

            // Only the host picks: a guest's request changes nothing.
            As(guest, Game.RequestNextCase);
            // A guest's request to change the case must leave the choice untouched; only the host
            // may pick.
            Frames(2);
            Assert.Equal("restless-yurt", Game.ChosenCaseId);

            Use(host, "ShamanCaseButton");
            Frames(20);
            // One press of the case button moves to the next case within the same location, from
            // the yurt case to the cold-corner one.
            Assert.Equal("cold-corner", Game.ChosenCaseId);
            Assert.Contains("Дело: Холодный угол (2 из 2)", board.text);

            Use(host, "ShamanLocationButton");
            Frames(20);
            // Changing location also resets the case to the new location's case, here city-flat.
            Assert.Equal("city-flat", Game.ChosenCaseId);
            Assert.Equal("ShamanLocation_kyzyl-house", Game.ArenaScene);
            Assert.Contains("» <b>Дом в Кызыле</b>", board.text);
            // The location button swaps scenes: the new location's scene is loaded and the old one
            // is not even valid afterwards, so only one location scene is loaded at a time.
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_kyzyl-house").isLoaded);
            Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_aal").IsValid());
            Assert.Equal("Другая локация (сейчас: Дом в Кызыле)", Find("ShamanLocationButton").GetComponent<ShamanCaseButton>().Prompt);

            Use(host, "ShamanLocationButton");
            Frames(20);
            // A second press wraps back to the aal, because winter taiga is only announced as
            // coming, and the case returns to the aal's first case rather than the one picked
            // earlier.
            Assert.Equal("restless-yurt", Game.ChosenCaseId);
            Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("ShamanLocation_aal").isLoaded);
        }

        [Fact]
        public void TheRiteIsFoundByEvidenceTheJournalNamesTheSpiritAndItsRiteSolvesTheCase()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection guest);
            IntoTheOffice(host, guest);
            // One press of the case button before setting off selects cold-corner, which the next
            // checks confirm.
            Use(host, "ShamanCaseButton");
            Go(host, guest);
            Assert.Equal("cold-corner", Game.CaseId);
            // On arrival the host stands within 1.5 units of a point 14 units south of the aal
            // centre at standing height.
            Assert.InRange(Vector3.Distance(host.transform.position, Aal + new Vector3(0f, 0.9f, -14f)), 0f, 1.5f);
            // Either the curtain or the intro may still be up right after arrival, depending on
            // timing, so both count.
            Assert.True(Hud.IsCurtainShown || Hud.IsIntroShown);
            Assert.Contains("Сейчас: обойдите участок с приборами и найдите улики", Hud.JournalText);

            // The mirror shows a reflection at the lair; standing there shows its cold.
            Use(host, "Mirror");
            Assert.Equal("Mirror", Part<PropGrabber>(host).Held.name);
            // Walking past every evidence anchor with the mirror in hand turns up exactly one
            // piece of evidence; standing at the lair reveals its cold and the mirror shows its
            // reflection, both at the same anchor.
            foreach (Transform anchor in Game.EvidenceAnchors)
            {
                WalkTo(host, anchor.position + new Vector3(0.5f, 0.9f, -0.5f));
                Frames(20);
            }
            Assert.Single(Game.Found);
            string journal = Hud.JournalText;
            // The spirit is read back from the journal, so the rest of the test branches on
            // whichever of the two the seed picked.
            string spirit = journal.Contains("это Сквозняк") ? "draft" : "jealous";
            Assert.Contains(spirit == "draft" ? "это Сквозняк; шаг обряда 1 из 2" : "это Ревнивица; шаг обряда 1 из 2", journal);

            // J opens the journal window and Escape closes it; the window lists the evidence found
            // under its heading.
            Press(Key.J);
            Assert.True(Hud.IsJournalOpen);
            Assert.Contains("Улики", Hud.JournalWindowText);
            Assert.Contains(spirit == "draft" ? "• холод" : "• отражение", Hud.JournalWindowText);
            Press(Key.Escape);
            Assert.False(Hud.IsJournalOpen);

            // The mirror goes in the pocket (slot 1) and the hand takes the rite's tool.
            Press(Key.Digit2);
            // After the mirror goes into pocket slot 1 the hand is empty, ready for the rite's
            // tool.
            Frames(5);
            Assert.Null(Part<PropGrabber>(host).Held);
            // The hearth is four units north of the aal centre; both rites are performed around
            // it.
            Vector3 hearth = Aal + new Vector3(0f, 0f, 4f);
            if (spirit == "draft")
            {
                Use(host, "Incense");
                // Steps every 30 degrees from 0 to 420 walk the incense more than once around the
                // hearth at radius 1.2, so the circle closes even if the first point is not
                // counted.
                for (int degrees = 0; degrees <= 420; degrees += 30)
                {
                    float a = degrees * Mathf.Deg2Rad;
                    WalkTo(host, hearth + new Vector3(Mathf.Cos(a) * 1.2f, 0.9f, Mathf.Sin(a) * 1.2f));
                }
                Frames(10);
                // The circle is the first of the draft spirit's two rite steps.
                Assert.Equal(1, Game.RiteStep);
            }
            else
            {
                Use(host, "Bell");
                // The bell is struck with its button; the clip named Shaman_2 must then be on some
                // audio source.
                Use(host, "BellButton");
                Frames(2);
                Assert.Contains("Shaman_2", Clips());
                // A second strike, this time with E, completes the bell step for this spirit.
                Press(Key.E);
                Frames(2);
                Assert.Equal(1, Game.RiteStep);
            }
            // A correct rite step shows the calming toast whichever spirit it is.
            Assert.Contains("Верно — дух успокаивается", Hud.ToastText);

            if (spirit == "draft")
            {
                Use(host, "SilenceButton");
                // The draft spirit's second step is silence; six seconds cover it.
                Seconds(6f);
            }
            else
            {
                // The ribbon is no thing to pick up: the bell goes in the pocket and pushes take the ribbon to the hearth.
                Press(Key.Digit3);
                // Pushes stop as soon as the call has an outcome, with at most eight attempts,
                // because each push moves the ribbon only part of the way.
                for (int push = 0; push < 8 && Game.Outcome == ShamanActivity.OutcomeNone; push++) PushToward(host, "Ribbon", hearth);
            }
            // Finishing the rite's last step solves the case, and the runner goes to results with
            // the Finished reason.
            Assert.Equal(ShamanActivity.OutcomeSolved, Game.Outcome);
            Frames(2);
            Assert.Equal(ActivityState.Results, Runner.State);
            Assert.Equal(ActivityStopReason.Finished, Runner.LastStopReason);
            // The host's score is 100 plus 100 minus the spirit's anger, rounded. For example,
            // anger 12.4 gives 100 plus 88, that is 188.
            Assert.Equal(100f + Mathf.Round(100f - Game.Anger), Runner.Ranking.First(e => e.ClientId == 0).Score);
            Assert.Contains("Дело раскрыто", Hud.JournalText);
            Assert.Contains(spirit == "draft" ? "Дух: Сквозняк" : "Дух: Ревнивица", Hud.JournalText);
        }

        [Fact]
        public void AWrongStrikeAngersTheSpiritAndItsPushStaggersTheShaman_MischiefScares_AndPocketedTeaRestoresSanity()
        {
            NetworkPlayer host = HostWithPlayer();
            IntoTheOffice(host);
            Go(host);
            var sanity = Game.GetComponent<ShamanSanity>();
            // A fresh call starts the host at full sanity; the range allows for a small drain
            // before the first check.
            Assert.InRange(sanity.Of(0), 99.9f, 100f);

            // The drum is taken in hand first; its button then strikes it.
            Use(host, "Drum");
            Use(host, "DrumButton");
            Frames(2);
            // No rite here starts with the drum: a wrong step, and the spirit shoves the one it finds.
            Assert.Contains("Не то — дух злится", Hud.ToastText);
            // A wrong step raises anger by at least 15, and the spirit's push staggers the host's
            // movement.
            Assert.True(Game.Anger >= 15f);
            Assert.True(Part<PlayerMovement>(host).IsStaggered);

            // Calm, the spirit creaks, whistles or nudges things within its first interval.
            bool mischief = false;
            // Frames one at a time up to 30 × 60 and stops at the first sign of mischief: a creak
            // or whistle clip on a source, or any non-tool prop moving.
            for (int frame = 0; frame < 30 * 60 && !mischief; frame++)
            {
                Frames(1);
                mischief = Clips().Any(c => c == "Shaman_0" || c == "Shaman_1")
                    || Game.Props.Any(p => !p.IsTool && p.Body.linearVelocity.sqrMagnitude > 0f);
            }
            Assert.True(mischief);
            // Whatever the spirit moved comes to rest before a hand reaches for it.
            Seconds(2f);
            // Mischief scares the host, so sanity drops below full and the slot line starts
            // showing it.
            Assert.True(sanity.Of(0) < 100f);
            Assert.Contains("Рассудок", SlotInfo());

            // The drum goes in the first pocket: it vanishes from the world; the hand takes the thermos.
            GameObject drum = Find("Drum");
            Press(Key.Digit2);
            Frames(5);
            // Pocketing hides the prop from the world: its renderer and collider are both off
            // while it is held in the pocket.
            Assert.True(Game.GetComponent<ShamanPockets>().IsPocketed(drum.GetComponent<ShamanProp>()));
            Assert.False(drum.GetComponent<Renderer>().enabled);
            Assert.False(drum.GetComponent<Collider>().enabled);
            Use(host, "Thermos");
            // The thermos holds four sips to begin with.
            Assert.Contains("Чая осталось: 4", SlotInfo());
            float before = sanity.Of(0);
            // Q drinks from the thermos in hand: one sip is spent and sanity rises above what it
            // was, back near full.
            Press(Key.Q);
            Frames(2);
            Assert.Equal(3, Game.TeaLeft);
            Assert.True(sanity.Of(0) > before && sanity.Of(0) > 99.5f);
            Assert.Contains("Глоток горячего чая", Hud.ToastText);

            // Back to the first pocket: the thermos is put away and the drum comes back to hand.
            Press(Key.Digit1);
            // Switching back to the drum's pocket gives the drum to the hand and shows it again.
            Frames(10);
            Assert.Equal("Drum", Part<PropGrabber>(host).Held.name);
            Assert.True(drum.GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void ThePossessedPlantsAFalseEvidenceAndAfterTheDriveTheTeamVotesHimOut()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection first, "Гость");
            Guest(out NetworkConnection second, "Сосед");
            IntoTheOffice(host, first, second);
            // Three players are needed for a possessed one; with two, case setup names none.
            Go(host, first, second);
            Assert.Equal("restless-yurt", Game.CaseId);

            // Whoever the pack's seed possessed, only his plant is taken.
            var players = new (int id, System.Action plant)[]
            {
                (0, () => Press(Key.K)), (first.ClientId, () => As(first, Game.RequestPlantFake)), (second.ClientId, () => As(second, Game.RequestPlantFake)),
            };
            // Only the possessed player's plant takes effect, so each player tries in turn and the
            // loop stops at the first plant that sets the fake evidence. The host plants with K;
            // the guests plant by request.
            int possessed = -1;
            foreach ((int id, System.Action plant) in players)
            {
                plant();
                Frames(2);
                if (Game.FakeEvidence != ShamanActivity.NoEvidence) { possessed = id; break; }
            }
            Assert.NotEqual(-1, possessed);
            // The planted fake joins the found evidence like a real one.
            Assert.Contains(Game.Found, m => m.Evidence == Game.FakeEvidence);
            var names = new Dictionary<int, string> { [0] = "Игрок", [first.ClientId] = "Гость", [second.ClientId] = "Сосед" };

            Use(host, "DriveButton");
            Frames(2);
            // Driving away ends the call as left and, with a possessed player in the team, opens
            // the vote instead of going straight to results.
            Assert.Equal(ShamanActivity.OutcomeLeft, Game.Outcome);
            Assert.True(Game.IsVoting);
            Assert.True(Hud.IsVoteShown);

            // The host votes for the possessed, or for the first guest when the host is the
            // possessed one himself.
            int hostsChoice = possessed != 0 ? possessed : first.ClientId;
            // Clicks the host's vote button through the UI, as a player would.
            GameObject.Find("Vote_" + hostsChoice).GetComponent<Button>().OnPointerClick(null);
            foreach (NetworkConnection guest in new[] { first, second })
                if (guest.ClientId != possessed) As(guest, () => Game.RequestVote(possessed));
            Frames(3);
            Assert.False(Game.IsVoting);
            Assert.Equal(possessed, Game.PossessedReveal);
            // A VoteResult of 1 means the team guessed right.
            Assert.Equal(1, Game.VoteResult);
            Assert.Equal(ActivityState.Results, Runner.State);
            // On a correct guess the possessed scores 0 and everyone else gets the team bonus.
            Assert.All(Runner.Ranking, e => Assert.Equal(e.ClientId == possessed ? 0f : PossessedVote.TeamBonus, e.Score));
            Assert.Contains("Отряд уехал", Hud.JournalText);
            Assert.Contains("Одержимым был " + names[possessed], Hud.JournalText);
            Assert.Contains("Отряд угадал", Hud.JournalText);
            Assert.Contains("Ложная улика:", Hud.JournalText);
        }

        [Fact]
        public void TheDangerousCallFindsTheLairByFlourAndMirror_SealsItWithIncenseBellAndDrum_AndDrivesAway()
        {
            NetworkPlayer host = HostWithPlayer();
            // The horror mode is switched on before the office is entered, so the board already
            // shows the dangerous call.
            Game.HorrorEnabledForTests = true;
            IntoTheOffice(host);
            Frames(20);
            Assert.Contains("Опасный вызов: найдите логово", Find("ShamanOfficeBoard").GetComponent<TextMeshPro>().text);
            Go(host);
            var toasts = new List<string>();
            // Collects toasts as localised text, so the checks match what players would read.
            Game.Toast += key => toasts.Add(Loc.T(key));
            Assert.True(Game.HorrorActive);
            Assert.Contains("Найдите логово", Hud.JournalText);
            Assert.Contains("Логово: ", Hud.JournalText);

            // Flour, mirror and juniper from the van: two go in the pockets, the juniper stays in hand.
            Use(host, "Flour");
            Press(Key.Digit2);
            Use(host, "Mirror");
            Press(Key.Digit3);
            Use(host, "Incense");
            // The lair's position comes from the test hook; the host then stands 1.5 units south
            // of it.
            Vector3 lair = Game.HorrorLairForTests;
            WalkTo(host, lair + new Vector3(0f, 0.9f, -1.5f));

            Press(Key.Digit1);
            Frames(10);
            Assert.Equal("Flour", Part<PropGrabber>(host).Held.name);
            // F uses the held tool: flour at the lair shows traces, and the mirror shows the
            // spirit; after both, the journal asks for the juniper.
            Press(Key.F);
            Assert.Contains("На муке следы — логово здесь", toasts);
            Press(Key.Digit2);
            Frames(10);
            Press(Key.F);
            Assert.Contains("В зеркале мелькнул дух — логово здесь", toasts);
            Assert.Contains("Держите можжевельник у логова", Hud.JournalText);

            Press(Key.Digit3);
            Frames(10);
            Assert.Equal("Incense", Part<PropGrabber>(host).Held.name);
            // Holding F for 4.6 seconds goes past the four seconds of incense at the lair that the
            // seal's first step needs.
            Keyboard.current.SetKey(Key.F, true);
            Seconds(4.6f);
            Keyboard.current.SetKey(Key.F, false);
            Frames(2);
            Assert.Contains("Дым окутал логово — теперь колокольчик", toasts);

            // The bell three times and the drum four, a second apart, at the lair.
            foreach ((string tool, string next) in new[] { ("Bell", "Бубен в ритм у логова: 0/4"), ("Drum", "Логово запечатано") })
            {
                // The host looks straight up before pressing E, aiming at nothing, and then takes
                // the next tool.
                LookAt(host, host.transform.position + Vector3.up * 5f);
                Press(Key.E);
                Use(host, tool);
                WalkTo(host, lair + new Vector3(0f, 0.9f, -1.5f));
                // The bell needs three beats and the drum four.
                for (int beat = 0; beat < (tool == "Bell" ? 3 : 4); beat++)
                {
                    Press(Key.F);
                    // 58 frames between beats keep the strikes close to a second apart, which is
                    // the rhythm the seal accepts.
                    Frames(58);
                }
                Assert.Contains(next, Hud.JournalText);
            }
            Assert.True(Game.HorrorSealed);
            // A sealed lair leaves the threat in Warning, as the horror rule test also shows for
            // sealing.
            Assert.Equal(HorrorThreat.Warning, Game.HorrorThreatState);

            Use(host, "DriveButton");
            Frames(2);
            Assert.Equal(ShamanActivity.OutcomeSolved, Game.Outcome);
            Assert.Equal(ActivityState.Results, Runner.State);
            // A solo solved horror call with all three seals scores 160 for the one player.
            Assert.Equal(160f, Runner.Ranking.Single().Score);
            Assert.Contains("Все печати на месте (3/3)", Hud.JournalText);
        }

        [Fact]
        public void NoiseWakesTheSpiritWhichHuntsTheExposed_HidingKeepsOneSafeTheDoorsCloseAndTheLairMovesAfter()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection guest);
            Game.HorrorEnabledForTests = true;
            IntoTheOffice(host, guest);
            Go(host, guest);
            var toasts = new List<string>();
            Game.Toast += key => toasts.Add(Loc.T(key));
            // Two hunt doors take part: the outer one is locked through a hunt, while the inner
            // one can be opened by a player in reach.
            var outerDoor = Find("HuntDoor 0").GetComponent<ShamanHuntDoor>();
            var innerDoor = Find("HuntDoor 1").GetComponent<ShamanHuntDoor>();

            // The host stands out in the open with the bell; ringing it away from the lair is noise.
            Use(host, "Bell");
            WalkTo(host, Aal + new Vector3(0f, 0.9f, 0f));
            // 26 seconds in the open go past the 25 seconds of pressure after which the threat can
            // wake; by then it is Watching.
            Seconds(26f);
            Assert.Equal(HorrorThreat.Watching, Game.HorrorThreatState);
            // Ringing the bell away from the lair is noise; four rings push the threat to Warning,
            // and the journal tells players to hide.
            for (int ring = 0; ring < 4; ring++) Press(Key.F);
            Frames(10);
            Assert.Contains("Не здесь и не сейчас — шум", toasts);
            Assert.Equal(HorrorThreat.Warning, Game.HorrorThreatState);
            Assert.Contains("Дух проснулся!", toasts);
            Assert.Contains("Дух проснулся — прячьтесь!", Hud.JournalText);

            // Crouched in the woodshed corner he is hidden when the hunt begins; the sanctuary shuts.
            WalkTo(host, Aal + new Vector3(-6f, 0.9f, -4f));
            // Holding Ctrl keeps the host crouched; 6.5 seconds go past the Warning phase, so the
            // hunt begins while he is hidden in the woodshed corner.
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Seconds(6.5f);
            Assert.Equal(HorrorThreat.Hunting, Game.HorrorThreatState);
            Frames(10);
            Assert.Contains("Ты спрятался", toasts);
            // The dark: the headlamp, the drone under the hunt and the stamina bar.
            Assert.NotNull(Find("ShamanHeadlamp"));
            Assert.True(Find("ShamanHorrorSpirit").GetComponent<ShamanGhostVisual>().Visibility > 0f);
            Assert.True(Game.HorrorAudioForTests.DroneIsPlaying);
            Assert.True(Game.HorrorAudioForTests.DroneVolume > 0.2f);
            Assert.NotNull(Part<StaminaHud>(host));
            // During a hunt the lamps go dark and a headlamp appears, and the drone plays above
            // 0.2 volume.
            Assert.False(Find("Lamp0").GetComponent<Light>().enabled);
            Assert.False(outerDoor.Open);
            Assert.False(innerDoor.Open);
            // The outer door refuses interaction during a hunt and its prompt says why.
            Assert.False(outerDoor.CanInteract(new InteractionContext()));
            Assert.Equal("Заперто, пока дух охотится", outerDoor.Prompt);

            // Nobody drives off in a hunt; the inner door opens for one in reach.
            As(guest, Game.RequestDriveAway);
            As(guest, () => Game.RequestHuntDoor(1));
            Frames(2);
            // Driving away is refused during a hunt, so the outcome stays none.
            Assert.Equal(ShamanActivity.OutcomeNone, Game.Outcome);
            Assert.True(innerDoor.Open);

            // The spirit out in the yard finds nobody; the bell thrown out of the corner lands, and it hears where.
            Game.SetFolkloreSpiritForTests(Aal + new Vector3(-10f, 0f, -12f));
            Frames(10);
            Assert.False(Game.HuntHasTargetForTests);
            LookAt(host, Aal + new Vector3(-6f, 0f, -9f));
            // Throwing the bell with the left button makes it land near the aimed point; the
            // landing noise gives the spirit a target.
            Click(Mouse.current.leftButton);
            Seconds(1f);
            Assert.True(Game.HuntHasTargetForTests);

            // Out in the open again, he is seen, chased and downed.
            Keyboard.current.SetKey(Key.LeftCtrl, false);
            WalkTo(host, Aal + new Vector3(0f, 0.9f, 0f));
            var combat = Part<PlayerCombat>(host);
            // Waits up to 20 × 60 frames for the spirit to reach the host, ending as soon as he is
            // no longer fine.
            for (int frame = 0; frame < 20 * 60 && combat.State == FighterState.Fine; frame++) Frames(1);
            Assert.Equal(FighterState.KnockedOut, combat.State);
            Assert.Equal(1, Game.HorrorSummaryNow.Downs);

            // The hunt ends: the doors open, the lights come back and the lair moves elsewhere.
            Vector3 lair = Game.HorrorLairForTests;
            // Waits frame by frame until the hunt ends, up to 30 × 60 frames.
            for (int frame = 0; frame < 30 * 60 && Game.HorrorThreatState == HorrorThreat.Hunting; frame++) Frames(1);
            Frames(2);
            Assert.Equal(HorrorThreat.Recovering, Game.HorrorThreatState);
            Assert.True(outerDoor.Open);
            Assert.True(Find("Lamp0").GetComponent<Light>().enabled);
            // After a hunt the threat recovers, the doors open, the lamps come back on and the
            // lair moves to another spot, announced by a toast.
            Assert.NotEqual(lair, Game.HorrorLairForTests);
            Assert.Contains("Дух перенёс логово", toasts);
            Assert.Equal(ShamanActivity.OutcomeNone, Game.Outcome);
        }

        [Fact]
        public void ABrokenCasePackIsReportedAndTheCallEndsWithAnError()
        {
            NetworkPlayer host = HostWithPlayer();
            // A mod under the pack id the activity asks for first, its spirit with two evidence only.
            string id = (string)typeof(ShamanActivity).GetField("_packId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Game);
            // The mod goes under the data folder's Mods directory in the shaman pack type's
            // folder, where the registry's rescan picks it up.
            string folder = Path.Combine(DataPath, "Mods", ShamanPack.PackType, "broken");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"id\":\"" + id + "\",\"version\":1,\"formatVersion\":1,\"type\":\"shamans\",\"title\":\"Сломанный\",\"language\":\"ru\",\"author\":\"мод\",\"files\":[\"spirits.json\",\"cases.json\"]}");
            // The mod's only spirit names two pieces of evidence where three different ones are
            // required, so validation fails.
            File.WriteAllText(Path.Combine(folder, "spirits.json"), "{\"spirits\":[{\"id\":\"a\",\"name\":\"А\",\"evidence\":[\"cold\",\"smoke\"],\"rite\":[{\"step\":\"incense\"},{\"step\":\"silence\"}]}]}");
            File.WriteAllText(Path.Combine(folder, "cases.json"), "{\"cases\":[{\"id\":\"c\",\"title\":\"Д\",\"intro\":\"И\",\"spirits\":[\"a\"]}]}");
            // Rescan makes the registry see the new mod before the call starts.
            ContentRegistry.GetOrCreate().Rescan();

            IntoTheOffice(host);
            Use(host, "ShamanReadyButton");
            Seconds(6f);
            // The broken pack is reported in the log with the validator's reason, and the runner
            // stops with the Error reason instead of starting the call.
            Assert.Contains(Errors, e => e.Contains("пак дел не загрузился") && e.Contains("дух «a»: нужно ровно 3 разные улики"));
            Assert.Equal(ActivityState.Results, Runner.State);
            Assert.Equal(ActivityStopReason.Error, Runner.LastStopReason);
        }

        [Fact]
        public void APocketTakesOnlyVanEquipmentInReachOneToASlotAndALeaverDropsHisAtHisFeet()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer player = Guest(out NetworkConnection guest);
            IntoTheOffice(host, guest);
            Go(host, guest);
            var pockets = Game.GetComponent<ShamanPockets>();
            // Looks up a prop by object name among the activity's props; Single throws if the name
            // is missing or repeated.
            ShamanProp Prop(string name) => Game.Props.Single(p => p.name == name);
            // Sends the pocket RPC as the guest with the prop's index in Game.Props as a byte and
            // the target slot, bypassing input.
            void Pocket(string name, byte slot) => As(guest, () => Rpc(pockets, "ServerPocketRpc", (byte)Game.Props.ToList().IndexOf(Prop(name)), slot));

            // Three requests into slot 0: the bowl is refused, the bell is accepted, and the drum
            // is refused because the slot already holds the bell.
            Pocket("Bowl", 0);
            Pocket("Bell", 0);
            Pocket("Drum", 0);
            Frames(2);
            Assert.False(pockets.IsPocketed(Prop("Bowl")));
            Assert.True(pockets.IsPocketed(Prop("Bell")));
            Assert.False(pockets.IsPocketed(Prop("Drum")));
            // A pocketed prop is parked below the world, under y −20.
            Assert.True(Prop("Bell").transform.position.y < -20f);

            // The guest is moved to the aal centre, out of reach of the thermos, so pocketing it
            // into a free slot is refused.
            PlaceAt(player, Aal + new Vector3(0f, 0.9f, 0f));
            Pocket("Thermos", 1);
            Frames(2);
            Assert.False(pockets.IsPocketed(Prop("Thermos")));

            // Leaving empties the leaver's pockets: the bell comes back within a unit of where he
            // stood.
            As(guest, Runner.RequestLeave);
            Frames(2);
            Assert.False(pockets.IsPocketed(Prop("Bell")));
            // Where he stood when he left; the runner then takes him back to the hub.
            Assert.InRange(Vector3.Distance(Prop("Bell").transform.position, Aal + new Vector3(0f, 0.9f, 0f)), 0f, 1f);
        }

        /// <summary>The HUD's pocket line: the selected thing, the sanity bar and the tea.</summary>
        static string SlotInfo() => GameObject.Find("ShamanSlotInfo").GetComponent<UiHint>().Text;
    }


    /// <summary>
    /// Checks the shaman pack's parser, validator and case layout without a scene, by reading the
    /// shipped pack's files from streaming assets.
    /// </summary>
    public class ShamanPackRuleTests
    {
        static readonly string Folder = Path.Combine(Application.streamingAssetsPath, "Content", "shamans", "minerex.calls");

        /// <summary>
        /// Parses the shipped spirits and cases files under the pack id and title given here,
        /// adding any errors to the list passed in.
        /// </summary>
        static ShamanPack Shipped(List<string> errors) => ShamanPackParser.Parse("minerex.calls", "Первые вызовы",
            File.ReadAllText(Path.Combine(Folder, ShamanPack.SpiritsFile)), File.ReadAllText(Path.Combine(Folder, ShamanPack.CasesFile)), errors);

        [Fact]
        public void TheShippedPackIsValidAndACaseIsLaidOutTheSameFromTheSameSeed()
        {
            var errors = new List<string>();
            ShamanPack pack = Shipped(errors);
            // The shipped pack must pass validation with no error at all.
            Assert.True(ShamanPackValidator.Validate(pack, errors));
            Assert.Empty(errors);
            ShamanCase yurt = pack.FindCase("restless-yurt");

            // Seeds 1 to 40 with 4 anchors and 3 players: the same seed must give the same spirit,
            // lair, possessed index and evidence anchors.
            for (int seed = 1; seed <= 40; seed++)
            {
                ShamanCaseSetup setup = ShamanCaseSetup.Generate(pack, yurt, seed, 4, 3, out string error);
                ShamanCaseSetup again = ShamanCaseSetup.Generate(pack, yurt, seed, 4, 3, out _);
                Assert.Null(error);
                Assert.Equal((setup.SpiritId, setup.LairAnchor, setup.PossessedIndex), (again.SpiritId, again.LairAnchor, again.PossessedIndex));
                Assert.Equal(setup.EvidenceAnchors.OrderBy(p => p.Key), again.EvidenceAnchors.OrderBy(p => p.Key));
                Assert.Contains(setup.SpiritId, yurt.Spirits);
                // Each of the spirit's evidence gets an anchor; cold and reflection always sit at
                // the lair, the others anywhere among anchors 0 to 3.
                Assert.Equal(pack.FindSpirit(setup.SpiritId).Evidence.Count, setup.EvidenceAnchors.Count);
                foreach (var pair in setup.EvidenceAnchors)
                    if (pair.Key == ShamanEvidence.Cold || pair.Key == ShamanEvidence.Reflection) Assert.Equal(setup.LairAnchor, pair.Value);
                    else Assert.InRange(pair.Value, 0, 3);
                // With three players the possessed index is one of 0, 1 or 2.
                Assert.InRange(setup.PossessedIndex, 0, 2);
                // Two players are too few for a possessed one.
                Assert.Equal(-1, ShamanCaseSetup.Generate(pack, yurt, seed, 4, 2, out _).PossessedIndex);
            }

            // Zero anchors or a case whose spirits all fail to exist make Generate return null
            // with the reason in its out string.
            Assert.Null(ShamanCaseSetup.Generate(pack, yurt, 1, 0, 2, out string noAnchors));
            Assert.Equal("в локации нет точек для улик", noAnchors);
            Assert.Null(ShamanCaseSetup.Generate(pack, new ShamanCase { Id = "x", Spirits = { "nobody" } }, 1, 4, 2, out string noSpirits));
            Assert.Equal("в деле «x» нет существующих духов", noSpirits);
        }

        [Fact]
        public void TheValidatorNamesEveryBrokenRuleOfSpiritsStepsAndCases()
        {
            var errors = new List<string>();
            ShamanPack pack = Shipped(errors);
            SpiritDefinition glutton = pack.FindSpirit("glutton");
            // The glutton gets repeated and unknown evidence, a dislike and a favourite action
            // that are not known, an out-of-range chase speed, a NaN noise scale, six rite steps
            // including a null and unknown ones, and no offering.
            glutton.Evidence = new List<string> { "cold", "cold", "ghost" };
            glutton.Dislikes = "axe";
            glutton.FavoriteActions.Add("dance");
            glutton.Horror.ChaseSpeedScale = 2f;
            glutton.Horror.NoiseScale = float.NaN;
            glutton.Rite = new List<RiteStep> { new() { Step = "offering" }, new() { Step = "sound", Tool = "flour", Count = 10 }, new() { Step = "silence", Seconds = 40f }, new() { Step = "dance" }, null, new() { Step = "incense" } };
            glutton.Offering = null;
            pack.FindSpirit("draft").Evidence = new List<string> { "footprints", "reflection", "smoke" };
            // A second jealous spirit gives both an unknown-category mess and a duplicate id;
            // draft is changed to share its evidence set with the existing jealous spirit.
            pack.Spirits.Add(new SpiritDefinition { Id = "jealous", Name = "Двойник", Evidence = { "cold", "mess", "chime" }, Rite = { new() { Step = "incense" } } });
            ShamanCase yurt = pack.FindCase("restless-yurt");
            // The case gets a dread, anger rate, time limit and mess count out of range and a
            // spirit not in the pack, and a second cold-corner case with no title, intro or
            // spirits duplicates an id.
            yurt.Dread = 4;
            yurt.AngerPerMinute = 60f;
            yurt.TimeLimitMinutes = -1f;
            yurt.MessCount = 31;
            yurt.Spirits.Add("ghost");
            pack.Cases.Add(new ShamanCase { Id = "cold-corner", Spirits = new List<string>() });

            // An earlier error already in the list must not decide the result; the list only gains
            // this call's messages.
            errors.Add("раньше");
            // Validate returns false and adds one message per broken rule, each naming the spirit,
            // case or step it is about.
            Assert.False(ShamanPackValidator.Validate(pack, errors));
            string all = string.Join("\n", errors);
            foreach (string expected in new[]
            {
                "дух «glutton»: нужно ровно 3 разные улики", "неизвестная улика «ghost»", "неизвестный прибор в dislikes «axe»",
                "неизвестная шалость «dance»", "horror.chaseSpeedScale = 2", "horror.noiseScale = NaN", "в обряде 6 шаг(ов), нужно от 2 до 5",
                "шаг 1: подношение — укажите item", "шаг 2: звук — tool «flour»", "шаг 2: звук — count от 1 до 9", "шаг 3: тишина — seconds от 1 до 30",
                "шаг 4: неизвестный шаг «dance»", "шаг 5: неизвестный шаг «»", "дух «jealous»: улика «mess» — укажите messCategory",
                "дух «jealous»: в обряде 1 шаг(ов)", "дух «jealous» описан дважды", "дело «restless-yurt»: dread = 4",
                "дело «restless-yurt»: нет духа «ghost» в spirits.json", "у духов «draft» и «jealous» одинаковые улики (footprints,reflection,smoke)",
                "дело «restless-yurt»: angerPerMinute от 0 до 50", "дело «restless-yurt»: timeLimitMinutes от 0 до 60", "дело «restless-yurt»: messCount от 0 до 30",
                "дело «cold-corner»: нужны title и intro", "дело «cold-corner»: не указаны возможные духи", "дело «cold-corner» описано дважды",
            })
                Assert.Contains(expected, all);

            // Only this call's errors count against the pack.
            var earlier = new List<string> { "раньше" };
            // A valid pack validates as true even when the list already holds an earlier error.
            Assert.True(ShamanPackValidator.Validate(Shipped(new List<string>()), earlier));
            // An empty pack gets exactly two messages: no spirits and no cases.
            Assert.False(ShamanPackValidator.Validate(new ShamanPack(), errors = new List<string>()));
            Assert.Equal(new[] { "нет ни одного духа (spirits.json)", "нет ни одного дела (cases.json)" }, errors);
        }

        [Fact]
        public void TheParserReportsEmptyNullBrokenTooNewAndMissingFiles()
        {
            var errors = new List<string>();
            // Whitespace and the JSON literal null both count as an empty file, and both files are
            // reported.
            Assert.Null(ShamanPackParser.Parse("p", "t", " ", "null", errors));
            Assert.Equal(new[] { "spirits.json: пустой файл", "cases.json: пустой файл" }, errors);
            errors.Clear();
            // When the spirits file is not JSON, only that error is reported; the cases file's
            // too-new format is not reported as well.
            Assert.Null(ShamanPackParser.Parse("p", "t", "{", "{\"formatVersion\":2}", errors));
            Assert.StartsWith("spirits.json: не JSON (", errors.Single());
            errors.Clear();
            // A cases file with formatVersion 2 is refused as newer than the game reads, and the
            // message names the version the game reads.
            Assert.Null(ShamanPackParser.Parse("p", "t", "{}", "{\"formatVersion\":2}", errors));
            Assert.Equal("формат пака новее, чем понимает игра (1) — обновите игру", errors.Single());
            errors.Clear();
            // A null spirits list parses to an empty list with no error; emptiness is left for the
            // validator.
            ShamanPack pack = ShamanPackParser.Parse("p", "t", "{\"spirits\":null}", "{}", errors);
            Assert.Empty(pack.Spirits);
            Assert.Empty(errors);

            var manifest = PackManifest.Parse(File.ReadAllText(Path.Combine(Folder, PackManifest.FileName)), errors);
            // A fresh temp folder with a random name holds no pack files; the finally block
            // deletes it even if an assertion fails.
            string empty = Path.Combine(Path.GetTempPath(), "minerex-shamans-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            try
            {
                // Load needs both files in the pack's folder; the error is prefixed with the
                // manifest's pack id.
                Assert.Null(ShamanPackParser.Load(new ContentPack(manifest, empty, new ContentSource("моды", empty)), errors));
                Assert.Equal("minerex.calls: нужны spirits.json и cases.json", errors.Single());
                // The shipped folder loads with its three cases.
                Assert.Equal(3, ShamanPackParser.Load(new ContentPack(manifest, Folder, new ContentSource("встроенные", Folder)), errors).Cases.Count);
            }
            finally { Directory.Delete(empty, true); }
        }
    }

    public class ShamanRiteRuleTests : PlayerTest
    {
        /// <summary>
        /// Builds a spirit whose offering is the bowl, so offering steps without an item fall back
        /// to it.
        /// </summary>
        static SpiritDefinition Spirit(string id, params RiteStep[] rite) => new() { Id = id, Name = id, Offering = "bowl", Rite = rite.ToList() };
        static RiteStep Sound(string tool, int count) => new() { Step = "sound", Tool = tool, Count = count };
        static RiteStep Step(string step, string item = null) => new() { Step = step, Item = item };

        [Fact]
        public void TheTrackerCountsStrikesRestartsOnAMistakeAndTellsAnotherSpiritsRite()
        {
            SpiritDefinition bell = Spirit("bell", Sound("bell", 2), Step("silence"));
            SpiritDefinition smoke = Spirit("smoke", Step("incense"), Step("silence"));
            // The tracker follows the bell spirit's rite; the other listed spirits are suspects
            // whose rites it recognises, and a null entry in that list is tolerated.
            var tracker = new RiteTracker(bell, new[] { bell, smoke, null });
            Assert.Equal(RiteResult.Correct, tracker.Perform(RiteAction.Strike("bell")));
            Assert.Equal((0, 1), (tracker.CompletedSteps, tracker.CurrentStrikes));
            // A wrong strike is Wrong and resets the strike count of the current step.
            Assert.Equal(RiteResult.Wrong, tracker.Perform(RiteAction.Strike("drum")));
            Assert.Equal(0, tracker.CurrentStrikes);
            // Two bell strikes finish the sound step, and silence completes the rite; after
            // completion the step count goes back to 0.
            tracker.Perform(RiteAction.Strike("bell"));
            tracker.Perform(RiteAction.Strike("bell"));
            Assert.Equal(1, tracker.CompletedSteps);
            Assert.Equal(RiteResult.Completed, tracker.Perform(RiteAction.Silence()));
            Assert.Equal(0, tracker.CompletedSteps);

            // Another suspect's rite done first is the wrong rite.
            Assert.Equal(RiteResult.Wrong, tracker.Perform(RiteAction.Incense()));
            // Incense then silence is the smoke spirit's rite, so doing it is reported as
            // WrongRite, not just Wrong.
            Assert.Equal(RiteResult.WrongRite, tracker.Perform(RiteAction.Silence()));

            // A repeated first step restarts the rite on itself; an offering falls back to the spirit's own.
            var twice = new RiteTracker(smoke, new SpiritDefinition[0]);
            twice.Perform(RiteAction.Incense());
            // Repeating the first step restarts the rite on that repeat, so it counts as correct
            // and one step is completed.
            Assert.Equal(RiteResult.Correct, twice.Perform(RiteAction.Incense()));
            Assert.Equal(1, twice.CompletedSteps);
            var gift = new RiteTracker(Spirit("gift", Step("offering"), Step("offering", "ribbon")), new SpiritDefinition[0]);
            // The first step is an offering with no item, which means the spirit's own bowl: the
            // ribbon is wrong for it, while the bowl is correct and the ribbon then completes the
            // second step.
            Assert.Equal(RiteResult.Wrong, gift.Perform(RiteAction.Offering("ribbon")));
            Assert.Equal(RiteResult.Correct, gift.Perform(RiteAction.Offering("bowl")));
            Assert.Equal(RiteResult.Completed, gift.Perform(RiteAction.Offering("ribbon")));
        }

        [Fact]
        public void TheSpiritsMoodFollowsItsAngerItsNatureWeighsTheEventsAndRampageIsFinal()
        {
            var config = ScriptableObject.CreateInstance<ShamanConfig>();
            // Anger below 33 is calm, from 33 mischief, from 66 angry and at 100 rampage.
            Assert.Equal(SpiritMood.Calm, SpiritBrain.MoodFor(32.9f, config));
            Assert.Equal(SpiritMood.Mischief, SpiritBrain.MoodFor(33f, config));
            Assert.Equal(SpiritMood.Angry, SpiritBrain.MoodFor(66f, config));
            Assert.Equal(SpiritMood.Rampage, SpiritBrain.MoodFor(100f, config));

            var plain = new SpiritBrain(config, new SpiritDefinition(), 0f, 1);
            var touchy = new SpiritBrain(config, new SpiritDefinition { Dislikes = "bell", NoiseSensitive = true }, 0f, 1);
            // Without a dislike a disliked tool adds nothing and noise adds 3; a spirit that
            // dislikes the bell and is sensitive to noise gets 8 and 12.
            Assert.Equal((0f, 3f), (plain.DeltaFor(SpiritEvent.DislikedTool), plain.DeltaFor(SpiritEvent.Noise)));
            Assert.Equal((8f, 12f), (touchy.DeltaFor(SpiritEvent.DislikedTool), touchy.DeltaFor(SpiritEvent.Noise)));
            // Correct steps and offerings leave anger at zero.
            plain.Apply(SpiritEvent.CorrectStep);
            Assert.Equal(0f, plain.Anger);
            plain.Apply(SpiritEvent.WrongStep);
            plain.Apply(SpiritEvent.CorrectOffering);
            Assert.Equal(0f, plain.Anger);
            // Two wrong rites drive a plain spirit into rampage; Apply reports true only on the
            // call that starts it, and a rampaging spirit's Tick returns false.
            Assert.False(plain.Apply(SpiritEvent.WrongRite));
            Assert.True(plain.Apply(SpiritEvent.WrongRite));
            Assert.True(plain.IsRampage);
            Assert.False(plain.Apply(SpiritEvent.WrongRite));
            Assert.False(plain.Tick(60f, null));

            // Anger grows by the minute; a spirit that never creaks or nudges only whistles while calm.
            var whistler = new SpiritBrain(config, new SpiritDefinition { NeverActions = { "creak", "nudge" } }, 30f, 7);
            var actions = new List<SpiritAction>();
            Assert.False(whistler.Tick(60f, actions));
            Assert.Equal(30f, whistler.Anger, 3);
            Assert.NotEmpty(actions);
            Assert.All(actions, a => Assert.Equal(SpiritAction.Whistle, a));
            // The longer tick of 140 seconds returns true where the 60-second one returned false.
            Assert.True(whistler.Tick(140f, actions));
        }

        [Fact]
        public void TheJournalNarrowsTheSuspectsAndTheGuideTellsTheNextStepAndWhyItEnded()
        {
            var errors = new List<string>();
            string folder = Path.Combine(Application.streamingAssetsPath, "Content", "shamans", "minerex.calls");
            ShamanPack pack = ShamanPackParser.Parse("p", "t", File.ReadAllText(Path.Combine(folder, "spirits.json")), File.ReadAllText(Path.Combine(folder, "cases.json")), errors);
            ShamanCase yurt = pack.FindCase("restless-yurt");
            // Joins the ids of the case's spirits that match every found piece of evidence, in
            // pack order.
            string Names(params ShamanEvidence[] found) => string.Join(",", ShamanJournal.Candidates(pack, yurt, found).Select(s => s.Id));
            Assert.Equal("glutton,draft,jealous", Names());
            Assert.Equal("glutton,draft", Names(ShamanEvidence.Cold));
            Assert.Equal("draft", Names(ShamanEvidence.Cold, ShamanEvidence.Chime));
            // Chime and mess fit no spirit of the case, so no candidate is left.
            Assert.Equal("", Names(ShamanEvidence.Chime, ShamanEvidence.Mess));

            var draft = new List<SpiritDefinition> { pack.FindSpirit("draft") };
            // Two found pieces of evidence with no candidate means contradiction, which the guide
            // reports as one being false.
            Assert.Equal("улики противоречат друг другу — одна из них ложная", ShamanGuide.Now(2, new List<SpiritDefinition>(), 0));
            Assert.Equal("обойдите участок с приборами и найдите улики", ShamanGuide.Now(0, pack.Spirits, 0));
            Assert.Equal("найдено улик: 1, подозреваемых: 3 — ищите дальше", ShamanGuide.Now(1, pack.Spirits, 0));
            // With one candidate the guide names it and the next rite step, counting from 1, with
            // the step's detail.
            Assert.Equal("это Сквозняк; шаг обряда 2 из 2: тишина 5 с", ShamanGuide.Now(2, draft, 1));
            Assert.Equal("обряд закончен", ShamanGuide.Now(2, draft, 2));
            Assert.Equal("миска с едой → бубен ×3", ShamanGuide.DescribeRite(pack.FindSpirit("glutton")));

            // Explains a rampage against the draft spirit with cold found and one step done: each
            // evidence is marked found or missed, followed by the rite and the steps managed.
            string rampage = ShamanGuide.Explain(ShamanActivity.OutcomeRampage, draft[0], new[] { ShamanEvidence.Cold }, 1);
            Assert.StartsWith("Дух рассвирепел и выгнал вас\n\nЭто был Сквозняк. Его улики:\n  • холод — найдена\n  • звон — пропущена", rampage);
            Assert.EndsWith("Его обряд: обнести очаг можжевельником по кругу → тишина 5 с\nВы успели 1 из 2 шагов", rampage);
            // A solved case's explanation leaves the rite out.
            Assert.DoesNotContain("Его обряд", ShamanGuide.Explain(ShamanActivity.OutcomeSolved, draft[0], null, 2));
            Assert.Equal("Время вышло", ShamanGuide.Explain(ShamanActivity.OutcomeTimeout, null, null, 0));
        }
    }

    public class ShamanHorrorRuleTests : PlayerTest
    {
        [Fact]
        public void TheThreatWakesOnlyAfterTwentyFiveSecondsUnderPressureAndRunsWarningHuntAndRecovery()
        {
            var session = new HorrorSession();
            session.Tick(10f, true);
            session.Tick(10f, true);
            // Twenty seconds of pressure bring 16 pressure, 0.8 a second if it builds evenly.
            Assert.Equal(16f, session.Pressure, 3);
            session.AddNoise(100f);
            Assert.Equal(HorrorThreat.Watching, session.Threat);
            session.Tick(10f, false);
            // Noise adds pressure, but the threat stays Watching; after ten calm seconds the
            // pressure reads 94.
            Assert.Equal(94f, session.Pressure, 3);
            session.Tick(5f, true);
            Assert.Equal(HorrorThreat.Warning, session.Threat);
            session.Tick(6f, true);
            Assert.Equal(HorrorThreat.Hunting, session.Threat);
            // Warning turns into Hunting after six seconds, and the hunt lasts between 23.9 and
            // 24.1 seconds under the default tuning.
            session.Tick(23.9f, true);
            Assert.Equal(HorrorThreat.Hunting, session.Threat);
            session.Tick(0.2f, true);
            Assert.Equal(HorrorThreat.Recovering, session.Threat);
            // Once the hunt ends the pressure reads exactly 42 and the threat recovers; 22 calm
            // seconds bring it back to Watching.
            Assert.Equal(42f, session.Pressure);
            session.Tick(22f, false);
            Assert.Equal(HorrorThreat.Watching, session.Threat);
            // A NaN or negative time step must not throw.
            session.Tick(float.NaN, true);
            session.Tick(-1f, true);

            // A harsher spirit and a dreadful case: pressure and the hunt scale together.
            HorrorTuning tuning = HorrorTuning.For(new SpiritDefinition { Horror = new HorrorTraits { PressureScale = 1.5f, HuntScale = 2f } }, 3);
            // A spirit with pressure scale 1.5 and hunt scale 2 in a dread-3 case gives 1.8 and
            // 2.3; no spirit at dread 1 gives 0.85 and 0.9.
            Assert.Equal(1.8f, tuning.PressureScale, 3);
            Assert.Equal(2.3f, tuning.HuntScale, 3);
            Assert.Equal((0.85f, 0.9f), (HorrorTuning.For(null, 1).PressureScale, HorrorTuning.For(null, 1).HuntScale));
            // With this tuning the hunt is still running 47 seconds after it began, well past the
            // default length.
            var long_ = new HorrorSession(new HorrorTuning(1f, 1f, 2f, 1f));
            long_.Tick(25f, true);
            long_.AddNoise(60f);
            long_.Tick(6f, true);
            long_.Tick(47f, true);
            Assert.Equal(HorrorThreat.Hunting, long_.Threat);
        }

        [Fact]
        public void ProbesSpendAndRegrowCluesComeOnlyAtTheLairAndTheSealNeedsIncenseAndTheBeat()
        {
            var session = new HorrorSession();
            // Away from the lair flour and mirror are wasted; the mirror has three charges, and a
            // fourth use finds it empty.
            Assert.Equal(HorrorUse.Wasted, session.Use("flour", false));
            Assert.Equal(HorrorUse.Wasted, session.Use("mirror", false));
            Assert.Equal(HorrorUse.Wasted, session.Use("mirror", false));
            Assert.Equal(HorrorUse.Wasted, session.Use("mirror", false));
            Assert.Equal(HorrorUse.Empty, session.Use("mirror", false));
            // The four wasted probes leave 20 pressure.
            Assert.Equal(20f, session.Pressure);
            session.Tick(25f, false);
            // After 25 seconds the probes regrow: 3 flour and 1 mirror.
            Assert.Equal((3, 1), (session.FlourLeft, session.MirrorLeft));
            // A bell at the lair before the seal's turn is noise, and incense held before the
            // clues does not seal.
            Assert.Equal(HorrorUse.Noise, session.Use("bell", true));
            Assert.False(session.HoldIncense(4f, true));

            Assert.Equal(HorrorUse.Trace, session.Use("flour", true));
            Assert.Equal(HorrorUse.None, session.Use("flour", true));
            Assert.Equal(HorrorUse.Reflection, session.Use("mirror", true));
            // Three seconds at the lair then one away leave 2.5 of progress: leaving loses ground
            // without resetting it, and 4 seconds total make seal step 1.
            Assert.False(session.HoldIncense(3f, true));
            Assert.False(session.HoldIncense(1f, false));
            Assert.Equal(2.5f, session.IncenseProgress);
            Assert.False(session.HoldIncense(1f, true));
            Assert.True(session.HoldIncense(0.5f, true));
            Assert.Equal(1, session.SealStep);
            session.Calm(100f);

            // The drum out of turn is noise; the bell step needs three beats.
            Assert.Equal(HorrorUse.Noise, session.Use("drum", true));
            Assert.Equal(HorrorUse.Beat, session.Use("bell", true));
            session.Tick(0.5f, false);
            // A strike half a second after the last one is off the beat; one-second gaps are on
            // it.
            Assert.Equal(HorrorUse.OffBeat, session.Use("bell", true));
            for (int beat = 0; beat < 2; beat++)
            {
                session.Tick(1f, false);
                Assert.Equal(HorrorUse.Beat, session.Use("bell", true));
            }
            Assert.Equal(2, session.SealStep);
            Assert.Equal(HorrorThreat.Watching, session.Threat);
            session.Tick(4f, false);
            Assert.Equal(HorrorUse.Beat, session.Use("drum", true));
            session.Tick(2f, false);
            // A two-second gap is off the beat for the drum too; the fourth beat on time seals the
            // lair.
            Assert.Equal(HorrorUse.OffBeat, session.Use("drum", true));
            for (int beat = 0; beat < 3; beat++)
            {
                session.Tick(1f, false);
                Assert.Equal(beat < 2 ? HorrorUse.Beat : HorrorUse.Sealed, session.Use("drum", true));
            }
            Assert.True(session.Sealed);
            // Sealing raises the threat to Warning.
            Assert.Equal(HorrorThreat.Warning, session.Threat);

            // In a hunt only the juniper works: it repels once in 25 seconds, for five.
            session.Tick(6f, false);
            Assert.Equal(HorrorUse.None, session.Use("flour", true));
            // In a hunt flour does nothing, while incense repels the spirit for 5 seconds, and
            // only once: the second try does nothing.
            Assert.Equal(HorrorUse.Repelled, session.Use("incense", false));
            Assert.Equal(5f, session.RepelledLeft);
            Assert.Equal(HorrorUse.None, session.Use("incense", false));
        }

        [Fact]
        public void TheSpiritPrefersWhatItSawHidingNeedsCoverAndTheHintsAndResultsReadTheRound()
        {
            var memory = new HorrorPerception();
            // Player 1 is recorded at x 10 with a 6 and player 2 at x 50 with a 3 and the true
            // flag.
            memory.Observe(1, new Vector3(10f, 0f, 0f), 0f, 6f, false);
            memory.Observe(2, new Vector3(50f, 0f, 0f), 0f, 3f, true);
            // The flagged entry wins over a nearer one.
            Assert.True(memory.TryTarget(Vector3.zero, 1f, out int id, out _));
            Assert.Equal(2, id);
            memory.Observe(2, new Vector3(5f, 0f, 0f), 1f, 6f, false);
            Assert.True(memory.TryTarget(Vector3.zero, 2f, out _, out Vector3 at));
            // A later, unflagged record of player 2 does not replace the flagged spot while it
            // lasts: the target stays at x 50.
            Assert.Equal(new Vector3(50f, 0f, 0f), at);
            Assert.True(memory.TryTarget(Vector3.zero, 4f, out id, out _));
            Assert.Equal(1, id);
            // By time 4 the target is player 1, and by time 6 there is none, which fits the fourth
            // argument acting as how long an entry lasts.
            Assert.False(memory.TryTarget(Vector3.zero, 6f, out _, out _));

            // Hiding needs the first flag set, the second value no higher than 0.6 and the third
            // at least 5.
            Assert.True(HorrorHidingRules.IsHidden(true, 0.6f, 5));
            Assert.False(HorrorHidingRules.IsHidden(false, 0f, 8));
            Assert.False(HorrorHidingRules.IsHidden(true, 0.7f, 8));
            Assert.False(HorrorHidingRules.IsHidden(true, 0f, 4));
            // The sight range shrinks to 2.2 when the flag is set, instead of the 30 passed in; a
            // flagged noise of 8 becomes 2.
            Assert.Equal((2.2f, 30f, 2f), (HorrorHidingRules.SightRange(true, 30f), HorrorHidingRules.SightRange(false, 30f), HorrorHidingRules.NoiseStrength(true, 8f)));

            Vector3 van = Vector3.zero;
            // Sectors are taken around the van relative to the given forward: a lair straight
            // behind is sector 0, straight ahead sector 4, and an up vector as forward falls back
            // to sector 0.
            Assert.Equal(0, HorrorLairHint.Sector(van, Vector3.forward, new Vector3(0f, 0f, -10f)));
            Assert.Equal(4, HorrorLairHint.Sector(van, Vector3.forward, new Vector3(0f, 0f, 10f)));
            Assert.Equal(0, HorrorLairHint.Sector(van, Vector3.up, new Vector3(3f, 0f, 3f)));
            // Distance bands start at 12: under 12 is band 0, 12 is band 1, and 45 is band 3.
            Assert.Equal((0, 1, 3), (HorrorLairHint.Band(11.9f), HorrorLairHint.Band(12f), HorrorLairHint.Band(45f)));
            Assert.Equal("Логово: на юг, недалеко", HorrorLairHint.Text(van, Vector3.forward, new Vector3(0f, 3f, 20f)));

            // A solved horror call with 3 seals scores 150, and a rampage scores 0.
            Assert.Equal(150f, HorrorResultText.Score(new HorrorSummary(ShamanActivity.OutcomeSolved, 3, 1, 2, 0, 0, 0, 0)));
            Assert.Equal(0f, HorrorResultText.Score(new HorrorSummary(ShamanActivity.OutcomeRampage, 0, 1, 3, 0, 0, 0, 0)));
            // Time formats as minutes and zero-padded seconds: 125 gives 2:05, and negatives show
            // 0:00.
            Assert.Equal(("2:05", "0:00"), (HorrorResultText.Time(125), HorrorResultText.Time(-3)));
            // Tip keys depend on the summary counts: 2 and 2 give the rhythm tip, 1 and 2 the
            // probe tip, a rampage with zeros the van tip, and a solved call none.
            Assert.Equal("shaman.horror.tip_rhythm", HorrorResultText.TipKey(new HorrorSummary(ShamanActivity.OutcomeTimeout, 0, 0, 1, 0, 2, 2, 0)));
            Assert.Equal("shaman.horror.tip_probe", HorrorResultText.TipKey(new HorrorSummary(ShamanActivity.OutcomeTimeout, 0, 0, 1, 0, 1, 2, 0)));
            Assert.Equal("shaman.horror.tip_van", HorrorResultText.TipKey(new HorrorSummary(ShamanActivity.OutcomeRampage, 0, 0, 1, 0, 0, 0, 0)));
            Assert.Null(HorrorResultText.TipKey(new HorrorSummary(ShamanActivity.OutcomeSolved, 3, 0, 1, 0, 5, 5, 0)));
            Assert.StartsWith("<b>Дух победил</b>\nДух свалил всех: печатей 1/3\n\nПечати: 1, охоты: 2, переносы логова: 0, падения: 1, время 1:10\nДух: Обжора жадный",
                HorrorResultText.Build(new HorrorSummary(ShamanActivity.OutcomeRampage, 1, 2, 1, 0, 0, 0, 70), "Обжора", "жадный"));

            // Warning to Hunting plays sting 12; no change of state plays none, byte.MaxValue.
            Assert.Equal((byte)12, HorrorAudioRules.StingFor(HorrorThreat.Warning, HorrorThreat.Hunting));
            Assert.Equal(byte.MaxValue, HorrorAudioRules.StingFor(HorrorThreat.Hunting, HorrorThreat.Hunting));
            // The heartbeat quickens to 0.38 seconds in a hunt at these values and is off while
            // watching.
            Assert.Equal(0.38f, HorrorAudioRules.HeartbeatInterval(HorrorThreat.Hunting, 30f, 3f), 3);
            Assert.Equal(0f, HorrorAudioRules.HeartbeatInterval(HorrorThreat.Watching, 30f, 3f));
        }

        [Fact]
        public void TheSoundBankSynthesisesEverySoundOnceWithinFullScale()
        {
            // Every sound index below Count must produce a clip named by its index.
            for (byte sound = 0; sound < ShamanSounds.Count; sound++)
            {
                AudioClip clip = ShamanSounds.Get(sound);
                // Get returns the same clip object on repeated calls, so each sound is synthesised
                // once and cached.
                Assert.Same(clip, ShamanSounds.Get(sound));
                Assert.Equal("Shaman_" + sound, clip.name);
                var samples = new float[clip.samples];
                clip.GetData(samples, 0);
                float peak = samples.Max(Mathf.Abs);
                // Each clip's peak lies between 0.05 and just over 0.95, so it is audible and
                // never clips.
                Assert.InRange(peak, 0.05f, 0.9501f);
            }
            // The drone is eight seconds long.
            Assert.Equal(8f, ShamanSounds.Get(ShamanSounds.Drone).length, 3);
            // An unknown index such as 200 gives the same samples as the Bad sound.
            Assert.Equal(ShamanSounds.Samples(200), ShamanSounds.Samples(ShamanSounds.Bad));
            // Limit scales a buffer whose peak exceeds 0.95 down to 0.95 and keeps its shape: 1.9
            // and −0.5 become 0.95 and −0.25; quieter buffers are unchanged.
            Assert.Equal(new[] { 0.95f, -0.25f }, ShamanSounds.Limit(new[] { 1.9f, -0.5f }));
            Assert.Equal(new[] { 0.5f }, ShamanSounds.Limit(new[] { 0.5f }));
        }
    }

    public class ShamanRuleTests : PlayerTest
    {
        [Fact]
        public void SanityIsKeptExactlyOnTheServerRoundedUpForClientsAndForgetsLeavers()
        {
            // Clients 1 and 2 start at full sanity; the drain reaches only client 1 by its
            // predicate, yet reads back as 100 because client values are rounded up.
            var sanity = new GameObject("Sanity").AddComponent<ShamanSanity>();
            sanity.ServerReset(new[] { 1, 2 });
            sanity.ServerDrain(30f, 1.5f, id => id == 1);
            Assert.Equal((100f, 100f), (sanity.Of(1), sanity.Of(2)));
            // The scare at the origin reaches only client 2, the one with a position; at distance
            // 0 he loses the full 5.
            sanity.ServerScare(Vector3.zero, 6f, 5f, id => id == 2 ? Vector3.zero : null);
            Assert.Equal((100f, 95f), (sanity.Of(1), sanity.Of(2)));
            // A long drain empties client 1; a gain for unknown client 3 changes nothing.
            sanity.ServerDrain(6000f, 1.5f, id => id == 1);
            sanity.ServerGain(3, 30f);
            var hunted = new List<int> { 9 };
            // The hunted list is replaced by the clients at zero sanity: 9 is dropped and 1 is
            // added.
            sanity.ServerHunted(hunted);
            Assert.Equal(new[] { 1 }, hunted);
            sanity.ServerGain(1, 0.2f);
            // A gain of 0.2 from zero reads back as 1 after rounding up.
            Assert.Equal(1f, sanity.Of(1));
            sanity.ServerForget(1);
            // Forgetting removes the entry, and an unknown client reads as 100.
            Assert.Equal(new[] { 2 }, sanity._entries.Select(e => e.ClientId));
            Assert.Equal(100f, sanity.Of(7));
        }

        static ShamanCase Case(string location) => new() { Location = location };

        [Fact]
        public void CasesTurnWithinTheirLocationAndLocationsTurnOverTheAvailableOnes()
        {
            // A case without a location counts as the aal, so the aal has two cases, index 0 and
            // index 2.
            var cases = new[] { Case("aal"), Case("taiga-winter"), Case(null), Case("attic") };
            // The next case stays in the current case's location and wraps around; a lone case
            // returns itself, an index out of range falls back to 0, and an empty list gives −1.
            Assert.Equal(2, ShamanCaseChoice.NextCase(cases, 0));
            Assert.Equal(0, ShamanCaseChoice.NextCase(cases, 2));
            Assert.Equal(1, ShamanCaseChoice.NextCase(cases, 1));
            Assert.Equal(0, ShamanCaseChoice.NextCase(cases, 9));
            Assert.Equal(-1, ShamanCaseChoice.NextCase(new ShamanCase[0], 0));

            // Locations are listed once each in first-seen order, with the null one folded into
            // the aal.
            Assert.Equal(new[] { "aal", "taiga-winter", "attic" }, ShamanCaseChoice.Locations(cases, null));
            // The next location jumps to the first case of the following location and wraps: from
            // the aal's second case to taiga's case 1, from taiga to the attic, and from the attic
            // back to case 0.
            Assert.Equal(1, ShamanCaseChoice.NextLocation(cases, 2, null));
            Assert.Equal(3, ShamanCaseChoice.NextLocation(cases, 1, null));
            Assert.Equal(0, ShamanCaseChoice.NextLocation(cases, 3, null));
            // With only the aal available, an aal case keeps its index and any other goes to 0;
            // with none available the answer is 0.
            Assert.Equal(2, ShamanCaseChoice.NextLocation(cases, 2, l => l == "aal"));
            Assert.Equal(0, ShamanCaseChoice.NextLocation(cases, 1, l => l == "aal"));
            Assert.Equal(0, ShamanCaseChoice.NextLocation(cases, -1, l => false));
            // CountIn counts the null-location case as the aal.
            Assert.Equal(2, ShamanCaseChoice.CountIn(cases, "aal"));
        }

        [Fact]
        public void TheVoteNeedsAMajorityBesidesThePossessedWhoScoresOnlyIfItFails()
        {
            var participants = new[] { 1, 2, 3, 4 };
            // Player 4 is the possessed; players 1 and 2 voted for him, and he voted for 1.
            var votes = new Dictionary<int, int> { [1] = 4, [2] = 4, [4] = 1 };
            // Until player 3 has voted not everyone has; every participant, the possessed
            // included, must vote.
            Assert.False(PossessedVote.AllVoted(votes, participants, 4));
            votes[3] = 2;
            Assert.True(PossessedVote.AllVoted(votes, participants, 4));
            // With 3 voting for 2, two of the three non-possessed votes name 4: a majority, so
            // guessed. When 2 switches to 3 it is no longer guessed.
            Assert.True(PossessedVote.Guessed(votes, 4));
            votes[2] = 3;
            Assert.False(PossessedVote.Guessed(votes, 4));
            // The possessed's own vote does not count toward the guess.
            Assert.False(PossessedVote.Guessed(new Dictionary<int, int> { [4] = 1 }, 4));
            // The possessed gets 100 only when not guessed; a teammate gets 50 only when guessed.
            Assert.Equal((100, 0, 0, 50), (PossessedVote.BonusFor(4, 4, false), PossessedVote.BonusFor(4, 4, true), PossessedVote.BonusFor(1, 4, false), PossessedVote.BonusFor(1, 4, true)));
        }

        [Fact]
        public void SanityDrainsByTheMinuteFrightsHalveAtTheEdgeTeaRestoresAndOnlyZeroIsHunted()
        {
            // Drain is per minute: 0.5 over 12 seconds takes 0.1 from 100.
            Assert.Equal(99.9f, ShamanSanityRules.Drain(100f, 0.5f, 12f), 3);
            // Drain never goes below 0.
            Assert.Equal(0f, ShamanSanityRules.Drain(0.05f, 60f, 1f));
            // A scare of 20 with radius 10 takes 15 at distance 5 and 10 at the edge, halving
            // there, and nothing beyond the radius.
            Assert.Equal(85f, ShamanSanityRules.Scare(100f, 5f, 10f, 20f), 3);
            Assert.Equal(90f, ShamanSanityRules.Scare(100f, 10f, 10f, 20f), 3);
            Assert.Equal(100f, ShamanSanityRules.Scare(100f, 10.1f, 10f, 20f));
            // Tea clamps the result between 0 and 100.
            Assert.Equal((100f, 0f), (ShamanSanityRules.Tea(90f, 30f), ShamanSanityRules.Tea(5f, -10f)));
            // Only exactly zero sanity is hunted; 0.01 is not.
            Assert.True(ShamanSanityRules.IsHunted(0f));
            Assert.False(ShamanSanityRules.IsHunted(0.01f));

            // Footprints are found with flour, and cold shows by presence alone without any tool.
            Assert.Equal("flour", ShamanEvidenceRules.ToolFor(ShamanEvidence.Footprints));
            Assert.False(ShamanEvidenceRules.Reveals(ShamanEvidence.Cold, null));
            Assert.True(ShamanEvidenceRules.RevealedByPresence(ShamanEvidence.Cold));
        }
    }
}

