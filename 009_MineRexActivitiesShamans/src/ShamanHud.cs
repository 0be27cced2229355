/*
 * Drives the local client's view of the shaman activity, rebuilt every frame from the activity's
 * and runner's state. Update reads keys for the journal, planting a fake, pocket slots, the horror
 * tool and tea; tracks when the player reaches the location; and takes or gives back input focus
 * for the ballot. RefreshView then either hides everything or builds the widgets once and
 * refreshes each piece: the journal or results, the expanded journal window, the possessed hint,
 * ballot, intro, toast, pocket slots and the driving curtain. Toast text arrives through the
 * activity's Toast event, which is subscribed only while this component is enabled.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using MineRex.UiKit;
using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Connection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.Activities.Shamans
{
    /// <summary>Client HUD for the shaman activity: journal, pockets, vote,
    /// intro, toasts and the curtain over the drive.</summary>
    public sealed class ShamanHud : MonoBehaviour
    {
        const float Width = 420f;
        const int FontSize = 15;
        const float ToastSeconds = 2.5f;

        const float DriveFadeSeconds = 1.2f;
        const float DriveMaxSeconds = 25f;

        /// <summary>
        /// Unscaled time before which a held F key sends no repeat horror input; it is pushed 0.2 s
        /// ahead after each send.
        /// </summary>
        float _horrorInputNext;

        const float IntroSeconds = 10f;
        const float IntroWidth = 600f;
        const float ToastWidth = 520f;
        const float VoteWidth = 440f;
        /// <summary>
        /// Order values passed to the corner containers' Add when the widgets are placed.
        /// </summary>
        const int JournalOrder = 1;
        const int PossessedOrder = 0;
        const int IntroOrder = 8;
        const int ToastOrder = 6;
        const int SlotsOrder = 50;
        const int SlotInfoOrder = 60;
        /// <summary>
        /// Used for the preferred width and height and the minimum height of each pocket slot.
        /// </summary>
        const float SlotSize = 86f;
        const float SlotGap = 6f;

        [SerializeField] ShamanActivity _activity;
        [SerializeField] ActivityRunner _runner;
        /// <summary>
        /// Last localized toast text; it is never cleared, only shown while unscaled time is below
        /// _toastUntil.
        /// </summary>
        string _toast;
        float _toastUntil;
        /// <summary>
        /// Separate owner token, so the journal's focus and escape hold are taken and given back
        /// apart from the ballot focus, which uses this component as its owner.
        /// </summary>
        readonly object _journalOwner = new object();

        const float ModalWidth = 780f;

        bool _journalOpen;
        UiHint _modal;
        RectTransform _backdrop;
        ShamanPockets _pockets;
        /// <summary>
        /// Whether the last TrackArrival saw the HUD visible with the round running; a
        /// false-to-true change restarts the drive timer.
        /// </summary>
        bool _wasRunning;
        float _runningSince;
        /// <summary>
        /// Negative means not yet arrived: the curtain stays fully opaque and the intro stays
        /// hidden.
        /// </summary>
        float _arrivedAt = -1f;
        /// <summary>
        /// Set when a ballot button is pressed, which hides the ballot; Update clears it once
        /// voting ends.
        /// </summary>
        bool _voted;
        bool _holdingFocus;
        UiHint _journal;
        UiHint _possessed;
        UiHint _intro;
        UiHint _toastHint;
        UiHint _slotInfo;
        RectTransform _slotsRow;
        Image[] _slotImages;
        TextMeshProUGUI[] _slotLabels;
        UiCurtain _curtain;
        RectTransform _voteWindow;
        TextMeshProUGUI _voteTitle;
        RectTransform _voteButtons;
        /// <summary>
        /// Hash of the participant list when the ballot buttons were last built; a different hash
        /// rebuilds them.
        /// </summary>
        int _voteRowsKey = int.MinValue;
        /// <summary>
        /// Shared buffers reused by BuildJournal and BuildResults; each clears them and returns its
        /// string before the next call uses them.
        /// </summary>
        readonly StringBuilder _text = new StringBuilder();
        readonly List<ShamanEvidence> _evidence = new List<ShamanEvidence>();
        /// <summary>
        /// Read-only views of the widgets; each gives false or empty before EnsureBuilt has created
        /// them.
        /// </summary>
        public bool IsJournalShown { get { return _journal != null && _journal.IsShown; } }
        public string JournalText => _journal != null && _journal.IsShown ? _journal.Text : string.Empty;
        public bool IsJournalOpen { get { return _journalOpen && _modal != null && _modal.IsShown; } }
        public string JournalWindowText => IsJournalOpen ? _modal.Text : string.Empty;

        /// <summary>J opens or closes the full journal window; while it is open
        /// it holds the input focus and the escape key.</summary>
        public void ToggleJournal()
        {
            // Closing works in any state; opening needs the same conditions whose loss makes
            // Update force the journal closed.
            if (_journalOpen) { CloseJournal(); return; }
            if (!Visible || _runner.State != ActivityState.Running || _activity.IsVoting) return;
            _journalOpen = true;
            // Focus and escape are both taken under _journalOwner, and CloseJournal releases both.
            UiInputFocus.GetOrCreate().Acquire(_journalOwner);
            UiInputFocus.HoldEscape(_journalOwner);
        }

        void CloseJournal()
        {
            // The guard keeps the releases balanced, since OnDisable calls this whether or not the
            // journal is open.
            if (!_journalOpen) return;
            _journalOpen = false;
            UiInputFocus.GetOrCreate().Release(_journalOwner);
            UiInputFocus.ReleaseEscape(_journalOwner);
        }

        public bool IsVoteShown { get { return _voteWindow != null && _voteWindow.gameObject.activeSelf; } }
        public bool IsCurtainShown { get { return _curtain != null && _curtain.IsShown; } }

        public bool AreSlotsShown { get { return _slotsRow != null && _slotsRow.gameObject.activeSelf; } }

        public bool IsIntroShown { get { return _intro != null && _intro.IsShown; } }
        public string ToastText => _toastHint != null && _toastHint.IsShown ? _toastHint.Text : string.Empty;

        ShamanPockets Pockets
        {
            get
            {
                // Only a null cache triggers the lookup, so a missing component is searched for
                // again on each access.
                if (_pockets == null)
                    _pockets = _activity != null ? _activity.GetComponent<ShamanPockets>() : null;
                return _pockets;
            }
        }

        /// <summary>Splits a prop's label into its name and its blurb.</summary>
        static (string name, string blurb) DescribeProp(ShamanProp prop)
        {
            // A null prop gives two empty strings.
            if (prop == null) return (string.Empty, string.Empty);
            // The key is picked in this order: tool by its tool id, then an item by its item id,
            // then heavy, then the generic thing; for example ItemId "thermos" gives
            // "shaman.label.item.thermos".
            string key = prop.IsTool ? "shaman.label.tool." + prop.ToolId
                : !string.IsNullOrEmpty(prop.ItemId) ? "shaman.label.item." + prop.ItemId
                : prop.IsHeavy ? "shaman.label.heavy" : "shaman.label.thing";
            string label = Loc.T(key);
            // Splits at the first space, dash, space separator, which is three characters long,
            // hence split + 3. "Name — text" gives ("Name", "text"); requiring split > 0 keeps a
            // label that starts with the separator whole.
            int split = label.IndexOf(" — ", System.StringComparison.Ordinal);
            return split > 0 ? (label.Substring(0, split), label.Substring(split + 3)) : (label, string.Empty);
        }

        public void Configure(ShamanActivity activity, ActivityRunner runner)
        {
            // The handler is only attached while enabled, so it is moved from the old activity to
            // the new one only then; otherwise OnEnable attaches it later.
            if (isActiveAndEnabled && _activity != null) _activity.Toast -= OnToast;
            _activity = activity;
            _runner = runner;
            if (isActiveAndEnabled && _activity != null) _activity.Toast += OnToast;
        }

        void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so each enabled period holds exactly one
            // subscription.
            if (_activity != null) _activity.Toast += OnToast;
        }

        void OnDisable()
        {
            if (_activity != null) _activity.Toast -= OnToast;
            // The ballot focus is held under this component; releasing it here stops a disabled
            // HUD from leaving input blocked.
            if (_holdingFocus)
            {
                UiInputFocus.GetOrCreate().Release(this);
                _holdingFocus = false;
            }
            CloseJournal();
            // The widgets are only hidden, so enabling again reuses them.
            HideAll();
        }

        void OnDestroy()
        {
            // The widgets are created under the canvas layers given to the builders rather than
            // under this object, so they are destroyed by hand; the vote title and rows go with
            // _voteWindow.
            if (_backdrop != null) Destroy(_backdrop.gameObject);
            foreach (var part in new Component[] { _journal, _modal, _possessed, _intro, _toastHint, _slotInfo, _curtain })
                if (part != null) Destroy(part.gameObject);
            if (_slotsRow != null) Destroy(_slotsRow.gameObject);
            if (_voteWindow != null) Destroy(_voteWindow.gameObject);
        }

        void OnToast(string key)
        {
            // A newer toast replaces the older one and restarts the 2.5 s timer.
            _toast = Loc.T(key);
            _toastUntil = Time.unscaledTime + ToastSeconds;
        }

        /// <summary>
        /// Visible only for a spawned runner whose local player takes part, while the round is
        /// Running or showing Results; in every other case RefreshView hides everything.
        /// </summary>
        bool Visible => _activity != null && _runner != null
            && _runner.IsNetworkSpawned && _runner.IsLocalParticipant
            && (_runner.State == ActivityState.Running || _runner.State == ActivityState.Results);

        void Update()
        {
            // Runs first so the intro and curtain see this frame's arrival state.
            TrackArrival();

            var keyboard = Keyboard.current;
            // Forces the journal closed as soon as any condition for opening it stops holding.
            if (_journalOpen && (!Visible || _runner.State != ActivityState.Running || _activity.IsVoting))
                CloseJournal();
            if (Visible && keyboard != null)
            {
                // J still closes the journal while it holds the focus itself, but cannot open it
                // while another owner blocks input. Escape is checked only when J was not pressed
                // this frame.
                if (keyboard.jKey.wasPressedThisFrame && (_journalOpen || !MineRex.Core.UiInputFocus.IsBlocking()))
                {
                    ToggleJournal();
                }
                else if (_journalOpen && keyboard.escapeKey.wasPressedThisFrame)
                {
                    CloseJournal();
                }
            }
            // Gameplay keys are ignored while any owner blocks the input focus.
            if (Visible && keyboard != null && !UiInputFocus.IsBlocking())
            {
                // K plants a fake only when the activity reports that it can.
                if (keyboard.kKey.wasPressedThisFrame && _activity.CanPlantFake) _activity.RequestPlantFake();

                var pockets = Pockets;
                if (pockets != null && _runner.State == ActivityState.Running)
                {
                    // Only one slot is chosen per frame; if several digits are pressed together,
                    // the lowest wins.
                    if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame) pockets.SelectSlot(0);
                    else if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame) pockets.SelectSlot(1);
                    else if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame) pockets.SelectSlot(2);

                    // F sends on press, on release, and every 0.2 s while held. For example,
                    // pressing at t=0 sends (true, true); held frames are skipped until t=0.2,
                    // which sends (false, true); releasing sends (false, false).
                    if (_activity.HorrorActive
                        && (keyboard.fKey.wasPressedThisFrame || keyboard.fKey.wasReleasedThisFrame
                            || (keyboard.fKey.isPressed && Time.unscaledTime >= _horrorInputNext)))
                    {
                        _activity.RequestHorrorUse(keyboard.fKey.wasPressedThisFrame, keyboard.fKey.isPressed);
                        // While held, repeats at most once every 0.2s.
                        _horrorInputNext = Time.unscaledTime + 0.2f;
                    }

                    // Q only drinks tea when the selected slot holds the item with id "thermos".
                    var held = pockets.SlotItem(pockets.Selected);
                    if (keyboard.qKey.wasPressedThisFrame && held != null && held.ItemId == "thermos")
                        _activity.RequestDrinkTea();
                }
            }

            // Focus is held for as long as the ballot is on the screen.
            bool wantFocus = Visible && _activity.IsVoting && !_voted;
            // Focus is taken and given back only when wantFocus changes, tracked by _holdingFocus,
            // so every Acquire is matched by one Release.
            if (wantFocus && !_holdingFocus)
            {
                UiInputFocus.GetOrCreate().Acquire(this);
                _holdingFocus = true;
            }
            else if (!wantFocus && _holdingFocus)
            {
                UiInputFocus.GetOrCreate().Release(this);
                _holdingFocus = false;
            }

            // Cleared whenever no vote is running, even while hidden, so the next vote shows the
            // ballot again.
            if (_activity != null && !_activity.IsVoting) _voted = false;

            // Called every frame, including when hidden, so that HideAll runs as soon as Visible
            // turns false.
            RefreshView();
        }

        void HideAll()
        {
            // Hides but does not destroy, so EnsureBuilt will not rebuild.
            foreach (var hint in new UiHint[] { _journal, _modal, _possessed, _intro, _toastHint, _slotInfo })
                if (hint != null) hint.Hide();
            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
            if (_slotsRow != null) _slotsRow.gameObject.SetActive(false);
            if (_curtain != null) _curtain.Hide();
            if (_voteWindow != null) _voteWindow.gameObject.SetActive(false);
        }

        void RefreshView()
        {
            // Nothing is built until the HUD is first visible.
            if (!Visible) { HideAll(); return; }
            EnsureBuilt();

            // Once the round has ended the journal shows the results instead.
            _journal.Show(_runner.State == ActivityState.Results ? BuildResults() : BuildJournal(false));

            // The dimming backdrop and the journal window are always shown or hidden together.
            if (_journalOpen)
            {
                _backdrop.gameObject.SetActive(true);
                _modal.Show(BuildJournal(true));
            }
            else
            {
                _backdrop.gameObject.SetActive(false);
                _modal.Hide();
            }

            // The possessed hint needs a possessed local player, a running round and no vote; its
            // text depends on whether a fake can still be planted.
            if (_activity.IsLocalPossessed && _runner.State == ActivityState.Running && !_activity.IsVoting)
                _possessed.Show(Loc.T(_activity.CanPlantFake ? "shaman.possessed.hint" : "shaman.possessed.used"));
            else
                _possessed.Hide();

            RefreshVote();
            RefreshIntro();
            // A toast is on screen only until its timer runs out.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                _toastHint.Show(_toast);
            else
                _toastHint.Hide();
            RefreshSlots();
            RefreshDriving();
        }

        void EnsureBuilt()
        {
            // _journal stands for the whole set built here, which is always created together; the
            // ballot window is built separately on demand.
            if (_journal != null) return;
            var canvas = UiCanvas.GetOrCreate();
            var layer = canvas.Layer(UiLayer.Hud);
            var topRight = canvas.Corner(UiCorner.TopRight);
            var topCenter = canvas.Corner(UiCorner.TopCenter);

            _journal = UiBuilder.Hint(layer, "ShamanJournal", Width);
            topRight.Add((RectTransform)_journal.transform, JournalOrder);
            _possessed = UiBuilder.Hint(layer, "ShamanPossessed", Width);
            topRight.Add((RectTransform)_possessed.transform, PossessedOrder);

            var modalLayer = canvas.Layer(UiLayer.Windows);
            // A full-screen dark layer behind the journal window. Because raycastTarget is off, it
            // does not catch clicks.
            _backdrop = new GameObject("ShamanJournalBackdrop", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _backdrop.SetParent(modalLayer, false);
            UiBuilder.Stretch(_backdrop);
            var backdropImage = _backdrop.GetComponent<Image>();
            backdropImage.color = new Color(0, 0, 0, 0.82f);
            backdropImage.raycastTarget = false;
            _backdrop.gameObject.SetActive(false);

            _modal = UiBuilder.Hint(modalLayer, "ShamanJournalWindow", ModalWidth);
            _modal.SetStyle(26, false);
            var window = (RectTransform)_modal.transform;
            // Centres anchors, pivot and position on the screen and sets the width while keeping
            // the current height.
            window.anchorMin = window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            window.anchoredPosition = Vector2.zero;
            window.sizeDelta = new Vector2(ModalWidth, window.sizeDelta.y);

            _intro = UiBuilder.Hint(layer, "ShamanIntro", IntroWidth);
            _intro.Center();
            topCenter.Add((RectTransform)_intro.transform, IntroOrder);

            _toastHint = UiBuilder.Hint(layer, "ShamanToast", ToastWidth);
            _toastHint.Center();
            _toastHint.SetStyle(26, true);
            topCenter.Add((RectTransform)_toastHint.transform, ToastOrder);

            BuildSlots(canvas, layer);

            // Above the dialogs: nothing else sits over a black screen.
            _curtain = UiBuilder.Curtain(canvas.Layer(UiLayer.Toasts), "ShamanDriving", 44f);
        }

        void BuildSlots(UiCanvas canvas, RectTransform layer)
        {
            var topLeft = canvas.Corner(UiCorner.TopLeft);
            _slotInfo = UiBuilder.Hint(layer, "ShamanSlotInfo", 330f);
            topLeft.Add((RectTransform)_slotInfo.transform, SlotInfoOrder);

            _slotsRow = UiBuilder.Row(layer, "ShamanSlots");
            _slotsRow.GetComponent<HorizontalLayoutGroup>().spacing = SlotGap;
            // There are always three slots, matching keys 1 to 3 and the loops in RefreshSlots.
            _slotImages = new Image[3];
            _slotLabels = new TextMeshProUGUI[3];
            for (int i = 0; i < 3; i++)
            {
                var slot = new GameObject("Slot" + i, typeof(RectTransform)).GetComponent<RectTransform>();
                slot.SetParent(_slotsRow, false);
                var image = slot.gameObject.AddComponent<Image>();
                image.sprite = UiSkin.HelpBox;
                image.type = Image.Type.Sliced;
                var layoutElement = slot.gameObject.AddComponent<LayoutElement>();
                layoutElement.preferredWidth = SlotSize;
                layoutElement.preferredHeight = SlotSize;
                layoutElement.minHeight = SlotSize;

                var label = UiBuilder.Label(slot, "Label", 20f, TextAlignmentOptions.Bottom);
                UiBuilder.Stretch(label.rectTransform);
                // Insets the label 4 px from each edge of the slot.
                label.rectTransform.offsetMin = new Vector2(4, 4);
                label.rectTransform.offsetMax = new Vector2(-4, -4);
                _slotImages[i] = image;
                _slotLabels[i] = label;
            }
            topLeft.Add(_slotsRow, SlotsOrder);
            // Kept hidden until RefreshSlots first shows it.
            _slotsRow.gameObject.SetActive(false);
        }

        void RefreshSlots()
        {
            var pockets = Pockets;
            // With no pockets, a round that is not running, or a vote, both the row and the info
            // box are hidden.
            if (pockets == null || _runner.State != ActivityState.Running || _activity.IsVoting)
            {
                _slotsRow.gameObject.SetActive(false);
                _slotInfo.Hide();
                return;
            }
            _slotsRow.gameObject.SetActive(true);

            for (int i = 0; i < 3; i++)
            {
                var held = pockets.SlotItem(i);
                string icon = DescribeProp(held).name;
                bool selected = i == pockets.Selected;
                // The selected slot is fully opaque with a bold accent label; the others are drawn
                // at 70% opacity.
                _slotImages[i].color = selected ? Color.white : new Color(1, 1, 1, 0.7f);
                _slotLabels[i].color = selected ? UiTheme.Accent : UiTheme.Text;
                _slotLabels[i].fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                // For example, an empty second slot shows a large bold "2" over the empty-slot
                // text; the text is only assigned when it changes.
                string text = string.Format("<size=28><b>{0}</b></size>\n{1}", i + 1, held != null ? icon : Loc.T("shaman.slots.empty"));
                if (_slotLabels[i].text != text) _slotLabels[i].text = text;
            }

            var selectedProp = pockets.SlotItem(pockets.Selected);
            // The selected item's bold name and its blurb, or a general hint for an empty slot; a
            // thermos adds the tea left.
            string hint = selectedProp != null
                ? "<b>" + DescribeProp(selectedProp).name + "</b> — " + DescribeProp(selectedProp).blurb
                : Loc.T("shaman.slots.hint");
            if (selectedProp != null && selectedProp.ItemId == "thermos")
                hint += "\n" + Loc.T("shaman.hud.tea", _activity.TeaLeft);
            // In the horror rite the hint is replaced. An empty slot gets the empty text. Incense
            // gets the hold text. Other tools get a per-tool text with the tool's name and its
            // probes left. Non-tool items show the tea line.
            if (_activity.HorrorActive)
            {
                hint = selectedProp == null ? Loc.T("shaman.horror.empty")
                    : selectedProp.IsTool
                        ? Loc.T(selectedProp.ToolId == "incense" ? "shaman.horror.hold"
                            : "shaman.horror.use." + selectedProp.ToolId, DescribeProp(selectedProp).name, _activity.HorrorProbesLeft(selectedProp.ToolId))
                        : Loc.T("shaman.hud.tea", _activity.TeaLeft);
            }
            // Outside the horror rite, a sanity bar and, when hunted, a warning are put before the
            // hint.
            var sanity = _activity.GetComponent<ShamanSanity>();
            if (sanity != null && !_activity.HorrorActive)
            {
                // For example, Local 37.2 gives people 38 and quarters ceil(3.8) = 4, so the bar
                // reads "[####------] 38%" in yellow. Above 50 is green, above 20 yellow, and the
                // rest red. The clamp keeps the bar between 0 and 10 marks.
                int people = Mathf.CeilToInt(sanity.Local);
                int quarters = Mathf.Clamp(Mathf.CeilToInt(people / 10f), 0, 10);
                string colour = people > 50 ? "#9be37a" : people > 20 ? "#ffd166" : "#ff6b6b";
                hint = Loc.T("shaman.hud.sanity") + $"  <color={colour}>[{new string('#', quarters)}{new string('-', 10 - quarters)}] {people}%</color>"
                    + (ShamanSanityRules.IsHunted(people) ? "\n<color=#ff6b6b><b>" + Loc.T("shaman.hud.hunted") + "</b></color>" : string.Empty)
                    + "\n" + hint;
            }
            _slotInfo.Show(hint);
        }

        /// <summary>For the first seconds after arrival the intro of the case
        /// is shown; in the horror rite it states the rite's own rules.</summary>
        void RefreshIntro()
        {
            // The intro shows for 10 s counted from arrival, not from the round start, and only
            // while running has been seen.
            if (!_wasRunning || _arrivedAt < 0f || Time.unscaledTime - _arrivedAt > IntroSeconds)
            {
                _intro.Hide();
                return;
            }
            if (_activity.HorrorActive)
            {
                var horrorCase = _activity.CurrentCase;
                // The horror intro has the case title when a case is known, plus the rite's rules,
                // without the hint line.
                _intro.Show((horrorCase != null ? "<b>" + Loc.T("shaman.intro.title", horrorCase.Title) + "</b>\n" : string.Empty)
                    + Loc.T("shaman.horror.intro"));
                return;
            }
            var current = _activity.CurrentCase;
            // Outside horror, a case with no intro text shows nothing.
            if (current == null || string.IsNullOrEmpty(current.Intro)) { _intro.Hide(); return; }
            _intro.Show($"<b>{Loc.T("shaman.intro.title", current.Title)}</b>\n{current.Intro}\n<size=14>{Loc.T("shaman.intro.hint")}</size>");
        }

        void TrackArrival()
        {
            // Each new start of running resets the arrival and restarts the 25 s timeout clock.
            bool running = Visible && _runner.State == ActivityState.Running;
            if (running && !_wasRunning)
            {
                _runningSince = Time.unscaledTime;
                _arrivedAt = -1f;
            }
            _wasRunning = running;
            // Once arrival is recorded, checks stop until the next start of running.
            if (!running || _arrivedAt >= 0f) return;

            // Arrived when the local player's object reaches the location. The
            // timeout keeps a lost move from leaving the curtain up forever.
            var connection = _runner.ClientManager != null ? _runner.ClientManager.Connection : null;
            // The connection's first object is taken as the local player's body; arrival is
            // recorded when it is at the location, or after 25 s in any case.
            var mine = connection != null ? connection.FirstObject : null;
            if ((mine != null && _activity.AtLocation(mine.transform.position))
                || Time.unscaledTime - _runningSince > DriveMaxSeconds)
                _arrivedAt = Time.unscaledTime;
        }

        void RefreshDriving()
        {
            // The curtain only shows while running has been seen.
            if (!_wasRunning) { _curtain.Hide(); return; }
            // The curtain stays at alpha 1 until arrival, then fades linearly over 1.2 s; for
            // example, 0.6 s after arrival alpha is 0.5.
            float alpha = _arrivedAt < 0f ? 1f : 1f - (Time.unscaledTime - _arrivedAt) / DriveFadeSeconds;
            if (alpha <= 0f) { _curtain.Hide(); return; }
            // The text follows HorrorEnabled, not HorrorActive.
            _curtain.Show(Loc.T(_activity.HorrorEnabled ? "shaman.hud.driving_horror" : "shaman.hud.driving"), alpha);
        }

        void RefreshVote()
        {
            // Once the local player has voted, the ballot closes even while voting goes on.
            if (!_activity.IsVoting || _voted)
            {
                if (_voteWindow != null && _voteWindow.gameObject.activeSelf) _voteWindow.gameObject.SetActive(false);
                return;
            }
            // Built on the first ballot and kept for later ones.
            if (_voteWindow == null) BuildVoteWindow();

            int key = 0;
            // Rolling hash over participant ids; the +1 lets id 0 change the key, and unchecked
            // wraps on overflow. For example, ids 3 and 5 give 4, then 4*31+6 = 130.
            foreach (int id in _runner.Participants) key = unchecked(key * 31 + id + 1);
            if (!_voteWindow.gameObject.activeSelf || key != _voteRowsKey)
            {
                _voteRowsKey = key;
                _voteWindow.gameObject.SetActive(true);
                BuildVoteRows();
            }

            // The title is formatted every frame with the seconds left rounded up, but only
            // assigned when it changes.
            string title = Loc.T("shaman.vote.title", Mathf.CeilToInt(_activity.VoteLeft));
            if (_voteTitle.text != title) _voteTitle.text = title;
        }

        void BuildVoteWindow()
        {
            _voteWindow = UiBuilder.Panel(UiCanvas.GetOrCreate().Layer(UiLayer.Windows), "ShamanVote");
            _voteWindow.GetComponent<Image>().sprite = UiSkin.Card;
            UiBuilder.AnchorCenter(_voteWindow, VoteWidth);
            var layout = _voteWindow.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(28, 28, 24, 24);
            layout.spacing = 14f;

            _voteTitle = UiBuilder.Label(_voteWindow, "Title", 28f, TextAlignmentOptions.Center);
            _voteTitle.fontStyle = FontStyles.Bold;
            _voteButtons = UiBuilder.Column(_voteWindow, "Rows", 10f);
        }

        void BuildVoteRows()
        {
            // Old rows are deactivated and detached before Destroy, which Unity defers to the end
            // of the frame, so the layout stops counting them at once.
            for (int i = _voteButtons.childCount - 1; i >= 0; i--)
            {
                var old = _voteButtons.GetChild(i);
                old.gameObject.SetActive(false);
                old.SetParent(null, false);
                Destroy(old.gameObject);
            }

            // Without a player session, each button is named "#" plus the id.
            var session = ServiceLocator.TryGet(out PlayerSession found) ? found : null;
            int own = _runner.LocalClientId;
            // The ballot never offers the local player.
            foreach (int id in _runner.Participants)
            {
                if (id == own) continue;
                string name = session != null && session.TryGet(id, out var entry) ? entry.Name : "#" + id;
                // Each button's callback keeps its own participant id.
                int chosen = id;
                UiBuilder.Button(_voteButtons, "Vote_" + id, name, () =>
                {
                    // Refreshing right away hides the ballot in the same frame the button was
                    // pressed.
                    _activity.RequestVote(chosen);
                    _voted = true;
                    RefreshVote();
                });
            }
        }

        string BuildJournal(bool full)
        {
            // In the horror rite, the activity's own journal text serves as both the collapsed and
            // the full view.
            if (_activity.HorrorActive) return _activity.HorrorJournal;

            _text.Clear();
            var pack = _activity.ClientPack;
            var caseDef = _activity.CurrentCase;
            // Shows the loading text until both the pack and the case have reached the client.
            if (pack == null || caseDef == null) return Loc.T("shaman.journal.loading");

            CollectFound();
            var candidates = ShamanJournal.Candidates(pack, caseDef, _evidence);
            // The next-step line comes from the evidence count, the candidates left and the rite
            // step.
            string now = Loc.T("shaman.journal.now", ShamanGuide.Now(_evidence.Count, candidates, _activity.RiteStep));

            // Collapsed, the journal shows only its heading, the mood and the next step.
            _text.Append("<b>").Append(caseDef.Title).Append("</b>");
            // The collapsed form stops here, with the title, mood, next step and the expand hint.
            if (!full)
                return _text.Append('\n').Append(MoodLine()).Append('\n').Append(now)
                    .Append('\n').Append(Loc.T("shaman.journal.expand")).ToString();

            _text.Append('\n').Append("<i>").Append(caseDef.Intro).Append("</i>\n\n")
                .Append(MoodLine()).Append('\n').Append(now).Append("\n\n");

            _text.Append("<b>").Append(Loc.T("shaman.journal.evidence")).Append("</b>");
            if (_evidence.Count == 0) _text.Append("\n  ").Append(Loc.T("shaman.journal.none"));
            foreach (var e in _evidence) _text.Append("\n  • ").Append(Loc.T("shaman.evidence." + ShamanIds.NameOf(e)));

            // The heading switches to the certain form when exactly one candidate is left.
            _text.Append("\n\n<b>").Append(Loc.T(candidates.Count == 1 ? "shaman.journal.it_is" : "shaman.journal.suspects")).Append("</b>");
            foreach (var spirit in candidates)
            {
                _text.Append("\n  <b>").Append(spirit.Name).Append("</b> — ").Append(spirit.Description)
                    .Append("\n    ").Append(Loc.T("shaman.journal.rite")).Append(' ')
                    .Append(ShamanGuide.DescribeRite(spirit));
            }
            // When no spirit fits the evidence, a nobody line is added.
            if (candidates.Count == 0) _text.Append("\n  ").Append(Loc.T("shaman.journal.nobody"));

            _text.Append("\n\n").Append(Loc.T("shaman.journal.hint")).Append('\n').Append(Loc.T("shaman.journal.collapse"));
            return _text.ToString();
        }

        void CollectFound()
        {
            _evidence.Clear();
            // Refills the shared list from the activity's found records, casting each record's
            // evidence value.
            foreach (var f in _activity.Found) _evidence.Add((ShamanEvidence)f.Evidence);
        }

        string MoodLine()
        {
            // Anger is rounded, then divided by 10 with integer division, for example 47 gives
            // "[####------] 47%"; the clamp keeps the bar between 0 and 10 marks.
            int anger = Mathf.RoundToInt(_activity.Anger);
            int quarters = Mathf.Clamp(anger / 10, 0, 10);
            string bar = "[" + new string('#', quarters) + new string('-', 10 - quarters) + "]";
            // The mood key is the lower-cased name of the Mood value.
            return Loc.T("shaman.mood." + _activity.Mood.ToString().ToLowerInvariant()) + "  " + bar + $" {anger}%";
        }

        string BuildResults()
        {
            // Horror results come from the horror summary with the revealed spirit's name and
            // trait, each of which may be null.
            if (_activity.HorrorActive)
            {
                var revealed = _activity.ClientPack?.FindSpirit(_activity.RevealedSpirit);
                return HorrorResultText.Build(_activity.HorrorSummaryNow, revealed?.Name, revealed?.Horror?.Trait);
            }

            _text.Clear();
            // Outcomes 1, 2 and 4 have their own headline keys; every other value uses the timeout
            // key.
            string headline = _activity.Outcome == 1 ? "shaman.result.solved"
                : _activity.Outcome == 2 ? "shaman.result.rampage"
                : _activity.Outcome == 4 ? "shaman.result.left"
                : "shaman.result.timeout";
            _text.Append("<b>").Append(Loc.T(headline)).Append("</b>");

            // The spirit line is added only when the client pack can find the revealed spirit.
            var spirit = _activity.ClientPack?.FindSpirit(_activity.RevealedSpirit);
            if (spirit != null) _text.Append('\n').Append(Loc.T("shaman.result.spirit", spirit.Name));

            CollectFound();
            _text.Append("\n\n").Append(ShamanGuide.Explain(_activity.Outcome, spirit, _evidence, _activity.RiteStep));

            // The possessed section appears only for a non-negative reveal id. VoteResult 1 picks
            // the guessed text, and any other value the fooled text.
            if (_activity.PossessedReveal >= 0)
            {
                var session = ServiceLocator.TryGet(out PlayerSession found) ? found : null;
                string name = session != null && session.TryGet(_activity.PossessedReveal, out var e) ? e.Name : "#" + _activity.PossessedReveal;
                _text.Append("\n\n").Append(Loc.T("shaman.result.possessed", name))
                    .Append('\n').Append(Loc.T(_activity.VoteResult == 1 ? "shaman.result.guessed" : "shaman.result.fooled"));
                // The fake-evidence line is left out when FakeEvidence equals 255.
                if (_activity.FakeEvidence != 255)
                    _text.Append('\n').Append(Loc.T("shaman.result.fake",
                        Loc.T("shaman.evidence." + ShamanIds.NameOf((ShamanEvidence)_activity.FakeEvidence))));
            }
            return _text.ToString();
        }
    }
}
