/*
 * Shows a status board for the shaman activity: in each frame it finds the activity runner for its
 * own scene and its ShamanActivity, and waits until the runner is spawned on the network. Every
 * refresh interval it gathers the participants' names and ready flags and passes them, with the
 * chosen case and the client's pack, to Describe. Describe is static and takes all its inputs as
 * parameters, so it builds the rich-text summary without touching the component's state. The
 * result goes into the TMP text only when it differs from what is shown.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using MineRex.Networking;
using TMPro;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Вывеска хозяйки: места со странностями, выбранное дело и готовность
    /// отряда.
    /// </summary>
    public sealed class ShamanOfficeBoard : MonoBehaviour
    {
        /// <summary>
        /// While this is null, Update returns at once; it can come from the inspector or from
        /// Configure.
        /// </summary>
        [SerializeField] private TMP_Text _text;
        [SerializeField, Min(0.05f)] private float _refreshInterval = 0.25f;

        /// <summary>
        /// Reused on each refresh: cleared and refilled rather than reallocated.
        /// </summary>
        private readonly List<(string name, bool ready)> _team = new List<(string, bool)>();

        private ActivityRunner _runner;
        private ShamanActivity _activity;
        private float _timer;

        public void Configure(TMP_Text text)
            => _text = text;

        private void Update()
        {
            if (_text == null)
                return;

            // The lookup repeats in each frame until a runner is found for this scene's name;
            // after that the cached reference is used.
            if (_runner == null)
            {
                _runner = ActivityRoom.RunnerIn(gameObject.scene.name);
                _activity = _runner != null ? _runner.GetComponent<ShamanActivity>() : null;
            }

            // Nothing is drawn until the runner has a ShamanActivity component and is
            // network-spawned.
            if (_runner == null || _activity == null || !_runner.IsNetworkSpawned)
                return;

            // Accumulates frame time; with the default 0.25 s at 60 fps the text is rebuilt about
            // every 15 frames, and resetting to zero drops any overshoot.
            _timer += Time.deltaTime;
            if (_timer < _refreshInterval)
                return;
            _timer = 0f;

            _team.Clear();
            foreach (int id in _runner.Participants)
                _team.Add((NameOf(id), _runner.IsReady(id)));

            ShamanPack pack = _activity.ClientPack;
            // While ClientPack is null, null is passed as the case list, and Describe still
            // renders the location list, title and team.
            string text = Describe(_activity.ChosenCase, pack?.Cases, ShamanActivity.IsLocationAvailable, _team, _activity.HorrorEnabled);
            if (_text.text != text)
                _text.text = text;
        }

        /// <summary>Сводка миссии хозяйки.</summary>
        public static string Describe(
            ShamanCase chosen,
            IReadOnlyList<ShamanCase> cases,
            System.Func<string, bool> isAvailable,
            IReadOnlyList<(string name, bool ready)> team,
            bool horror = false)
        {
            var sb = new StringBuilder();
            sb.Append("<b>").Append(Loc.T("shaman.office.title")).Append("</b>\n\n");

            // The chosen case's location decides which location line is highlighted and which
            // cases are counted for its position.
            string where = ShamanCaseChoice.LocationOf(chosen);
            sb.Append(Loc.T("shaman.office.locations")).Append('\n');
            foreach (string location in ShamanIds.AllLocations)
            {
                string title = Loc.T("shaman.location." + location);
                // A location counts as open when it has at least one case and either no
                // availability filter was given or the filter accepts it.
                bool open = ShamanCaseChoice.CountIn(cases, location) > 0 && (isAvailable == null || isAvailable(location));

                // The chosen location is always highlighted, even if it would otherwise be shown
                // as closed; other closed locations are greyed out with a "soon" note.
                if (location == where && chosen != null)
                    sb.Append("  » <b>").Append(title).Append("</b>\n");
                else if (open)
                    sb.Append("     ").Append(title).Append('\n');
                else
                    sb.Append("     <color=#888888>").Append(title).Append(" — ")
                      .Append(Loc.T("shaman.office.soon")).Append("</color>\n");
            }

            sb.Append('\n');
            if (chosen == null)
            {
                sb.Append(Loc.T("shaman.journal.loading")).Append('\n');
            }
            else
            {
                // Position is the 1-based index of the chosen case among the cases at its
                // location: with cases A and B at one location and C elsewhere, choosing B gives
                // position 2 and total 2. If the chosen case is not in the list, position stays 0.
                int inRoom = 0;
                int position = 0;
                if (cases != null)
                    foreach (ShamanCase candidate in cases)
                        if (ShamanCaseChoice.LocationOf(candidate) == where)
                        {
                            inRoom++;
                            if (candidate == chosen)
                                position = inRoom;
                        }

                sb.Append(Loc.T("shaman.office.case", chosen.Title, position, inRoom)).Append('\n');

                // In horror mode a fixed localized line replaces the case's own intro.
                if (horror)
                    sb.Append("<size=80%><i>").Append(Loc.T("shaman.office.horror")).Append("</i></size>\n");
                else if (!string.IsNullOrEmpty(chosen.Intro))
                    sb.Append("<size=80%><i>").Append(chosen.Intro).Append("</i></size>\n");
            }

            sb.Append('\n').Append(Loc.T("shaman.office.team")).Append('\n');
            // A null or empty team renders a single dash instead of names.
            if (team == null || team.Count == 0)
                sb.Append("     —\n");
            else
                foreach ((string name, bool ready) in team)
                    sb.Append("     ").Append(name).Append(" — ")
                      .Append(ready ? Loc.T("shaman.office.ready") : "<color=#888888>" + Loc.T("shaman.office.not_ready") + "</color>")
                      .Append('\n');

            sb.Append("\n<size=75%>").Append(Loc.T(horror ? "shaman.office.hint_horror" : "shaman.office.hint")).Append("</size>");
            return sb.ToString();
        }

        private static string NameOf(int clientId)
        {
            // Falls back to "#" plus the id, for example "#3", when there is no session service,
            // no entry for the client, or an empty name.
            if (ServiceLocator.TryGet<PlayerSession>(out var session)
                && session.TryGet(clientId, out PlayerSessionEntry entry)
                && !string.IsNullOrEmpty(entry.Name))
                return entry.Name;
            return $"#{clientId}";
        }
    }
}
