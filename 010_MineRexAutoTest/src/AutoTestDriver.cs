/*
 * Runs an automated multiplayer check in which two batch-mode processes, one hosting and one
 * joining, each run this same component and move through paired coroutine sequences. The sides
 * exchange no messages in this code; each waits on replicated state that the other side's actions
 * produce, such as participant counts, activity state, seat occupants and connection counts, so
 * the host and client step orders must stay matched. Each wait goes through Until, which sets the
 * shared _ok flag that callers test before going on. Check and Fail only add to _failures, which
 * becomes the process exit code, and every result is a prefixed log line that external tests read.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using MineRex.Activities;
using MineRex.Core;
using MineRex.UI;
using MineRex.Vehicles;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.AutoTest
{
    /// <summary>
    /// Автотест мультиплеера: поднимает сервер и клиент в ДВУХ процессах Unity на одной машине
    /// и гоняет активности через их методы.
    ///
    /// Сценарий:
    ///   хост:   запись активностей → игра → итоги → реванш → клиент выходит → зритель
    ///           → итоги → закрытие → реконнект клиента посреди игры
    ///   клиент: запись → игра → итоги → реванш → выход → зритель → итоги
    ///           → (комната: повторная запись и выход) → обрыв и подключение заново
    /// Отдельный режим — общая поездка на машине, падение толпы и статус кинотеатра.
    ///
    /// Аргумент -autotest работает только вместе с -batchmode. Нет аргумента — компонент молчит.
    /// </summary>
    public sealed class AutoTestDriver : MonoBehaviour
    {
        /// <summary>Все диагностические строки теста: тесты берут их из вывода процессов хоста и клиента.</summary>
        public const string LogPrefix = "[AutoTest] ";

        /// <summary>Потолок ожидания одного шага.</summary>
        const float StepTimeout = 30f;

        /// <summary>Потолок ожидания подключения и входа в мир.</summary>
        const float ConnectTimeout = 120f;

        const float SettleTime = 3f;

        const float LateJoinWait = 3f;

        /// <summary>Насколько клиента может унести с поля между итогами и реваншем.</summary>
        const float AwayFromField = 15f;

        /// <summary>
        /// Player names typed into the menu by each role; the host name also travels in the hits
        /// that knock down the crowd.
        /// </summary>
        const string HostName = "AutoHost";
        const string ClientName = "AutoClient";

        // Заезд: машина ставится в RideStart с поворотом на 90°, RideSeconds едет с газом
        // от теста, затем RideBrakeSeconds тормозит. Каждые RideSampleSeconds проверяются
        // скорость и то, что игроки остаются на своих сиденьях.
        private static readonly Vector3 RideStart = new(-35f, 0.5f, 205f);
        /// <summary>
        /// With RideSampleSeconds at 0.1, a full 15-second drive gives roughly 150 samples, far
        /// above the 60 that MonitorRide requires.
        /// </summary>
        const float RideSeconds = 12f, RideBrakeSeconds = 3f, RideSampleSeconds = 0.1f;
        /// <summary>
        /// RideMinSpeed is the peak speed, in units per second, that a ride must reach.
        /// RideMaxSeatGap is the largest allowed distance between the local avatar and its seat.
        /// </summary>
        const float RideMinSpeed = 15f, RideMaxSeatGap = 2f;
        /// <summary>
        /// Parsed command line, assigned by Boot right after AddComponent and before Start runs, so
        /// Start can read the role.
        /// </summary>
        AutoTestArgs _args;
        /// <summary>
        /// Filled by EnterWorld from the service locator; it stays null until then, hence the
        /// null-conditional Stop in Start.
        /// </summary>
        INetworkService _network;
        /// <summary>
        /// Count of Fail calls; any non-zero value turns into exit code 1 and also stops later
        /// phases that test it.
        /// </summary>
        int _failures;
        /// <summary>
        /// Result of the most recent Until or EnterRideSeat. Each caller must test it right after
        /// the yield, because the next wait overwrites it.
        /// </summary>
        bool _ok;

        /// <summary>
        /// Runs once after the first scene loads. It returns without side effects when no test role
        /// is given, or when the process is not in batch mode, in which case it only logs a
        /// warning.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = AutoTestArgs.Parse(System.Environment.GetCommandLineArgs());
            if (args.Role == AutoTestRole.None) return;
            if (!Application.isBatchMode)
            {
                Debug.LogWarning($"{LogPrefix}-autotest работает только с -batchmode (изоляция настроек и порт тестов).");
                return;
            }
            // Lets the test drive activities that would otherwise be held back as coming soon. It
            // is set before any runner is touched.
            ActivityRunner.IgnoreComingSoon = true;
            var go = new GameObject(nameof(AutoTestDriver));
            // The driver must survive the switches between menu and world scenes, including the
            // return to the menu during the reconnect step.
            DontDestroyOnLoad(go);
            go.AddComponent<AutoTestDriver>()._args = args;
        }

        /// <summary>
        /// Picks the ride scenario or the role's activity scenario, then shuts down. The exit code
        /// is 1 when any Fail happened, otherwise 0.
        /// </summary>
        IEnumerator Start()
        {
            Application.targetFrameRate = 60;
            Log($"start role={_args.Role}");
            if (_args.VehicleRide)
            {
                yield return RunVehicleRide();
            }
            else
            {
                yield return _args.Role == AutoTestRole.Host ? RunHost() : RunClient();
            }
            Log($"DONE failures={_failures}");
            _network?.Stop();
            // The one-second real-time pause lets the network stop and the final DONE line reach
            // the log before the process quits.
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit(_failures > 0 ? 1 : 0);
        }

        /// <summary>
        /// Both roles wait for the same replicated preparation status. Only the host injects the
        /// progress value, so a client passes only if the value arrives over the network.
        /// </summary>
        System.Collections.IEnumerator CheckCinemaPreparation()
        {
            // Обе стороны используют одну проверку состояния кинотеатра; внешнюю сеть ниже не проверяем.
            var screen = FindAnyObjectByType<MineRex.Cinema.CinemaScreen>();
            Check(screen != null, "нет кинотеатра для общего статуса");
            if (screen == null) yield break;

            // The fetcher, the screen's fetcher slot and its label are private, so the test
            // reaches them through reflection with instance non-public binding.
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            if (_args.Role == AutoTestRole.Host)
            {
                // Builds a fetcher that reports 42 percent and a running state, without starting a
                // real download. Placing it in the screen's private slot makes the screen publish
                // that progress.
                var fetcher = new MineRex.Cinema.YouTubeFetcher();
                typeof(MineRex.Cinema.YouTubeFetcher).GetField("_percent", flags).SetValue(fetcher, 42);
                typeof(MineRex.Cinema.YouTubeFetcher).GetField("_state", flags)
                    .SetValue(fetcher, MineRex.Cinema.FetchState.Running);
                typeof(MineRex.Cinema.CinemaScreen).GetField("_youtube", flags).SetValue(screen, fetcher);
            }
            // A shared wait: on the client it ends only when the host's injected 42 reaches the
            // client's screen.
            yield return Until(() => screen.PreparationStatus.Contains("42"), StepTimeout,
                "не получен общий прогресс YouTube");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(0.3f);
            var label = (TMPro.TMP_Text)typeof(MineRex.Cinema.CinemaScreen).GetField("_label", flags)
                .GetValue(screen);
            // Checks that the status actually shows on the screen: the label must be active, its
            // renderer enabled and its text must contain the number.
            Check(label != null && label.gameObject.activeInHierarchy && label.GetComponent<Renderer>().enabled
                && label.text.Contains("42"), "статус есть в сети, но не виден на полотне");
            Log("CINEMAPREP visible=" + screen.PreparationStatus);
            // The injected 42 percent must also appear as a download fraction of 0.42, within
            // 0.01, and in the viewer's download text.
            Check(screen.HasDownload && Mathf.Abs(screen.DownloadFraction - 0.42f) < 0.01f
                && screen.DownloadText.Contains("42"), "HUD зрителя не получил тот же прогресс");
            // Leaves the progress in place for a while before the host removes the fetcher. Both
            // sides then wait for the download flag to clear.
            yield return new WaitForSecondsRealtime(4f);
            if (_args.Role == AutoTestRole.Host)
            {
                typeof(MineRex.Cinema.CinemaScreen).GetField("_youtube", flags).SetValue(screen, null);
            }
            yield return Until(() => !screen.HasDownload, StepTimeout, "после загрузки прогресс не очистился");
        }

        /// <summary>Хост сбивает сетевую толпу ударами; обе стороны проверяют, что NPC
        /// лежат до конца нокаута и не встают раньше времени.</summary>
        IEnumerator CheckWorldNpcFall()
        {
            // Picks, among spawned crowds that are initialized on this client, the one closest to
            // the world origin. Both processes sort the same way, so they look at the same crowd.
            MineRex.Activities.Rayon.TolobCrowd crowd = null;
            yield return Until(() => (crowd = FindObjectsByType<MineRex.Activities.Rayon.TolobCrowd>()
                .Where(c => c.IsNetworkSpawned && c.IsClientInitialized)
                .OrderBy(c => c.transform.position.sqrMagnitude).FirstOrDefault()) != null,
                StepTimeout, "нет сетевой толпы для проверки падения");
            if (!_ok) yield break;
            var animators = crowd.Tolobs.Select(t => t.GetComponentInChildren<Animator>()).ToArray();
            Check(animators.All(a => a != null && a.isHuman), "у NPC нет Humanoid-модели");
            // Checks any failures counted so far, not just the humanoid check, before touching the
            // animators.
            if (_failures > 0) yield break;
            foreach (var animator in animators)
            {
                // AlwaysAnimate keeps the animators evaluating even when nothing renders them, so
                // the Down parameter and the bone positions read below stay current.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            if (_args.Role == AutoTestRole.Host)
            {
                yield return Until(() => _network.ConnectedClientCount >= 2,
                    ConnectTimeout, "нет клиента для проверки падения");
                if (!_ok) yield break;
                yield return new WaitForSecondsRealtime(3f);
                // The hit origin is a fixed offset from the crowd. Every connected player's avatar
                // is moved there by the server before the hits are applied.
                var strike = crowd.transform.position + new Vector3(100f, 1f, 70f);
                foreach (var connection in InstanceFinder.ServerManager.Clients.Values)
                {
                    connection.FirstObject?.GetComponent<MineRex.Networking.IPlayerAvatar>()
                        ?.ServerTeleport(strike, Quaternion.identity);
                }
                yield return new WaitForSecondsRealtime(0.5f);
                foreach (var tolob in crowd.Tolobs)
                {
                    var npc = tolob.GetComponent<MineRex.Activities.Rayon.TolobNpc>();
                    // Hits each NPC with the host connection's id as the source, up to 64 times,
                    // stopping as soon as it reports down. An NPC still standing after 64 hits
                    // fails the check below.
                    for (var i = 0; i < 64 && !npc.IsDown; i++)
                    {
                        npc.ServerTakeHit(new MineRex.Interaction.NpcHit(
                            InstanceFinder.ClientManager.Connection.ClientId, strike, false, false, HostName));
                    }
                    Check(npc.IsDown, "кулачные удары не повалили NPC");
                }
            }
            // Shared by both roles: the client passes only once every animator's Down parameter,
            // driven by the replicated knockdown, goes above 0.5.
            yield return Until(() => animators.All(animator => animator.GetFloat("Down") > 0.5f),
                StepTimeout, "клиент не получил падение толпы");
            if (!_ok) yield break;
            var samples = 0;
            var start = Time.unscaledTime;
            // Samples for 3.8 seconds. Only after the first 2 seconds must each NPC be in the
            // Lying state, with its hips less than 0.4 humanScale above its root. For example,
            // with humanScale 1 a hips height of 0.5 fails.
            while (Time.unscaledTime - start < 3.8f)
            {
                if (Time.unscaledTime - start > 2f)
                {
                    foreach (var animator in animators)
                    {
                        var state = animator.GetCurrentAnimatorStateInfo(0);
                        Check(state.IsName("Lying") && animator.GetBoneTransform(HumanBodyBones.Hips).position.y
                            - animator.transform.position.y < 0.4f * animator.humanScale,
                            "NPC визуально встал или повторил падение до окончания нокаута");
                    }
                }
                samples++;
                yield return new WaitForSecondsRealtime(RideSampleSeconds);
            }
            Log($"NPCFALL complete samples={samples} actors={animators.Length}");
        }

        /// <summary>
        /// Both roles enter the world directly, then wait for the shared car, run the crowd and
        /// cinema checks, and only then split into the host and client ride paths.
        /// </summary>
        IEnumerator RunVehicleRide()
        {
            Vehicle car = null;
            yield return EnterWorld(_args.Role == AutoTestRole.Host
                    ? m => m.HostVia(NetworkRoute.Direct)
                    : m => m.JoinVia(_args.Address, NetworkRoute.Direct),
                _args.Role == AutoTestRole.Host ? HostName : ClientName);
            if (!_ok) yield break;
            Log("READY");
            // Finds the first spawned active vehicle whose name starts with the expected prefix,
            // ignoring case. That vehicle is used for both ride rounds.
            yield return Until(() => (car = Vehicle.Active.FirstOrDefault(
                v => v.IsNetworkSpawned && v.name.StartsWith("Priora", System.StringComparison.OrdinalIgnoreCase)
            )) != null, StepTimeout, "нет Priora в мире");
            if (!_ok) yield break;
            yield return CheckWorldNpcFall();
            yield return CheckCinemaPreparation();
            // Skips the ride when an earlier shared check failed, even if its wait itself
            // succeeded.
            if (!_ok || _failures > 0) yield break;
            if (_args.Role == AutoTestRole.Host) yield return VehicleHost(car);
            else yield return VehicleClient(car);
        }

        /// <summary>
        /// Host side of two rides. In the first the host drives and the client sits as passenger.
        /// In the second they swap, and the client's disconnect while driving must leave the car
        /// spawned and its driver seat free.
        /// </summary>
        IEnumerator VehicleHost(Vehicle car)
        {
            // The host counts as one of the connected clients, so two means the other process has
            // joined.
            yield return Until(() => _network.ConnectedClientCount >= 2, ConnectTimeout, "нет клиента для поездки");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(3f); // соединение и первый спавн игрока

            ResetRide(car, clientDriving: false);
            // Позиция игрока — клиентская, до сервера доходит не сразу
            yield return Until(() => InstanceFinder.ServerManager.Clients.Values.All(
                c => c.FirstObject != null && Vector3.Distance(c.FirstObject.transform.position, car.transform.position) < 6f),
                StepTimeout, "сервер не получил позиции игроков после телепорта");
            if (!_ok) yield break;
            yield return EnterRideSeat(car, 0);
            if (!_ok) yield break;
            yield return Until(() => car.OccupantOf(1) != -1, StepTimeout, "клиент не сел пассажиром");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f); // клиент зашёл в машину — теперь жать

            yield return VehicleDrive(car, "host-driver");

            // Leaves the seat only if still seated, and then waits until the server shows both
            // seats free before reseating for the second round.
            if (car.LocalSeat != -1) car.RequestExitForTests();
            yield return Until(() => car.OccupantOf(0) == -1 && car.OccupantOf(1) == -1,
                StepTimeout, "места не освободились после первого заезда");
            if (!_ok || _failures > 0) yield break;

            // Puts the client by the driver door and the host by the passenger door; the client's
            // next step depends on the car being back at the start point.
            ResetRide(car, clientDriving: true);
            var ownId = InstanceFinder.ClientManager.Connection.ClientId;
            // The driver must be someone other than the host's own connection, which proves the
            // client took the wheel.
            yield return Until(() => car.OccupantOf(0) != -1 && car.OccupantOf(0) != ownId,
                StepTimeout, "клиент не занял место водителя");
            if (!_ok) yield break;
            yield return EnterRideSeat(car, 1);
            if (!_ok) yield break;
            yield return VehiclePassenger(car, "client-driver");

            // The client calls StopConnection after its drive, so a connection count under two
            // marks the driver leaving while still seated.
            yield return Until(() => _network.ConnectedClientCount < 2, StepTimeout, "водитель не отключился из машины");
            Check(car != null && car.IsSpawned, "отключение водителя удалило общую машину");
            if (car == null) yield break;
            // After the disconnect the car must have no valid owner and an empty driver seat,
            // otherwise the next driver could not take it.
            Check(!car.Owner.IsValid && car.OccupantOf(0) == -1,
                "место и ownership водителя не освобождены");
            Log("RIDE disconnect vehicle-preserved");
            if (car.LocalSeat != -1) car.RequestExitForTests();  // сейчас клиента уже нет — сервер принимает и так
            yield return Until(() => _network.ConnectedClientCount < 2, StepTimeout, "клиент не закончил поездку");
        }

        /// <summary>
        /// Client side mirroring VehicleHost: it rides as passenger first, waits for the reset,
        /// drives, then drops its connection while still in the driver seat.
        /// </summary>
        IEnumerator VehicleClient(Vehicle car)
        {
            // Starts only when the host already sits in the driver seat and the client's own
            // avatar has been moved within 8 units of the car.
            yield return Until(() => car.OccupantOf(0) != -1
                && Vector3.Distance(OwnPosition(), car.transform.position) < 8f,
                ConnectTimeout, "хост не готов к посадке пассажира");
            if (!_ok) yield break;
            yield return EnterRideSeat(car, 1);
            if (!_ok) yield break;
            yield return VehiclePassenger(car, "host-driver");

            if (car.LocalSeat != -1) car.RequestExitForTests();
            // The reset check compares against RideStart: x below -25 and z within 2 of 205, with
            // the client's avatar back within 8 units.
            yield return Until(() => car.LocalSeat == -1 && car.OccupantOf(0) == -1
                && car.transform.position.x < -25f && Mathf.Abs(car.transform.position.z - 205f) < 2f
                && Vector3.Distance(OwnPosition(), car.transform.position) < 8f,
                StepTimeout, "машина и клиент не вернулись на старт второго заезда");
            if (!_ok || _failures > 0) yield break;

            yield return EnterRideSeat(car, 0);
            if (!_ok) yield break;
            yield return Until(() => car.OccupantOf(1) != -1, StepTimeout, "хост не сел пассажиром");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);

            yield return VehicleDrive(car, "client-driver");

            // Disconnects while seated as driver; VehicleHost then checks how the server releases
            // the seat and ownership.
            InstanceFinder.ClientManager.StopConnection();
        }

        /// <summary>Ставит машину на старт и каждого игрока — рядом с его местом:
        /// водитель слева, пассажир справа.</summary>
        static void ResetRide(Vehicle car, bool clientDriving = false)
        {
            // Yawing 90 degrees makes car.transform.right, used below, point sideways from the car
            // in a known direction for placing the players.
            car.ServerResetTo(RideStart, Quaternion.Euler(0f, 90f, 0f));
            foreach (var connection in InstanceFinder.ServerManager.Clients.Values)
            {
                var avatar = connection.FirstObject != null
                    ? connection.FirstObject.GetComponent<MineRex.Networking.IPlayerAvatar>()
                    : null;
                // Compares each connection with the host's own id. With clientDriving false the
                // host gets seat 0 and the other client seat 1; with clientDriving true the result
                // flips and the host gets seat 1.
                var seat = (connection.ClientId == InstanceFinder.ClientManager.Connection.ClientId) == clientDriving ? 1 : 0;
                // Stands each avatar 2 units off the seat to the car's side, negative for seat 0
                // and positive for seat 1, and 0.2 units up.
                var target = car.Seats[seat].position + car.transform.right * (seat == 0 ? -2f : 2f) + Vector3.up * 0.2f;
                if (avatar != null) avatar.ServerTeleport(target, car.transform.rotation);
            }
        }

        /// <summary>
        /// Interacts as the local player object at the car's position. Which seat is taken is left
        /// to the vehicle; EnterRideSeat checks the result.
        /// </summary>
        static void EnterCar(Vehicle car)
        {
            var own = InstanceFinder.ClientManager.Connection.FirstObject;
            car.Interact(new MineRex.Interaction.InteractionContext(own.gameObject, car.transform.position));
        }

        /// <summary>
        /// Retries entering every half second until the local seat equals the requested one or
        /// StepTimeout passes. It only tries when the avatar is within 6 units and not seated, and
        /// sets _ok itself, since Until is not used.
        /// </summary>
        IEnumerator EnterRideSeat(Vehicle car, int seat)
        {
            var deadline = Time.unscaledTime + StepTimeout;
            var attempts = 0;
            while (car.LocalSeat != seat && Time.unscaledTime < deadline)
            {
                if (Vector3.Distance(OwnPosition(), car.transform.position) < 6f && car.LocalSeat == -1)
                {
                    EnterCar(car);
                    attempts++;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            _ok = car.LocalSeat == seat;
            if (!_ok)
            {
                Fail($"посадка на место {seat} не принята: попыток {attempts}, игрок {OwnPosition()}, машина {car.transform.position}");
            }
            else
            {
                Log($"RIDE seated seat={seat} attempts={attempts}");
            }
        }

        IEnumerator VehicleDrive(Vehicle car, string phase)
        {
            // Forces full forward input on the y axis. MonitorRide switches it to reverse after
            // RideSeconds to brake.
            car.DriveOverrideForTests = new Vector2(0f, 1f);
            try
            {
                yield return MonitorRide(car, phase, driving: true);
            }
            finally
            {
                car.DriveOverrideForTests = null;
                car.HandbrakeOverrideForTests = false;
            }
        }

        IEnumerator VehiclePassenger(Vehicle car, string phase)
        {
            yield return MonitorRide(car, phase, driving: false);
        }

        /// <summary>
        /// Samples the ride every RideSampleSeconds. It checks that the local player stays seated
        /// and close to its seat and that every other occupant's model stays on its seat, and it
        /// records peak speed. Any breach fails and ends the ride at once.
        /// </summary>
        IEnumerator MonitorRide(Vehicle car, string phase, bool driving)
        {
            var own = InstanceFinder.ClientManager.Connection.FirstObject;
            var occupant = own.GetComponent<MineRex.Interaction.ISeatOccupant>();
            var start = Time.unscaledTime;
            var previous = car.transform.position;
            var previousTime = start;
            var samples = 0;
            var peak = 0f;
            var maxGap = 0f;
            var remoteGap = 0f;
            var end = start + RideSeconds + RideBrakeSeconds;
            // The driver samples for RideSeconds plus RideBrakeSeconds. The passenger samples
            // while the driver seat is occupied, up to 40 seconds, so its ride ends when the
            // driver leaves.
            while (driving ? Time.unscaledTime < end : car.OccupantOf(0) != -1 && Time.unscaledTime < start + 40f)
            {
                if (driving && Time.unscaledTime - start > RideSeconds)
                {
                    car.DriveOverrideForTests = new Vector2(0f, -1f);
                }
                // The expected seat is 0 for the driver and 1 for the passenger; being unseated or
                // in the other seat counts as being thrown out.
                if (!occupant.IsSeated || car.LocalSeat != (driving ? 0 : 1))
                {
                    Fail(phase + ": игрока выбросило из машины");
                    yield break;
                }
                var gap = Vector3.Distance(own.transform.position, car.Seats[car.LocalSeat].position);
                maxGap = Mathf.Max(maxGap, gap);
                if (gap > RideMaxSeatGap)
                {
                    Fail(phase + ": локальный игрок отстал от сиденья: " + gap);
                    yield break;
                }
                for (var seat = 0; seat < car.SeatCount; seat++)
                {
                    var id = car.OccupantOf(seat);
                    // Only occupants other than the local player are checked here; the local
                    // player was measured against its own seat above.
                    if (id == -1 || id == own.OwnerId) continue;
                    // Finds the other occupant's object among client-side spawned objects by owner
                    // id, taking only objects that have a seat occupant component.
                    var remote = InstanceFinder.ClientManager.Objects.Spawned.Values.FirstOrDefault(
                        obj => obj != null && obj.OwnerId == id
                            && obj.GetComponent<MineRex.Interaction.ISeatOccupant>() != null);
                    if (remote == null)
                    {
                        Fail(phase + ": нет чужого пассажира");
                        yield break;
                    }
                    // Compares against a point 0.3 units forward of the seat; more than 1 unit
                    // away, or no animator under the model, counts as detached.
                    var remoteDistance = Vector3.Distance(remote.transform.position,
                        car.Seats[seat].position + car.Seats[seat].forward * 0.3f);
                    remoteGap = Mathf.Max(remoteGap, remoteDistance);
                    if (remoteDistance > 1f || remote.GetComponentInChildren<Animator>() == null)
                    {
                        Fail(phase + ": чужая модель оторвалась от места: " + remoteDistance);
                        yield break;
                    }
                }
                var elapsed = Time.unscaledTime - previousTime;
                // Speed is the distance since the last sample over the real time elapsed; gaps of
                // 0.01 s or less give 0. For example, 1.6 units in 0.1 s gives 16, which passes
                // RideMinSpeed of 15.
                var speed = elapsed > 0.01f ? Vector3.Distance(car.transform.position, previous) / elapsed : 0f;
                peak = Mathf.Max(peak, speed);
                previous = car.transform.position;
                previousTime = Time.unscaledTime;
                samples++;
                yield return new WaitForSecondsRealtime(RideSampleSeconds);
            }
            Check(samples >= 60, phase + ": слишком короткая поездка");
            Check(peak >= RideMinSpeed, phase + ": не набрали скорость");
            Log(System.FormattableString.Invariant(
                $"RIDE {phase} complete driving={driving} samples={samples} peak={peak:0.00} gap={maxGap:0.000} remoteGap={remoteGap:0.000}"));
        }

        /// <summary>
        /// Host activity pass: runs each selected game in order, cancels a failed one so the client
        /// can see it close, then runs the reconnect round on the first game.
        /// </summary>
        IEnumerator RunHost()
        {
            yield return EnterWorld(menu => menu.HostVia(NetworkRoute.Direct), HostName);
            if (!_ok) yield break;
            Log("READY");
            yield return Until(() => _network.ConnectedClientCount >= 2, ConnectTimeout, "клиент не подключился");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(3f);
            // Host and client build this list the same way and sort it ordinally, so both walk the
            // activities in the same order.
            var games = Games();
            Log("GAMES " + string.Join(",", games.ConvertAll(r => r.ActivityId)));
            foreach (var runner in games)
            {
                yield return HostGame(runner);
                if (!_ok)
                {
                    runner.ServerCancel();
                    // The pause after cancelling gives the client time to see the failed game
                    // reach Idle before the host opens the next one.
                    yield return new WaitForSecondsRealtime(3f);
                }
            }
            if (games.Count > 0)
            {
                yield return HostReconnect(games[0]);
                if (!_ok) games[0].ServerCancel();
            }
            // Waits for the client to drop its connection at the end of its own sequence before
            // the host stops.
            yield return Until(() => _network.ConnectedClientCount < 2, StepTimeout, "клиент не закончил");
        }

        /// <summary>
        /// Client activity pass, paired step by step with RunHost. After a failed game it waits up
        /// to 60 seconds for Idle so that it lines up with the host's cancel.
        /// </summary>
        IEnumerator RunClient()
        {
            yield return EnterWorld(menu => menu.JoinVia(_args.Address, NetworkRoute.Direct), ClientName);
            if (!_ok) yield break;
            Log("READY");
            var games = Games();
            for (var i = 0; i < games.Count; i++)
            {
                var runner = games[i];
                yield return ClientGame(runner);
                if (!_ok)
                {
                    yield return Until(() => runner.State == ActivityState.Idle, 60f,
                        runner.ActivityId + ": не закрылась после ошибки");
                }
            }
            if (games.Count > 0)
            {
                yield return ClientReconnect(games[0].ActivityId);
            }
        }

        /// <summary>
        /// Shared entry into the world: finds the menu, sets the player name, and starts hosting or
        /// joining through the given delegate. It then waits until this process is connected, in a
        /// world scene, with activity runners present and its own player object spawned.
        /// </summary>
        IEnumerator EnterWorld(System.Func<MainMenuView, bool> connect, string playerName)
        {
            MainMenuView menu = null;
            yield return Until(() => (menu = FindAnyObjectByType<MainMenuView>()) != null,
                ConnectTimeout, "нет главного меню");
            if (!_ok) yield break;
            // Waits one frame after the menu appears before looking up the network service and
            // calling the menu.
            yield return null;
            if (!ServiceLocator.TryGet(out _network)) { Fail("нет сети (INetworkService)"); _ok = false; yield break; }
            menu.PlayerName = playerName;
            // A false return from the delegate means the menu refused to start; its Status text
            // goes into the failure line.
            if (!connect(menu)) { Fail("меню не начало создание/подключение: " + menu.Status); _ok = false; yield break; }

            yield return Until(() => _network.IsClientConnected && IsWorldScene()
                && ActivityRunner.All.Count > 0 && InstanceFinder.ClientManager.Connection.FirstObject != null,
                ConnectTimeout, "не попали в мир");
        }

        /// <summary>
        /// Keeps only network-spawned runners that the arguments select, ordered by id with ordinal
        /// comparison so the order does not depend on culture.
        /// </summary>
        System.Collections.Generic.List<ActivityRunner> Games() => ActivityRunner.All
            .Where(r => r.IsNetworkSpawned && _args.Includes(r.ActivityId))
            .OrderBy(r => r.ActivityId, System.StringComparer.Ordinal).ToList();

        static ActivityRunner Find(string activityId) => ActivityRunner.All
            .FirstOrDefault(r => r.ActivityId == activityId);

        /// <summary>
        /// True when the local player's capsule collider is a trigger, which is how a spectator's
        /// ghost state is checked.
        /// </summary>
        static bool OwnCapsuleIsGhost()
        {
            var own = InstanceFinder.ClientManager.Connection.FirstObject;
            return own != null
                && own.TryGetComponent<CapsuleCollider>(out var capsule) && capsule.isTrigger;
        }

        static bool IsWorldScene()
        {
            var name = SceneManager.GetActiveScene().name;
            return name == "WorldNew" || name == "World";
        }

        /// <summary>
        /// Host round of one activity: sign up both players, start, probe, finish, and request a
        /// rematch that must not pass through Idle. It then waits for the client to leave and come
        /// back as a spectator, finishes the second round, and checks that no spectators remain.
        /// </summary>
        IEnumerator HostGame(ActivityRunner runner)
        {
            var id = runner.ActivityId;
            Log("GAME begin " + id);
            runner.RequestJoin();
            yield return Until(() => runner.IsLocalParticipant, StepTimeout, id + ": хост не записался");
            if (!_ok) yield break;
            // Two participants means the client's join, sent from ClientGame once it sees the open
            // lobby, has been accepted.
            yield return Until(() => runner.Participants.Count >= 2, StepTimeout, id + ": клиент не записался");
            if (!_ok) yield break;

            runner.RequestStartByHost();
            yield return Until(() => runner.State == ActivityState.Running, StepTimeout, id + ": игра не началась");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(3f);

            var probe = runner.GetComponent<IActivityProbe>();
            if (probe != null)
            {
                yield return HostProbe(id, probe);
                if (!_ok) yield break;
            }

            LogPositions(runner, round: 1);
            // The host ends the round itself; the client only waits for Results.
            runner.ServerFinishNow();
            yield return Until(() => runner.State == ActivityState.Results, StepTimeout, id + ": нет итогов");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f); // синхронизация Result — прежде, чем таблица исчезнет
            LogRank(runner, round: 1);

            runner.RequestRematch();
            var passedIdle = false;
            // passedIdle is updated on every poll, so a single frame in Idle between Results and
            // Running is enough to fail the check below.
            yield return Until(() => { passedIdle |= runner.State == ActivityState.Idle; return runner.State == ActivityState.Running; },
                StepTimeout, id + ": реванш не начался");
            if (!_ok) yield break;
            Check(!passedIdle, id + ": реванш прошёл через Idle (игроков носило в мир)");
            yield return new WaitForSecondsRealtime(3f);
            LogPositions(runner, round: 2);

            // One participant left means the client's RequestLeave in ClientGame has gone through.
            yield return Until(() => runner.Participants.Count == 1, StepTimeout, id + ": клиент не вышел");
            if (!_ok) yield break;
            // The round may end when the client leaves, so the wait also passes when the activity
            // stops running, and the spectator checks are then skipped.
            yield return Until(() => runner.Spectators.Count >= 1 || runner.State != ActivityState.Running,
                StepTimeout, id + ": зритель не пришёл");
            if (!_ok) yield break;
            if (runner.State == ActivityState.Running)
            {
                yield return new WaitForSecondsRealtime(3f);
                Check(runner.Participants.Count == 1, id + $": зритель занял место участника ({runner.Participants.Count})");
                Check(runner.Spectators.Count == 1, id + $": на сервере зрителей {runner.Spectators.Count}, а должен быть один");
                Log($"SPECTATE {id} host-participants={runner.Participants.Count} host-spectators={runner.Spectators.Count}");
                var late = runner.GetComponent<IActivityProbe>();
                if (late != null)
                {
                    Log("LATEPROBE " + id + " state=" + late.ProbeState);
                }
            }
            else Log($"SPECTATE {id} skipped: игра закончилась сразу после ухода клиента ({runner.State})");

            runner.ServerFinishNow();
            yield return Until(() => runner.State == ActivityState.Results, StepTimeout, id + ": нет итогов второго раунда");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);
            LogRank(runner, round: 2);

            yield return Until(() => runner.State == ActivityState.Idle, StepTimeout, id + ": итоги не закрылись");
            if (!_ok) yield break;
            // Waits one more frame after Idle before counting spectators.
            yield return null;
            Check(runner.Spectators.Count == 0, $"{id}: после игры на сервере остались зрители ({runner.Spectators.Count})");
            Log("GAME end " + id);
        }

        /// <summary>
        /// Client round, paired with HostGame. It records the scene count before joining to check
        /// later that the activity's scene unloads. An ActivityRoom component adds one scene that
        /// stays loaded after leaving the game.
        /// </summary>
        IEnumerator ClientGame(ActivityRunner runner)
        {
            var id = runner.ActivityId;
            // At least one participant in the Lobby state means the host has opened sign-up and
            // joined.
            yield return Until(() => runner.State == ActivityState.Lobby && runner.Participants.Count >= 1,
                ConnectTimeout, id + ": хост не открыл запись");
            if (!_ok) yield break;
            Log("GAME begin " + id);
            var scenesBefore = SceneManager.sceneCount;
            var room = runner.GetComponent<ActivityRoom>();
            var roomScenes = room != null ? 1 : 0;
            runner.RequestJoin();
            yield return Until(() => runner.IsLocalParticipant, StepTimeout, id + ": запись клиента не принята");
            if (!_ok) yield break;
            yield return Until(() => runner.State == ActivityState.Running, StepTimeout, id + ": игра не началась у клиента");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(3f);

            var probe = runner.GetComponent<IActivityProbe>();
            if (probe != null)
            {
                yield return ClientProbe(id, probe);
                if (!_ok) yield break;
            }

            LogPositions(runner, round: 1);
            yield return Until(() => runner.State == ActivityState.Results, StepTimeout, id + ": нет итогов у клиента");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);
            LogRank(runner, round: 1);

            // The client votes only after the host's rematch vote is visible, matching the host's
            // RequestRematch call.
            yield return Until(() => runner.RematchVotes >= 1, StepTimeout, id + ": хост не проголосовал за реванш");
            if (!_ok) yield break;
            var field = OwnPosition();
            var farthest = 0f;
            var passedIdle = false;
            runner.RequestRematch();
            // While the rematch is not yet running, tracks the farthest the avatar gets from where
            // it stood at Results. More than AwayFromField, 15 units, fails.
            yield return Until(() =>
            {
                passedIdle |= runner.State == ActivityState.Idle;
                if (runner.State != ActivityState.Running)
                {
                    farthest = Mathf.Max(farthest, Vector3.Distance(OwnPosition(), field));
                }
                return runner.State == ActivityState.Running;
            }, StepTimeout, id + ": реванш не начался у клиента");
            if (!_ok) yield break;
            Check(!passedIdle, id + ": у клиента реванш прошёл через Idle");
            Check(farthest < AwayFromField, $"{id}: клиента унесло с поля между итогами и реваншем ({farthest:F0} м)");
            yield return new WaitForSecondsRealtime(3f);
            LogPositions(runner, round: 2);

            var inGame = OwnPosition();
            var inGameScenes = SceneManager.sceneCount;
            runner.RequestLeave();
            yield return Until(() => !runner.IsLocalParticipant, StepTimeout, id + ": выход не принят");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);
            var moved = Vector3.Distance(OwnPosition(), inGame);
            // After leaving, the scene count must return to the count before joining plus the
            // room's scene. For example, 1 scene before joining in a room means waiting for 2.
            yield return Until(() => SceneManager.sceneCount == scenesBefore + roomScenes,
                StepTimeout, id + ": сцена площадки осталась загруженной после выхода");
            if (!_ok) yield break;
            Log($"LEAVE {id} moved={moved.ToString("F0", CultureInfo.InvariantCulture)} scenes={scenesBefore}/{inGameScenes}/{SceneManager.sceneCount}");

            // The join is sent while the round is running and must not be accepted. The ranking
            // size taken next must not grow as the spectate request goes through.
            runner.RequestJoin();
            var rankingBefore = runner.Ranking.Count;
            runner.RequestSpectate();
            // Also passes when the round ends first, in which case the spectator checks are
            // skipped.
            yield return Until(() => runner.IsLocalSpectator || runner.State != ActivityState.Running,
                StepTimeout, id + ": зритель не принят");
            if (!_ok) yield break;
            if (runner.IsLocalSpectator)
            {
                yield return new WaitForSecondsRealtime(3f);
                Check(!runner.IsLocalParticipant, id + ": зритель стал участником или поздняя запись принята");
                Check(runner.Ranking.Count == rankingBefore, $"{id}: зритель попал в таблицу ({rankingBefore} → {runner.Ranking.Count})");
                Check(OwnCapsuleIsGhost(), id + ": капсула зрителя не стала призраком");
                Log($"SPECTATE {id} accepted={runner.IsLocalSpectator} participant={runner.IsLocalParticipant} ranking={runner.Ranking.Count}");
                var late = runner.GetComponent<IActivityProbe>();
                if (late != null)
                {
                    Log("LATEPROBE " + id + " state=" + late.ProbeState);
                }
            }
            else
            {
                Check(!runner.IsLocalParticipant, id + ": поздняя запись принята");
                Log($"SPECTATE {id} skipped: игра уже закончилась ({runner.State})");
            }

            yield return Until(() => runner.State == ActivityState.Results, StepTimeout, id + ": нет итогов второго раунда у клиента");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);
            LogRank(runner, round: 2);

            yield return Until(() => runner.State == ActivityState.Idle, StepTimeout, id + ": итоги не закрылись у клиента");
            if (!_ok) yield break;
            yield return null;
            // Spectator status must clear after Idle, and one second later the capsule must no
            // longer be a trigger.
            yield return Until(() => !runner.IsLocalSpectator, StepTimeout, id + ": зритель остался после игры");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(1f);
            Check(!OwnCapsuleIsGhost(), id + ": после игры капсула осталась призраком");
            if (room == null)
            {
                yield return Until(() => SceneManager.sceneCount == scenesBefore,
                    StepTimeout, id + ": сцена площадки осталась у зрителя");
                if (!_ok) yield break;
            }
            // In a room, the activity is expected to sign the client up again after the round.
            // Exiting the room must drop that participation and bring the scene count back to the
            // count before joining.
            if (room != null)
            {
                yield return Until(() => runner.IsLocalParticipant, StepTimeout, id + ": в комнате не записан снова");
                if (!_ok) yield break;
                yield return new WaitForSecondsRealtime(1f);
                room.RequestExit();
                yield return Until(() => !runner.IsLocalParticipant && SceneManager.sceneCount == scenesBefore,
                    StepTimeout, id + ": выход из комнаты не вернул в хаб");
                if (!_ok) yield break;
                yield return new WaitForSecondsRealtime(1f);
                Log($"ROOM {id} exit scenes={SceneManager.sceneCount}");
            }
            Log("GAME end " + id);
        }

        /// <summary>
        /// Host side of the mid-game disconnect: opens the first activity again, starts once the
        /// client has joined, waits for the client to drop and come back. It then expects the host
        /// to be the only participant and the session to hold two players.
        /// </summary>
        IEnumerator HostReconnect(ActivityRunner runner)
        {
            // Клиент обрывается посреди игры и возвращается: хост проверяет, что слот
            // не занят повторно и в сессии нет дублей
            var id = runner.ActivityId;
            // Fixed pause before reopening sign-up. The client's side waits for the lobby with
            // ConnectTimeout, so it does not depend on the exact length.
            yield return new WaitForSecondsRealtime(6f);

            Log("RECONNECT begin " + id);
            runner.RequestJoin();
            yield return Until(() => runner.Participants.Count >= 2, StepTimeout, id + ": клиент не записался (реконнект)");
            if (!_ok) yield break;
            runner.RequestStartByHost();
            yield return Until(() => runner.State == ActivityState.Running, StepTimeout, id + ": игра не началась (реконнект)");
            if (!_ok) yield break;

            yield return Until(() => _network.ConnectedClientCount < 2, StepTimeout, "клиент не отключился");
            if (!_ok) yield break;
            Log($"RECONNECT drop participants={runner.Participants.Count}");

            yield return Until(() => _network.ConnectedClientCount >= 2, ConnectTimeout, "клиент не вернулся");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(4f);
            // -1 marks that no player session service was found, which fails the two-player check
            // below.
            var sessionCount = ServiceLocator.TryGet<MineRex.Networking.PlayerSession>(out var session)
                ? session.Players.Count : -1;
            Log($"RECONNECT back participants={runner.Participants.Count} session={sessionCount}"
                + $" connections={_network.ConnectedClientCount}");
            Check(runner.Participants.Count == 1, $"{id}: вернувшийся снова в игре или пропал хост (участников {runner.Participants.Count})");
            Check(sessionCount == 2, $"в сессии {sessionCount} игроков вместо 2 (дубль после реконнекта?)");
            // The host cancels the game itself; ClientReconnect waits for this Idle as its last
            // step.
            runner.ServerCancel();
            Log("RECONNECT end");
        }

        /// <summary>
        /// Client side of the reconnect: signs up, drops the connection mid-game, waits to be back
        /// offline in the menu, and joins again. After returning it must not be a participant of
        /// the game that is still running.
        /// </summary>
        IEnumerator ClientReconnect(string activityId)
        {
            // Клиент записывается, обрывает связь посреди игры и подключается заново
            var runner = Find(activityId);
            yield return Until(() => runner.State == ActivityState.Lobby && runner.Participants.Count >= 1,
                ConnectTimeout, "реконнект: хост не открыл запись");
            if (!_ok) yield break;
            Log("RECONNECT begin " + activityId);
            runner.RequestJoin();
            yield return Until(() => runner.State == ActivityState.Running, StepTimeout, "реконнект: игра не началась");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(2f);

            // Drops the connection from the client side; the host sees this as
            // ConnectedClientCount falling below two.
            InstanceFinder.ClientManager.StopConnection();
            Log("RECONNECT drop");
            yield return Until(() => _network.Mode == NetworkMode.Offline
                && SceneManager.GetActiveScene().name == "MainMenu",
                StepTimeout, "реконнект: не вернулись в меню");
            if (!_ok) yield break;
            yield return new WaitForSecondsRealtime(2f); // в меню после обрыва

            yield return EnterWorld(m => m.JoinVia(_args.Address, NetworkRoute.Direct), ClientName);
            if (!_ok) yield break;
            // Looks the runner up again after rejoining, since the world is entered anew and the
            // earlier reference is not reused.
            runner = Find(activityId);
            yield return new WaitForSecondsRealtime(3f);
            Log($"RECONNECT back participant={runner != null && runner.IsLocalParticipant}"
                + $" state={(runner != null ? runner.State.ToString() : "-")}");
            Check(runner != null && !runner.IsLocalParticipant,
                "после реконнекта клиент снова участник идущей игры");

            // A missing runner ends the wait at once; otherwise it waits for the host's cancel to
            // bring the game to Idle.
            yield return Until(() => runner == null || runner.State == ActivityState.Idle,
                StepTimeout, "реконнект: хост не закрыл игру");
            Log("RECONNECT end");
        }

        /// <summary>Позиция своего игрока; нет игрока — ноль.</summary>
        static Vector3 OwnPosition()
        {
            var own = InstanceFinder.ClientManager.Connection.FirstObject;
            return own != null ? own.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Writes POS lines. A client knows only its own position; the host reads other
        /// participants' objects from the server's connections and skips itself.
        /// </summary>
        void LogPositions(ActivityRunner runner, int round)
        {
            if (_args.Role == AutoTestRole.Client) // позиции остальных — только у хоста
            {
                Log($"POS {runner.ActivityId} round={round} who={runner.LocalClientId} at={Format(OwnPosition())}");
                return;
            }
            foreach (var id in runner.Participants)
            {
                if (id == runner.LocalClientId || !InstanceFinder.ServerManager.Clients.TryGetValue(id, out var connection)) continue;
                if (connection.FirstObject != null)
                    Log($"POS {runner.ActivityId} round={round} who={id} at={Format(connection.FirstObject.transform.position)}");
            }
        }

        void LogRank(ActivityRunner runner, int round)
        {
            var text = new System.Text.StringBuilder();
            // Each entry becomes place:name=score, with the score in invariant culture and up to
            // two decimals, plus "(left)" for players who left. For example, 1:AutoHost=12.5.
            foreach (var entry in runner.Ranking) text.Append($"{entry.Place}:{entry.Name}={entry.Score.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}{(entry.Left ? "(left)" : string.Empty)} ");
            Log($"RANK {runner.ActivityId} round={round} reason={runner.LastStopReason} | {text.ToString().TrimEnd()}");
        }

        /// <summary>
        /// Invariant one-decimal coordinates separated by semicolons; for example (1.24, 0, -3.06)
        /// gives 1.2;0.0;-3.1.
        /// </summary>
        static string Format(Vector3 p) => System.FormattableString.Invariant($"{p.x:F1};{p.y:F1};{p.z:F1}");

        /// <summary>Каждую секунду устойчивого состояния пробы — одна строка лога
        /// с номером, состоянием и позицией.</summary>
        void ProbeTick(string id, IActivityProbe probe)
        {
            // A state change restarts the one-second timer and clears the logged flag, so a state
            // that flickers for under a second writes no line and does not bump the counter.
            var key = probe.ProbeState;
            if (key != _probeSeen)
            {
                _probeSeen = key;
                _probeSince = Time.unscaledTime;
                _probeLogged = false;
                return;
            }
            if (!_probeLogged && Time.unscaledTime - _probeSince >= 1f)
            {
                _probeLogged = true;
                Log($"PROBE {id} n={++_probeCount} state={key} pos={probe.ProbePosition}");
            }
        }

        /// <summary>
        /// Host probe pass: waits up to 60 seconds for readiness, logs for 3 seconds, then advances
        /// ServerProbeStep from 1 until it returns false. Each step is followed by 2.5 seconds of
        /// logging, and a final 2 seconds catches the last changes.
        /// </summary>
        IEnumerator HostProbe(string id, IActivityProbe probe)
        {
            _probeSeen = null;
            _probeCount = 0;
            // Starting with the logged flag set means nothing is logged until the probe state
            // first changes after this reset.
            _probeLogged = true;
            yield return Until(() => probe.ProbeReady, 60f, id + ": сессия активности не готова к сверке");
            if (!_ok) yield break;
            var start = Time.unscaledTime + 3f;
            while (Time.unscaledTime < start)
            {
                ProbeTick(id, probe);
                yield return null;
            }
            for (var step = 1; probe.ServerProbeStep(step); step++)
            {
                var until = Time.unscaledTime + 2.5f;
                while (Time.unscaledTime < until)
                {
                    ProbeTick(id, probe);
                    yield return null;
                }
            }
            var end = Time.unscaledTime + 2f; // последние приращения
            while (Time.unscaledTime < end)
            {
                ProbeTick(id, probe);
                yield return null;
            }
            Log($"PROBE {id} done n={_probeCount}");
        }

        /// <summary>
        /// Client probe pass: logs stable states until the probe reports complete and the current
        /// state has been logged, at most 90 seconds, then logs for 2 more seconds. The n counter
        /// of PROBE lines is comparable with the host's run.
        /// </summary>
        IEnumerator ClientProbe(string id, IActivityProbe probe)
        {
            _probeSeen = null;
            _probeCount = 0;
            _probeLogged = true;
            yield return Until(() => probe.ProbeReady, 60f, id + ": активность не готова к сверке у клиента");
            if (!_ok) yield break;
            var deadline = Time.unscaledTime + 90f;
            while (Time.unscaledTime < deadline)
            {
                ProbeTick(id, probe);
                if (_probeLogged && probe.ProbeComplete) break;
                yield return null;
            }
            var end = Time.unscaledTime + 2f; // последние приращения
            while (Time.unscaledTime < end)
            {
                ProbeTick(id, probe);
                yield return null;
            }
            Check(probe.ProbeComplete, id + ": клиент не дождался конца сценария сверки");
            Log($"PROBE {id} done n={_probeCount}");
        }

        /// <summary>
        /// Shared state of ProbeTick: the last state seen, when it began, whether it was logged,
        /// and how many PROBE lines were written; both probe passes reset it first.
        /// </summary>
        string _probeSeen;
        float _probeSince;
        bool _probeLogged;
        int _probeCount;

        /// <summary>
        /// Counts a failure without touching _ok, so the caller keeps running after a failed check.
        /// </summary>
        void Check(bool condition, string failure)
        {
            if (!condition) Fail(failure);
        }

        /// <summary>
        /// Polls the condition once per frame and adds unscaled frame time, so a paused or scaled
        /// game clock does not change the limit. On timeout it fails, sets _ok false and stops; on
        /// success it sets _ok true.
        /// </summary>
        IEnumerator Until(System.Func<bool> condition, float timeout, string failure)
        {
            float waited = 0f;
            while (!condition())
            {
                if (waited > timeout) { Fail("timeout: " + failure); _ok = false; yield break; }
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            _ok = true;
        }

        void Fail(string message)
        {
            _failures++;
            // Failures go out through Debug.Log with the same prefix as other lines, so the tests
            // find them in the same output stream.
            Debug.Log($"{LogPrefix}FAIL {message}");
        }

        static void Log(string message) => Debug.Log($"{LogPrefix}{message}");
    }
}
