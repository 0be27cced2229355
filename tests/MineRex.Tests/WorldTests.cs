/*
 * Tests for the world's systems. WorldTest builds on NetworkTest: it hosts a session, waits for
 * the world scene, then gives tests helpers to move the host's player, add a main camera, find
 * objects, wait for worker-thread loads and call non-public RPCs by reflection. The scene tests
 * step frames and check what the systems did to lighting, materials, colliders, audio, pack sync,
 * bounds and zone culling. The math and rule classes call static functions with worked numbers and
 * need no scene. Shared state comes through the static Manager, ServiceLocator, Log and the static
 * WorldBounds.Rescues counter. Any test that reads HostPlayer or Cycle must call HostWorld first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Delegating;
using MineRex.Core;
using MineRex.Data;
using MineRex.Networking;
using MineRex.World;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The world's systems as the host's "WorldNew" holds them: the program starts, hosts a
    /// session and takes it into the world as the menu's host button does.
    /// </summary>
    public abstract class WorldTest : NetworkTest
    {
        /// <summary>
        /// Id of the pack the world's wall is expected to show and the host to announce under the
        /// type props. The sync tests look it up in the content registry and send chunks under it.
        /// </summary>
        protected const string WallPack = "minerex.wall";

        /// <summary>
        /// Looks the cycle up again on every read, so it returns whichever DayNightCycle the loaded
        /// world holds, or null before HostWorld has run.
        /// </summary>
        protected static DayNightCycle Cycle => UnityEngine.Object.FindAnyObjectByType<DayNightCycle>();

        /// <summary>Starts the program, hosts and lets the world load for everyone.</summary>
        protected void HostWorld()
        {
            HostInWorld();
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            // One extra frame after the scene check gives the world's objects an update before a
            // test reads them.
            Frames(1);
        }

        /// <summary>The host's own player, as the world's systems read it.</summary>
        protected static IPlayerAvatar HostPlayer => Manager.ClientManager.Connection.FirstObject.GetComponent<IPlayerAvatar>();

        /// <summary>Takes the host's player to <paramref name="position"/> (the move lands on the next frame).</summary>
        protected static void Stand(Vector3 position)
        {
            // The teleport goes through the server. Two frames are stepped: one for the move to
            // land and one more update of the world's systems at the new spot.
            HostPlayer.ServerTeleport(position, Quaternion.identity);
            Frames(2);
        }

        /// <summary>A view from <paramref name="position"/> where no player looks: a main camera.</summary>
        protected static Camera Eye(Vector3 position)
        {
            // The MainCamera tag is what makes Camera.main return this object, so anything that
            // follows the main camera picks it up.
            var go = new GameObject("Eye") { tag = "MainCamera" };
            go.transform.position = position;
            return go.AddComponent<Camera>();
        }

        /// <summary>
        /// GameObject.Find only returns active objects, so a missing or inactive name makes this
        /// throw instead of returning null.
        /// </summary>
        protected static T Find<T>(string name) where T : Component => GameObject.Find(name).GetComponent<T>();

        /// <summary>Steps frames until the condition holds (file loads finish on a worker thread).</summary>
        protected static void Until(Func<bool> condition, int frames = 500)
        {
            // The condition is checked before each step and the loop stops early once it holds.
            // With the default of 500 steps, a load that never finishes fails the assert below
            // instead of hanging.
            for (int i = 0; i < frames && !condition(); i++)
            {
                Frames(1);
                // The short sleep gives the worker thread real time to run, since stepping frames
                // alone may not.
                System.Threading.Thread.Sleep(1);
            }
            // The condition is evaluated once more here, so a result that arrives during the last
            // step still passes.
            Assert.True(condition());
        }

        /// <summary>Sends one of a behaviour's RPCs as the client a test speaks for would.</summary>
        protected static void Rpc(object behaviour, string method, params object[] args)
        {
            // Only non-public instance methods are looked up, and the name must be unique among
            // them. When fewer arguments are given than the method takes, exactly one null is
            // appended, so a method missing two or more arguments would still fail to match.
            MethodInfo rpc = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            // A server RPC's trailing caller is left null, for the code step to fill.
            rpc.Invoke(behaviour, rpc.GetParameters().Length > args.Length ? args.Append(null).ToArray() : args);
        }
    }

    /// <summary>
    /// Scene-level tests: each one hosts a world, steps frames and checks what the world's systems
    /// did.
    /// </summary>
    public class WorldJobTests : WorldTest
    {
        [Fact]
        public void TheDayRunsFromTheServersTickAndLightsTheWorldByTheHour()
        {
            HostWorld();
            DayNightCycle cycle = Cycle;
            DayCycleConfig config = cycle.Config;
            // The cycle is expected to register itself as the world clock and to be set up on both
            // the server and the client side, since the host is both.
            Assert.Same(cycle, ServiceLocator.Get<IWorldClock>());
            Assert.True(cycle.IsServerInitialized && cycle.IsClientInitialized);
            float start = cycle.Hour;
            Assert.Equal(config.StartHour, start, 0.01f);

            Frames(60, 1f);

            // 60 s of a 24-minute day is one game hour.
            float hour = cycle.Hour;
            Assert.Equal(start + 1f, hour, 0.01f);
            Light sun = RenderSettings.sun;
            Assert.Equal("Sun", sun.name);
            // A quaternion and its negation are the same rotation, so the absolute dot product is
            // compared against nearly 1 instead of comparing the rotations directly.
            Assert.True(Mathf.Abs(Quaternion.Dot(DayCycleMath.SunRotation(hour, config.SunAzimuth), sun.transform.rotation)) > 0.99999f);
            Assert.Equal(config.NoonIntensity, sun.intensity, 0.001f);
            Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
            Assert.Equal(config.DayAmbient, RenderSettings.ambientLight);
            Assert.Same(cycle.SkyMaterialForTests, RenderSettings.skybox);
            Assert.Equal("DayNightSky", RenderSettings.skybox.name);
            Assert.Equal(config.DayExposure, RenderSettings.skybox.GetFloat("_Exposure"), 0.001f);
            Assert.Equal(FogMode.ExponentialSquared, RenderSettings.fogMode);
            Assert.Equal(config.DayFogDensity, RenderSettings.fogDensity, 0.0001f);

            // Forcing midnight through the override tests the night branch without stepping a
            // whole day; one frame lets the cycle apply it.
            cycle.HourOverride = 0f;
            Frames(1);

            Assert.Equal(config.MoonColor, sun.color);
            Assert.Equal(config.MoonIntensity, sun.intensity, 0.001f);
            Assert.Equal(config.NightAmbient, RenderSettings.ambientLight);
            Assert.Equal(config.NightFog, RenderSettings.fogColor);
            Assert.Equal(config.NightExposure, RenderSettings.skybox.GetFloat("_Exposure"), 0.001f);
        }

        [Fact]
        public void TheHostTogglesTheSeasonForEveryoneAndAnotherPlayerCannot()
        {
            HostWorld();
            ISeasonService season = ServiceLocator.Get<ISeasonService>();
            Renderer ground = Find<Renderer>("Land");
            Renderer river = Find<Renderer>("River");
            var snowfall = UnityEngine.Object.FindAnyObjectByType<ParticleSystem>();
            int changes = 0;
            season.Changed += () => changes++;
            Assert.True(season.CanToggle);
            Assert.False(season.IsWinter);
            Assert.Equal("Grass", ground.sharedMaterial.name);

            // A simulated second client asks for the toggle first. The request is expected to be
            // refused, so neither the season nor the Changed count moves.
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            using (RpcCaller.SpeakFor(guest)) season.RequestToggle();
            Assert.False(season.IsWinter);
            Assert.Equal(0, changes);

            // Outside SpeakFor the call comes from the host, who may toggle. One frame lets the
            // change spread before materials and colliders are checked.
            season.RequestToggle();
            Frames(1);

            Assert.True(season.IsWinter);
            Assert.Equal(1, changes);
            Assert.Equal("Snow", ground.sharedMaterial.name);
            Assert.Equal("Ice", river.sharedMaterial.name);
            Assert.True(river.transform.Find("IceFloor").GetComponent<Collider>().enabled);
            Assert.False(river.transform.Find("RiverBank").GetComponent<Collider>().enabled);
            // GameObject.Find sees only active objects, which is why the hole counts as shown here
            // and as hidden by the null check further down.
            Assert.True(GameObject.Find("IceHole").activeSelf);
            Assert.True(snowfall.isPlaying);
            // The snowfall is expected to sit 6 units above the main camera.
            Assert.Equal(Camera.main.transform.position + Vector3.up * 6f, snowfall.transform.position);

            // No frame is stepped after this second toggle, so the switch back to summer must
            // already be applied when the call returns.
            season.RequestToggle();

            Assert.False(season.IsWinter);
            Assert.Equal("Grass", ground.sharedMaterial.name);
            Assert.Equal("Water", river.sharedMaterial.name);
            Assert.True(river.transform.Find("RiverBank").GetComponent<Collider>().enabled);
            Assert.Null(GameObject.Find("IceHole"));
            Assert.False(snowfall.isPlaying);
        }

        [Fact]
        public void TheDoorSlidesOpenForABodyWithSoundAndClosesAfterItLeaves()
        {
            HostWorld();
            var door = UnityEngine.Object.FindAnyObjectByType<AutoDoor>();
            Transform leafA = door.transform.Find("LeafA"), leafB = door.transform.Find("LeafB");
            Assert.Equal(0f, door.Fraction);
            Assert.True(leafA.GetComponent<Collider>().enabled);

            // Standing 3 units in front of the door counts as a body near it. The opening sound
            // object must already exist after the two frames that Stand steps.
            Stand(door.transform.position + new Vector3(0f, 0f, -3f));
            Assert.NotNull(GameObject.Find("Sfx doorOpen"));
            // 90 frames are allowed for the leaves to travel all the way open.
            Frames(90);

            Assert.Equal(1f, door.Fraction);
            // Open, the leaves sit 1 unit either side along local z. Their colliders are off so
            // the doorway lets the player through.
            Assert.Equal(new Vector3(0f, 1.5f, 1f), leafA.localPosition);
            Assert.Equal(new Vector3(0f, 1.5f, -1f), leafB.localPosition);
            Assert.False(leafA.GetComponent<Collider>().enabled);
            Assert.False(leafB.GetComponent<Collider>().enabled);

            // Moving the player back to the origin takes him out of the door's range. 60 * 4
            // frames are allowed for the door to wait and then close.
            Stand(Vector3.zero);
            Frames(60 * 4);

            Assert.Equal(0f, door.Fraction);
            Assert.Equal(new Vector3(0f, 1.5f, -1f), leafA.localPosition);
            Assert.True(leafA.GetComponent<Collider>().enabled);
            Assert.True(leafB.GetComponent<Collider>().enabled);
        }

        [Fact]
        public void LampsAndSignsLightUpAtNightAndTheTorchFlickers()
        {
            HostWorld();
            DayNightCycle cycle = Cycle;
            var lamps = UnityEngine.Object.FindAnyObjectByType<NightLamps>();
            var sign = UnityEngine.Object.FindAnyObjectByType<NightSwitchedLight>();
            Renderer head = Find<Renderer>("LampHead");
            var block = new MaterialPropertyBlock();
            // Noon is set first so the lamps and sign are known to be off before midnight is
            // forced. Two frames are stepped after each override.
            cycle.HourOverride = 12f;
            Frames(2);
            Assert.Equal(0, lamps.LitCount);
            Assert.False(sign.IsOn);

            cycle.HourOverride = 0f;
            Frames(2);

            // At midnight all three lamps are lit with full glow, and each enabled light carries
            // the configured lamp intensity.
            Assert.Equal(3, lamps.LampCount);
            Assert.Equal(3, lamps.LitCount);
            Assert.Equal(1f, lamps.GlowFactor);
            // Lights come from a pool, so only the enabled ones count as lit. One of them is
            // expected at x 0, z 10, 0.35 below a height of 4.
            Light[] lit = lamps.Pool.Where(l => l.enabled).ToArray();
            Assert.All(lit, l => Assert.Equal(cycle.Config.LampIntensity, l.intensity, 0.001f));
            Assert.Contains(lit, l => l.transform.position == new Vector3(0f, 4f - 0.35f, 10f));
            // The lamp head's glow is set through a property block rather than its shared
            // material, so the block is read back to check the emission colour.
            head.GetPropertyBlock(block);
            Assert.Equal(cycle.Config.LampColor * cycle.Config.LampGlow, block.GetColor("_EmissionColor"));
            Assert.True(sign.IsOn);
            Assert.Equal(2f, sign.CurrentIntensity, 0.001f);

            Light torch = Find<Light>("Torch");
            var seen = new HashSet<float>();
            // Over 30 frames the torch must stay within 25 percent of 1.5 (1.125 to 1.875) and
            // take more than 10 distinct values, which tells flicker apart from a fixed light.
            for (int i = 0; i < 30; i++)
            {
                Frames(1);
                seen.Add(torch.intensity);
                Assert.InRange(torch.intensity, 1.5f * 0.75f, 1.5f * 1.25f);
            }
            Assert.True(seen.Count > 10);
        }

        [Fact]
        public void NatureLayersAndTheSynthesisedLoopsFollowTheHour()
        {
            HostWorld();
            DayNightCycle cycle = Cycle;
            var nature = UnityEngine.Object.FindAnyObjectByType<NatureAmbience>();
            AudioSource birds = nature.transform.Find("Birds").GetComponent<AudioSource>();
            AudioSource night = nature.transform.Find("Night").GetComponent<AudioSource>();
            AudioSource wind = cycle.transform.Find("Wind").GetComponent<AudioSource>();
            AudioSource crickets = cycle.transform.Find("Crickets").GetComponent<AudioSource>();
            // Every volume is expected to be scaled by the player's ambient volume setting, or by
            // 1 when no settings are loaded.
            float ambient = SettingsService.CurrentOrNull()?.AmbientVolume ?? 1f;
            cycle.HourOverride = 12f;
            Frames(1);

            // At noon four layers are active and the birds play at 0.10 times the ambient volume.
            // The wind clip is synthesised and loops; the crickets play, but at zero volume.
            Assert.Equal(4, nature.ActiveLayers);
            Assert.True(birds.isPlaying);
            Assert.False(night.isPlaying);
            Assert.Equal(0.10f * ambient, birds.volume, 0.0001f);
            // A synthesised clip holds exactly one loop: SampleRate times LoopSeconds samples, cut
            // to an int.
            Assert.Equal((int)(AmbientSynth.SampleRate * AmbientSynth.LoopSeconds), wind.clip.samples);
            Assert.True(wind.isPlaying && wind.loop && crickets.isPlaying);
            Assert.Equal(cycle.Config.WindVolume * ambient, wind.volume, 0.0001f);
            Assert.Equal(0f, crickets.volume);

            // At midnight the birds give way to the night layer at 0.09. The wind drops to half
            // its configured volume and the crickets rise to theirs.
            cycle.HourOverride = 0f;
            Frames(1);

            Assert.Equal(4, nature.ActiveLayers);
            Assert.False(birds.isPlaying);
            Assert.True(night.isPlaying);
            Assert.Equal(0.09f * ambient, night.volume, 0.0001f);
            Assert.Equal(cycle.Config.WindVolume * 0.5f * ambient, wind.volume, 0.0001f);
            Assert.Equal(cycle.Config.CricketsVolume * ambient, crickets.volume, 0.0001f);
        }

        [Fact]
        public void TheWallShowsTheShippedPackWhichTheHostHandsToAPlayerWhoLacksIt()
        {
            HostWorld();
            var wall = UnityEngine.Object.FindAnyObjectByType<PackWall>();
            var sync = ServiceLocator.Get<PackSessionSync>();
            // The pack loads from disk on a worker thread, so the test waits until both the image
            // and the sound are in before checking the wall.
            Until(() => wall.IsImageShown && wall.HasSound);
            Assert.Equal(WallPack, wall.ShownPackId);
            Assert.Equal("Привет от MineRex", wall.GetComponentInChildren<TMP_Text>().text);
            Assert.Null(wall.Error);
            Assert.True(ContentRegistry.GetOrCreate().TryGet(WallPack, out ContentPack pack));
            // The props entry must carry the wall's id, version 1 and the same hash as the pack on
            // disk.
            Assert.True(sync.TryGetAnnounced("props", out PackAnnouncement announced));
            Assert.Equal((WallPack, 1, pack.Hash), (announced.Id, announced.Version, announced.Hash));
            Assert.Equal(PackSyncStatus.Same, sync.GetStatus(WallPack));
            // Client 0 is the host's own client, which already has the pack. Both its own status
            // and the server's view of it are therefore Same.
            Assert.Equal(PackSyncStatus.Same, sync.ServerStatusOf(0, WallPack));

            AudioSource sound = wall.GetComponent<AudioSource>();
            Assert.False(sound.isPlaying);
            // The test expects the wall's sound to start once the player stands at z -17.5.
            Stand(new Vector3(0f, 0f, -17.5f));
            Assert.True(sound.isPlaying);

            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            // A new guest has reported nothing yet, so the server knows no status for it.
            Assert.Equal(PackSyncStatus.Unknown, sync.ServerStatusOf(guest.ClientId, WallPack));
            using (RpcCaller.SpeakFor(guest)) Rpc(sync, "ServerRequestPackRpc", WallPack);

            // The chunks go to the guest alone; its game puts them together into the pack.
            var chunks = guest.TargetRpcs.Where(r => r.Method == "TargetPackChunk").Select(r => r.Args).ToList();
            // Each captured chunk's arguments are read by position: 2 is the chunk number, 3 the
            // chunk count and 4 the bytes. The broken-transfer test uses the same order when it
            // calls TargetPackChunk by hand.
            var assembler = new ChunkAssembler((int)chunks[0][3]);
            foreach (object[] chunk in chunks) Assert.True(assembler.Add((int)chunk[2], (byte[])chunk[4]));
            // The guest's copy is unpacked into a folder of its own under DataPath, with the
            // host's hash passed along. The host's received folder stays untouched, which the last
            // assert confirms.
            string received = PackBundle.Unpack(assembler.Assemble(), Path.Combine(DataPath, "Guest"), WallPack, pack.Hash, int.MaxValue, out _);
            Assert.True(File.Exists(Path.Combine(received, "manifest.json")));
            // The unpacked image must match the host's file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(pack.Folder, "image.png")), File.ReadAllBytes(Path.Combine(received, "image.png")));
            Assert.Contains(Log, l => l.StartsWith($"[Content] пересылаю пак «{WallPack}» игроку #{guest.ClientId}"));
            Assert.False(Directory.Exists(Path.Combine(ContentRegistry.ReceivedRoot, "props", WallPack)));
        }

        [Fact]
        public void APlayerOutsideTheWorldIsBroughtBackAndOnlyTheCamerasZoneIsDrawn()
        {
            HostWorld();
            IPlayerAvatar player = HostPlayer;
            // Rescues is a static counter, so the test compares against its value before the fall
            // instead of expecting a fixed number.
            int rescues = WorldBounds.Rescues;
            // Forty frames let the server record a safe position for the player before he is
            // moved.
            Frames(40);
            Vector3 safe = player.Position;

            // A drop to y -60 puts him outside every zone.
            Stand(new Vector3(0f, -60f, 0f));
            Frames(40);

            // Back where the server last saw the player safely inside, set on the ground again.
            Assert.True(Vector3.Distance(safe, player.Position) < 0.1f);
            Assert.Equal(rescues + 1, WorldBounds.Rescues);

            var zones = UnityEngine.Object.FindAnyObjectByType<ZoneVisibility>();
            Renderer ground = Find<Renderer>("Land"), hall = Find<Renderer>("HallFloor");
            // Only the zone holding the camera is drawn. In the hub the hall's floor is forced off
            // and the land stays on; in the hall it is the other way round.
            Assert.Equal("hub", zones.Current.Name);
            Assert.True(hall.forceRenderingOff);
            Assert.False(ground.forceRenderingOff);

            Stand(new Vector3(350f, 0.95f, 0f));
            Assert.Equal("hall", zones.Current.Name);
            Assert.True(ground.forceRenderingOff);
            Assert.False(hall.forceRenderingOff);
            // The hall's floor holds him.
            Frames(60);
            // Between 0.8 and 1 is where the player is expected to rest on the hall's floor after
            // 60 frames.
            Assert.InRange(player.Position.y, 0.8f, 1f);
        }

        [Fact]
        public void TheMarkersLabelFollowsTheLanguage()
        {
            HostWorld();
            var label = UnityEngine.Object.FindAnyObjectByType<LocalizedText>();
            TMP_Text text = label.GetComponent<TMP_Text>();
            // The label starts on the pack wall's key in the default language. SetLanguage must
            // refresh it at once without a frame, and SetKey shows the new key's text with its
            // placeholder left unfilled.
            Assert.Equal("world.place.pack_wall", label.Key);
            Assert.Equal("Стена паков", text.text);

            Loc.SetLanguage("en");
            Assert.Equal("Pack wall", text.text);

            label.SetKey("pack.received");
            Assert.Equal("Pack \"{0}\" received from the host", text.text);
        }

        [Fact]
        public void TheStarsAndThePostEffectsFollowTheDaylight()
        {
            HostWorld();
            DayNightCycle cycle = Cycle;
            DayCycleConfig config = cycle.Config;
            Camera view = Camera.main;
            cycle.HourOverride = 12f;
            Frames(60);
            HubPostFx fx = cycle.PostFxForTests;
            SkyStars stars = cycle.StarsForTests;
            // The post effects live on a global volume at priority 10 with ACES tonemapping. The
            // main camera must have post-processing turned on for them to show.
            Volume volume = fx.GetComponent<Volume>();
            Assert.True(volume.isGlobal);
            Assert.Equal(10f, volume.priority);
            Assert.True(fx.IsAcesTonemapped);
            Assert.True(view.GetUniversalAdditionalCameraData().renderPostProcessing);
            Assert.Equal(config.BloomDay, fx.BloomIntensity, 0.001f);
            Assert.Equal(config.VignetteDay, fx.VignetteIntensity, 0.001f);
            Assert.Equal(config.SaturationDay, fx.Saturation, 0.001f);
            Assert.False(stars.Visible);

            cycle.HourOverride = 0f;
            Frames(1);

            Assert.Equal(config.BloomNight, fx.BloomIntensity, 0.001f);
            Assert.Equal(config.VignetteNight, fx.VignetteIntensity, 0.001f);
            Assert.Equal(config.SaturationNight, fx.Saturation, 0.001f);
            Assert.True(stars.Visible);
            Assert.Equal(1f, stars.Alpha);
            // The star dome follows the camera's position.
            Assert.Equal(view.transform.position, stars.transform.position);
            // Each star is expected to be one quad of four vertices in a single mesh.
            Assert.Equal(stars.StarCount * 4, stars.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        }
    }

    /// <summary>
    /// DayCycleMath is tested as plain functions, without a scene.
    /// </summary>
    public class DayCycleMathTests
    {
        [Fact]
        public void TheHourRunsFromTheStartHourWrapsAt24AndStandsStillWithoutADayLength()
        {
            // HourAt takes elapsed seconds, day length in seconds and start hour. 360 s of a 1440
            // s day is 6 hours, so 10 + 6 = 16. 1080 s is 18 hours, and 28 wraps to 4. A zero day
            // length keeps the start hour, with 26 wrapped to 2. A negative length also keeps it
            // at 10.
            Assert.Equal(16f, DayCycleMath.HourAt(360f, 1440f, 10f), 0.001f);
            Assert.Equal(4f, DayCycleMath.HourAt(1080f, 1440f, 10f), 0.001f);
            Assert.Equal(2f, DayCycleMath.HourAt(500f, 0f, 26f), 0.001f);
            Assert.Equal(10f, DayCycleMath.HourAt(500f, -5f, 10f), 0.001f);
        }

        [Fact]
        public void TheSunRisesAtSixStandsHighAtNoonAndDaylightBlendsAcrossTheTwilight()
        {
            // The three points fit 15 degrees per hour from sunrise at 6: 0 at 6, 90 at noon, -90
            // at midnight. At noon the rotation points the sun's forward axis straight down,
            // whatever the azimuth.
            Assert.Equal(0f, DayCycleMath.SunElevation(6f), 0.001f);
            Assert.Equal(90f, DayCycleMath.SunElevation(12f), 0.001f);
            Assert.Equal(-90f, DayCycleMath.SunElevation(0f), 0.001f);
            Assert.Equal(-1f, (DayCycleMath.SunRotation(12f, 30f) * Vector3.forward).y, 0.001f);
            Assert.Equal(0f, (DayCycleMath.SunRotation(6f, 30f) * Vector3.forward).y, 0.001f);

            // The second argument sets the twilight blend. With 8, daylight is exactly 0.5 at
            // sunrise. With 0 it becomes a step: 0 at 6 and 1 just after.
            Assert.Equal(1f, DayCycleMath.Daylight(12f, 8f));
            Assert.Equal(0f, DayCycleMath.Daylight(0f, 8f));
            Assert.Equal(0.5f, DayCycleMath.Daylight(6f, 8f), 0.001f);
            Assert.Equal(1f, DayCycleMath.Daylight(6.1f, 0f));
            Assert.Equal(0f, DayCycleMath.Daylight(6f, 0f));
        }

        [Fact]
        public void SunsetColoursAreFullAtTheHorizonAndGoneOutsideTheBand()
        {
            // Golden is 1 at the 18:00 horizon and 0 at noon, outside the band. A band of 0 gives
            // 0 even at 6.
            Assert.Equal(1f, DayCycleMath.Golden(18f, 15f), 0.001f);
            Assert.Equal(0f, DayCycleMath.Golden(12f, 15f));
            Assert.Equal(0f, DayCycleMath.Golden(6f, 0f));
        }
    }

    /// <summary>
    /// Sky and post-effect blends are checked against a config created with its default values, not
    /// a loaded asset.
    /// </summary>
    public class SkyAndPostFxMathTests
    {
        static readonly DayCycleConfig Config = ScriptableObject.CreateInstance<DayCycleConfig>();

        /// <summary>
        /// Smoothstep, 3t² − 2t³, used to compute expected blends; Smooth(0.9) = 0.81 × 1.2 =
        /// 0.972.
        /// </summary>
        static float Smooth(float t) => t * t * (3f - 2f * t);

        [Fact]
        public void TheSkyIsTheDaysAtNoonTheNightsAtMidnightAndClampsItsInputs()
        {
            // Evaluate takes daylight and a dusk amount. At daylight 1 every value is the day's
            // and there are no stars. At 0 every value is the night's, with full stars and no sun
            // disc.
            SkyState day = SkyMath.Evaluate(Config, 1f, 0f);
            Assert.Equal(Config.SkyDayTint, day.SkyTint);
            Assert.Equal(Config.DayExposure, day.Exposure, 0.0001f);
            Assert.Equal(Config.DaySunSize, day.SunSize, 0.0001f);
            Assert.Equal(Config.DayFog, day.Horizon);
            Assert.Equal(Config.DayFogDensity, day.FogDensity, 0.00001f);
            Assert.Equal(0f, day.StarAlpha);

            SkyState night = SkyMath.Evaluate(Config, 0f, 0f);
            Assert.Equal(Config.SkyNightTint, night.SkyTint);
            Assert.Equal(Config.NightAtmosphere, night.Atmosphere, 0.0001f);
            Assert.Equal(0f, night.SunSize);
            Assert.Equal(Config.NightFog, night.Horizon);
            Assert.Equal(1f, night.StarAlpha);

            // Out-of-range inputs are clamped: daylight 2 and dusk -1 give the same tint as 1 and
            // 0.
            Assert.Equal(day.SkyTint, SkyMath.Evaluate(Config, 2f, -1f).SkyTint);
        }

        [Fact]
        public void StarsFadeInBelowTheThresholdAndDuskTintsTheHorizon()
        {
            // Stars show below daylight 0.4: at 0.2 they are half there.
            Assert.Equal(0.5f, SkyMath.Evaluate(Config, 0.2f, 0f).StarAlpha, 0.001f);

            // At half daylight on the horizon the dusk shade is full, over a nearly full day.
            SkyState dusk = SkyMath.Evaluate(Config, 0.5f, 1f);
            // The expected horizon blends night towards a day colour already fully tinted by dusk
            // (a Lerp by 1), weighted by Smooth(0.9) = 0.972.
            Assert.Equal(Color.Lerp(Config.NightFog, Color.Lerp(Config.DayFog, Config.DuskFog, 1f), Smooth(0.9f)), dusk.Horizon);
            Assert.Equal(Mathf.Lerp(Config.NightAtmosphere, Mathf.Lerp(Config.DayAtmosphere, Config.DuskAtmosphere, 1f), Smooth(0.9f)),
                dusk.Atmosphere, 0.0001f);
        }

        [Fact]
        public void LampsComeOnAsDaylightFallsEvenWithTheThresholdsSwapped()
        {
            // With the default thresholds the lamps are off at daylight 0.8, fully on at 0.05 and
            // partway at 0.4.
            Assert.Equal(0f, SkyMath.NightFactor(Config, 0.8f));
            Assert.Equal(1f, SkyMath.NightFactor(Config, 0.05f));
            Assert.InRange(SkyMath.NightFactor(Config, 0.4f), 0.01f, 0.99f);

            DayCycleConfig swapped = ScriptableObject.CreateInstance<DayCycleConfig>();
            // The private threshold fields are set by reflection so that the on-threshold (0.1)
            // sits below the full-on threshold (0.3). NightFactor must still give 1 at 0.2 and 0
            // at 0.5.
            typeof(DayCycleConfig).GetField("_lampsOnBelowDaylight", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(swapped, 0.1f);
            typeof(DayCycleConfig).GetField("_lampsFullBelowDaylight", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(swapped, 0.3f);
            Assert.Equal(1f, SkyMath.NightFactor(swapped, 0.2f));
            Assert.Equal(0f, SkyMath.NightFactor(swapped, 0.5f));
        }

        [Fact]
        public void PostEffectsAreTheDaysTheNightsAndWarmAtDusk()
        {
            PostFxState day = PostFxMath.Evaluate(Config, 1f, 0f);
            Assert.Equal(Config.BloomDay, day.BloomIntensity, 0.0001f);
            Assert.Equal(Config.VignetteDay, day.Vignette, 0.0001f);
            Assert.Equal(Config.SaturationDay, day.Saturation, 0.0001f);
            Assert.Equal(Config.FilterDay, day.ColorFilter);
            // At full day, bloom threshold, scatter and exposure are taken straight from the
            // config.
            Assert.Equal((Config.BloomThreshold, Config.BloomScatter, Config.PostExposure), (day.BloomThreshold, day.BloomScatter, day.Exposure));

            PostFxState night = PostFxMath.Evaluate(Config, 0f, 0f);
            Assert.Equal(Config.BloomNight, night.BloomIntensity, 0.0001f);
            Assert.Equal(Config.VignetteNight, night.Vignette, 0.0001f);
            Assert.Equal(Config.SaturationNight, night.Saturation, 0.0001f);
            Assert.Equal(Config.FilterNight, night.ColorFilter);

            // At half daylight with full dusk, the expected saturation and colour filter take the
            // same shape as the sky's horizon: night blended towards the dusk value by 0.972.
            PostFxState dusk = PostFxMath.Evaluate(Config, 0.5f, 1f);
            Assert.Equal(Mathf.Lerp(Config.SaturationNight, Mathf.Lerp(Config.SaturationDay, Config.SaturationDusk, 1f), Smooth(0.9f)),
                dusk.Saturation, 0.0001f);
            Assert.Equal(Color.Lerp(Config.FilterNight, Color.Lerp(Config.FilterDay, Config.FilterDusk, 1f), Smooth(0.9f)), dusk.ColorFilter);
        }
    }

    public class AmbientSynthTests
    {
        /// <summary>
        /// Samples in one loop, computed the same way the scene test checks the wind clip's length.
        /// </summary>
        static readonly int LoopSamples = (int)(AmbientSynth.SampleRate * AmbientSynth.LoopSeconds);

        [Fact]
        public void TheWindIsAnEightSecondLoopWithoutAClickAtTheSeam()
        {
            // The argument acts as a seed: equal seeds must give equal samples, a different one
            // different samples. The loudest sample is normalised to 0.7.
            float[] wind = AmbientSynth.WindSamples(1);
            Assert.Equal(LoopSamples, wind.Length);
            Assert.Equal(0.7f, wind.Max(Math.Abs), 0.0001f);
            Assert.Equal(wind, AmbientSynth.WindSamples(1));
            Assert.NotEqual(wind, AmbientSynth.WindSamples(2));

            // The jump from the last sample back to the first may be no larger than the largest
            // step inside the loop, so looping adds no click.
            float largestStep = 0f;
            for (int i = 1; i < wind.Length; i++) largestStep = Math.Max(largestStep, Math.Abs(wind[i] - wind[i - 1]));
            Assert.True(Math.Abs(wind[0] - wind[^1]) <= largestStep);
        }

        [Fact]
        public void CricketsTrillAtTheStartAndFallSilentBeforeTheLoopEnds()
        {
            float[] crickets = AmbientSynth.CricketSamples(2);
            Assert.Equal(LoopSamples, crickets.Length);
            Assert.Equal(0.7f, crickets.Max(Math.Abs), 0.0001f);
            // Some sample in the first quarter second must be non-zero, and the last quarter
            // second must be all zeros.
            Assert.Contains(crickets.Take(AmbientSynth.SampleRate / 4), s => s != 0f);
            Assert.All(crickets.Skip(LoopSamples - AmbientSynth.SampleRate / 4), s => Assert.Equal(0f, s));
        }
    }

    /// <summary>
    /// The numbers below only fit if the two vectors are the zone's corners: Hub spans 0 to 100 on
    /// x and z and 0 to 20 on y; Yard spans 90 to 150 on x and 0 to 50 on z.
    /// </summary>
    public class WorldBoundsMathTests
    {
        static readonly WorldZone Hub = new("hub", new Vector3(0f, 0f, 0f), new Vector3(100f, 20f, 100f));
        static readonly WorldZone Yard = new("yard", new Vector3(90f, 0f, 0f), new Vector3(150f, 20f, 50f));

        [Fact]
        public void SlackForgivesAStepOutsideAndANegativeOneKeepsAwayFromTheWalls()
        {
            // Slack widens the box: x -3 is 3 outside and forgiven by a slack of 4, while x -5 is
            // not. Negative slack shrinks it: x 2 lies within 3 of the wall, so it is refused. A
            // null zone contains nothing. IsSafe fails at y 1 because that point is within 3 of
            // the floor.
            Assert.True(WorldBoundsMath.Contains(Hub, new Vector3(-3f, 5f, 50f), 4f));
            Assert.False(WorldBoundsMath.Contains(Hub, new Vector3(-5f, 5f, 50f), 4f));
            Assert.False(WorldBoundsMath.Contains(Hub, new Vector3(2f, 5f, 50f), -3f));
            Assert.False(WorldBoundsMath.Contains(null, Vector3.zero, 100f));
            Assert.True(WorldBoundsMath.IsSafe(new[] { Hub }, new Vector3(50f, 5f, 50f), 3f));
            Assert.False(WorldBoundsMath.IsSafe(new[] { Hub }, new Vector3(50f, 1f, 50f), 3f));
        }

        [Fact]
        public void TheFirstZoneInOrderWinsAndAWorldWithoutZonesHasNoOutsideAndNoSafePoint()
        {
            // At x 95 the point lies in both zones, so Find returns whichever comes first in the
            // array. The point at x 140, z 90 is beyond both zones even with 4 of slack. With no
            // zones nothing counts as outside and no point is safe.
            Assert.Same(Hub, WorldBoundsMath.Find(new[] { Hub, Yard }, new Vector3(95f, 5f, 10f)));
            Assert.Same(Yard, WorldBoundsMath.Find(new[] { Yard, Hub }, new Vector3(95f, 5f, 10f)));
            Assert.Null(WorldBoundsMath.Find(null, Vector3.zero));
            Assert.True(WorldBoundsMath.IsOutside(new[] { Hub, Yard }, new Vector3(140f, 5f, 90f), 4f));
            Assert.False(WorldBoundsMath.IsOutside(new WorldZone[0], new Vector3(1e6f, 0f, 0f), 0f));
            Assert.False(WorldBoundsMath.IsSafe(new WorldZone[0], Vector3.zero, 0f));
        }
    }

    public class AutoDoorMathTests
    {
        [Fact]
        public void TheDoorMovesAtItsOwnPaceAndStopsAtTheEnds()
        {
            // Step moves the fraction by dt divided by the travel time: 1/60 over 1.2 s is 1/72,
            // upward when opening and downward when closing. It clamps at 1, and a zero travel
            // time jumps straight to the end.
            Assert.Equal(1f / 72f, AutoDoorMath.Step(0f, true, 1.2f, 1f / 60f), 0.00001f);
            Assert.Equal(0.5f - 1f / 72f, AutoDoorMath.Step(0.5f, false, 1.2f, 1f / 60f), 0.00001f);
            Assert.Equal(1f, AutoDoorMath.Step(0.99f, true, 1.2f, 1f));
            Assert.Equal(1f, AutoDoorMath.Step(0f, true, 0f, 0.01f));
        }

        [Fact]
        public void TheLeavesEaseAndLetPeopleThroughOnceOpenEnough()
        {
            // Ease leaves 0.5 in place, lags below the middle and clamps inputs above 1 to 1. The
            // leaves block passage while the fraction is below the threshold and stop blocking at
            // exactly 0.6.
            Assert.Equal(0.5f, AutoDoorMath.Ease(0.5f), 0.0001f);
            Assert.True(AutoDoorMath.Ease(0.2f) < 0.2f);
            Assert.Equal(1f, AutoDoorMath.Ease(2f));
            Assert.True(AutoDoorMath.BlocksPassage(0.59f, 0.6f));
            Assert.False(AutoDoorMath.BlocksPassage(0.6f, 0.6f));
        }
    }

    public class PackSessionSyncRuleTests : WorldTest
    {
        /// <summary>
        /// Writes a props pack with a caption, a zero-filled sound of the given size and a manifest
        /// listing both, then scans it with a registry of its own. The returned pack never enters
        /// the global registry, which lets the tests below announce a pack the host cannot serve.
        /// </summary>
        static ContentPack MakePack(string root, string id, int bytes)
        {
            string dir = Path.Combine(root, "props", id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "props.json"), "{\"caption\":\"x\",\"sound\":\"s.wav\"}");
            File.WriteAllBytes(Path.Combine(dir, "s.wav"), new byte[bytes]);
            File.WriteAllText(Path.Combine(dir, PackManifest.FileName),
                $"{{\"id\":\"{id}\",\"type\":\"props\",\"title\":\"T\",\"files\":[\"props.json\",\"s.wav\"]}}");
            var registry = new ContentRegistry(new[] { new ContentSource("elsewhere", root) });
            registry.Rescan();
            Assert.True(registry.TryGet(id, out ContentPack pack));
            return pack;
        }

        string Elsewhere => Path.Combine(DataPath, "Elsewhere");

        [Fact]
        public void TheSessionKeepsOnePackPerTypeAndAnnouncingItAgainChangesNothing()
        {
            HostWorld();
            var sync = ServiceLocator.Get<PackSessionSync>();
            Until(() => sync.Announced.Count == 1);
            int changes = 0;
            // _announced is the synced collection itself. Only changes raised on the server side
            // are counted.
            sync._announced.OnChange += (_, _, _, _, asServer) => changes += asServer ? 1 : 0;
            ContentRegistry.GetOrCreate().TryGet(WallPack, out ContentPack wall);

            // Announcing the pack that is already announced must raise no change.
            sync.ServerAnnounce(wall);
            Assert.Equal(0, changes);

            // A second props pack replaces the first, since the session keeps one per type;
            // withdrawing by type then empties it.
            sync.ServerAnnounce(MakePack(Elsewhere, "other.props", 10));
            Assert.Equal("other.props", Assert.Single(sync.Announced).Id);

            sync.ServerWithdraw("props");
            Assert.Empty(sync.Announced);
        }

        [Fact]
        public void APackTooBigForTheNetworkOrGoneFromTheHostIsUnavailable()
        {
            HostWorld();
            var sync = ServiceLocator.Get<PackSessionSync>();

            // 600 KB is over the 512 KB network limit that the message quotes. The pack is
            // unavailable both for the host's client and in the server's view of client 0.
            sync.ServerAnnounce(MakePack(Elsewhere, "big.props", 600 * 1024));
            Frames(1);
            Assert.Equal(PackSyncStatus.Unavailable, sync.GetStatus("big.props"));
            Assert.Contains("по сети — до 512 КБ", sync.LastMessage);
            Assert.Equal(PackSyncStatus.Unavailable, sync.ServerStatusOf(0, "big.props"));

            // This small pack exists only in MakePack's separate registry, so the host can't find
            // it, and the message gives that reason.
            sync.ServerAnnounce(MakePack(Elsewhere, "lost.props", 10));
            Frames(1);
            Assert.Equal(PackSyncStatus.Unavailable, sync.GetStatus("lost.props"));
            Assert.Contains("у хоста пак пропал", sync.LastMessage);
        }

        [Fact]
        public void OnlyAnnouncedPacksAreServedAndABrokenTransferLeavesThePackUnavailable()
        {
            HostWorld();
            var sync = ServiceLocator.Get<PackSessionSync>();
            Until(() => sync.Announced.Count == 1);
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            // After the rescan the hidden pack is in the host's Mods folder and registry, but it
            // was never announced, so the guest's request must not start a transfer.
            MakePack(Path.Combine(DataPath, "Mods"), "hidden.props", 10);
            ContentRegistry.GetOrCreate().Rescan();

            using (RpcCaller.SpeakFor(guest)) Rpc(sync, "ServerRequestPackRpc", "hidden.props");
            Assert.DoesNotContain(Log, l => l.Contains("пересылаю пак"));

            // A single three-byte chunk that claims to be the whole pack must leave the host's
            // client marking the pack unavailable, with nothing written to the received folder.
            Rpc(sync, "TargetPackChunk", Manager.ClientManager.Connection, WallPack, 0, 1, new byte[] { 1, 2, 3 });
            Assert.Equal(PackSyncStatus.Unavailable, sync.ServerStatusOf(0, WallPack));
            Assert.False(Directory.Exists(Path.Combine(ContentRegistry.ReceivedRoot, "props", WallPack)));
        }
    }

    public class WorldPartRuleTests : WorldTest
    {
        [Fact]
        public void APlayerWhoseSafePlaceIsNoLongerInTheWorldIsLeftWhereHeIs()
        {
            HostWorld();
            Frames(40);
            var bounds = UnityEngine.Object.FindAnyObjectByType<WorldBounds>();
            // FindZone with zero slack locates the hall zone at x 350, which then becomes the only
            // zone.
            WorldZone hall = WorldBounds.FindZone(new Vector3(350f, 0f, 0f), 0f);
            Assert.Equal("hall", hall.Name);
            // The player's last safe place, in the hub, is now outside every zone, so there is
            // nowhere to bring him back to.
            bounds.SetZones(new[] { hall }, bounds.OutsideSlack, 3f);
            int rescues = WorldBounds.Rescues;

            Stand(new Vector3(1000f, 0f, 0f));
            Vector3 outside = HostPlayer.Position;
            Frames(40);

            // With no ground out there he only falls.
            Assert.Equal((outside.x, outside.z), (HostPlayer.Position.x, HostPlayer.Position.z));
            Assert.Equal(rescues, WorldBounds.Rescues);
            // With only the hall left, the origin lies in no zone even with 4 of slack.
            Assert.Null(WorldBounds.FindZone(Vector3.zero, 4f));
        }

        [Fact]
        public void TheCameraLeavingEveryZoneKeepsTheLastOneDrawnAndSwitchingOffShowsAll()
        {
            // This test builds its own bounds, zones and camera without hosting. The bush at x 10
            // lies in the yard and the camera at x 120 in the cellar.
            var yard = new WorldZone("yard", Vector3.zero, new Vector3(50f, 10f, 50f));
            var cellar = new WorldZone("cellar", new Vector3(100f, 0f, 0f), new Vector3(150f, 10f, 50f));
            new GameObject("Bounds").AddComponent<WorldBounds>().SetZones(new[] { yard, cellar }, 4f, 3f);
            var zones = new GameObject("Zones").AddComponent<ZoneVisibility>();
            var bush = new GameObject("Bush").AddComponent<MeshRenderer>();
            bush.transform.position = new Vector3(10f, 1f, 10f);
            Camera eye = Eye(new Vector3(120f, 2f, 10f));
            Frames(1);
            Assert.Same(cellar, zones.Current);
            Assert.True(bush.forceRenderingOff);

            // At x 1000 the camera is in no zone; the cellar stays current and the bush stays
            // hidden.
            eye.transform.position = new Vector3(1000f, 2f, 0f);
            Frames(1);
            Assert.Same(cellar, zones.Current);
            Assert.True(bush.forceRenderingOff);

            // Disabling the component must show every renderer again straight away, without a
            // frame.
            zones.enabled = false;
            Assert.False(bush.forceRenderingOff);
        }

        [Fact]
        public void TheMarkerFadesOutCloseUpAndFacesTheCamera()
        {
            var marker = new GameObject("Marker").AddComponent<PlaceMarker>();
            var label = new GameObject("Label").AddComponent<TextMeshPro>();
            label.transform.SetParent(marker.transform, false);
            // Configure is given null and the label. VisibilityAt is 0 at 8 units, half at 12 and
            // full at 40.
            marker.Configure(null, label);
            Assert.Equal(0f, marker.VisibilityAt(8f));
            Assert.Equal(0.5f, marker.VisibilityAt(12f), 0.0001f);
            Assert.Equal(1f, marker.VisibilityAt(40f));

            // With a camera 40 units away along z, the marker is expected to scale to about 2 and
            // to turn its label so its forward axis points away from the camera.
            Eye(marker.transform.position + new Vector3(0f, 0f, 40f));
            Frames(1);
            Assert.Equal(2f, marker.transform.localScale.x, 0.05f);
            Assert.Equal(-1f, (marker.GetComponentInChildren<TMP_Text>().transform.rotation * Vector3.forward).z, 0.001f);
        }

        [Fact]
        public void AWallWithoutAPropsPackOrWithABrokenOneSaysSo()
        {
            // A props pack in Mods whose props.json holds only a caption, with no image or sound.
            string mine = Path.Combine(DataPath, "Mods", "props", "mine");
            Directory.CreateDirectory(mine);
            File.WriteAllText(Path.Combine(mine, "props.json"), "{\"caption\":\"только подпись\"}");
            File.WriteAllText(Path.Combine(mine, PackManifest.FileName), "{\"id\":\"my.props\",\"type\":\"props\",\"files\":[\"props.json\"]}");

            var go = new GameObject("Wall");
            go.AddComponent<MeshRenderer>();
            var caption = go.AddComponent<TextMeshPro>();
            var wall = go.AddComponent<PackWall>();
            // The wall's caption field is set by reflection before its first frame. The error,
            // which names the pack id and file, then shows in the caption.
            typeof(PackWall).GetField("_caption", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(wall, caption);
            Frames(1);
            Assert.Equal("my.props: props.json: нет ни картинки (image), ни звука (sound)", wall.Error);
            Assert.Equal(wall.Error, caption.text);

            var other = new GameObject("Other").AddComponent<PackWall>();
            // A wall pointed at a pack id that no registry holds is expected to report the missing
            // props pack.
            typeof(PackWall).GetField("_packId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(other, "nobody.props");
            Frames(1);
            Assert.Equal("Нет пака «props» — положите его в Mods/props", other.Error);
        }

        [Fact]
        public void NatureStaysSilentWithoutItsRecordingsAndALabelWithoutAKeyKeepsItsText()
        {
            // Replacing the resource table with an empty one leaves nothing for the nature layers
            // to load.
            Resources.Table = new Dictionary<string, UnityEngine.Object>();
            var go = new GameObject("Nature");
            // The object stays inactive while the component is added and its birds source is set,
            // so the component starts with the field already in place.
            go.SetActive(false);
            var nature = go.AddComponent<NatureAmbience>();
            typeof(NatureAmbience).GetField("_birds", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(nature, go.AddComponent<AudioSource>());
            go.SetActive(true);
            Frames(2);
            Assert.Equal(0, nature.ActiveLayers);

            // A LocalizedText added without a key must leave the existing text alone when the
            // language changes.
            var text = new GameObject("Sign").AddComponent<TextMeshPro>();
            text.text = "Вывеска";
            text.gameObject.AddComponent<LocalizedText>();
            Loc.SetLanguage("en");
            Assert.Equal("Вывеска", text.text);
        }
    }
}
