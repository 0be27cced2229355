/*
 * Carries text chat from clients through the server to every observer. A client's Send normalizes
 * text and calls ServerSendRpc; the server normalizes again, rate-limits per ClientId, resolves a
 * display name from PlayerSession and broadcasts through ObserversLineRpc, where each client
 * appends to a bounded history and raises Received. PlayerSession.Changed drives the join and
 * leave lines, with _announced holding each announced name. The instance registers itself as
 * ITextChat on network start and removes that registration on stop or destroy, but only while the
 * entry still points to it.
 */
using System.Collections.Generic;
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Networking
{
    // 서버 권위 텍스트 채팅.
    //
    // 서버는 ServerSendRpc의 호출자로 발신자를 정한다.
    // 내용은 공유 규칙(MineRex.Core.ChatRules)으로 정규화만 해서 모든 클라이언트에
    // 내려보낸다.
    //
    // 세션 이벤트(입장·퇴장)는 PlayerSession을 보고 서버가 띄운다.
    public sealed class TextChat : NetworkBehaviour, ITextChat
    {
        /// <summary>
        /// When the 51st line arrives, the oldest line is dropped, so History never holds more than
        /// 50 lines.
        /// </summary>
        public const int HistorySize = 50;

        readonly List<ChatLine> _history = new List<ChatLine>();
        readonly ChatRateLimiter _limiter = new ChatRateLimiter();
        /// <summary>
        /// Maps ClientId to the name already announced as joined. It blocks duplicate join lines
        /// and keeps the name for the leave line after the session has dropped the entry.
        /// </summary>
        readonly Dictionary<int, string> _announced = new Dictionary<int, string>();

        PlayerSession _session;
        bool _registered;

        public event System.Action<ChatLine> Received;
        public System.Collections.Generic.IReadOnlyList<ChatLine> History { get { return _history; } }

        public void Send(string text)
        {
            var normalized = ChatRules.Normalize(text);
            // Empty text after normalizing is dropped, as is any text sent before the client is
            // initialized.
            if (normalized.Length == 0) return;
            if (!IsClientInitialized) return;
            ServerSendRpc(normalized);
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // 장면마다 다시 받는다. 이전 본의 참조는 파괴된 오브젝트일 수 있으므로 교체한다.
            if (ServiceLocator.TryGet<ITextChat>(out var existing) && !ReferenceEquals(existing, this))
            {
                var unity = existing as UnityEngine.Object;
                // A destroyed Unity object compares equal to null, so only a live other instance
                // keeps the registration. A non-Unity holder is replaced.
                if (unity != null && unity) return; // 이미 살아 있는 다른 본이 소유
                ServiceLocator.Unregister<ITextChat>();
            }
            if (!ReferenceEquals(existing, this)) ServiceLocator.Register<ITextChat>(this);
            _registered = true;
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            Unregister();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            if (ServiceLocator.TryGet(out _session))
            {
                _session.Changed += OnSessionChanged;
                // This first call announces players who were already in the session before the
                // server started.
                OnSessionChanged();
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (_session != null)
            {
                _session.Changed -= OnSessionChanged;
                _session = null;
            }
            // Clearing this lets the next server start announce everyone again.
            _announced.Clear();
        }

        void OnDestroy()
        {
            if (_session != null) _session.Changed -= OnSessionChanged;
            Unregister();
        }

        void Unregister()
        {
            if (_registered && ServiceLocator.TryGet<ITextChat>(out var current) && ReferenceEquals(current, this))
                ServiceLocator.Unregister<ITextChat>();
            _registered = false;
        }

        [ServerRpc(RequireOwnership = false)]
        void ServerSendRpc(string text, NetworkConnection caller = null)
        {
            if (caller == null) return;

            // Normalizing again on the server means the result does not depend on what the calling
            // client did.
            var normalized = ChatRules.Normalize(text);
            if (normalized.Length == 0) return; // 빈 내용으로 상대를 흐트리지 않는다
            if (!_limiter.TryAccept(caller.ClientId, Time.unscaledTime)) return; // 스팸으로 채팅방을 밀어내지 않는다
            Broadcast(ChatKind.Player, NameOf(caller.ClientId), normalized);
        }

        // 퇴장은 세션을 이미 제거한 뒤 알려진다 — 이름을 잃지 않으려 여기서 유지한다.
        void OnSessionChanged()
        {
            if (_session == null || !IsServerInitialized) return;

            foreach (var entry in _session.Players)
            {
                // Players without a name yet are skipped and get announced on a later change.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                if (_announced.ContainsKey(entry.ClientId)) continue;
                _announced[entry.ClientId] = entry.Name;
                Broadcast(ChatKind.Joined, entry.Name, string.Empty);
            }

            // Departed ids are collected first because the dictionary can't be changed while it is
            // being enumerated.
            List<int> gone = null;
            foreach (var pair in _announced)
            {
                if (_session.TryGet(pair.Key, out _)) continue;
                (gone ?? (gone = new List<int>())).Add(pair.Key);
            }

            if (gone == null) return;
            foreach (var id in gone)
            {
                Broadcast(ChatKind.Left, _announced[id], string.Empty);
                _announced.Remove(id);
                // Dropping the limiter state keeps per-client records from piling up.
                _limiter.Forget(id);
            }
        }

        // 다른 기능의 이벤트를 채팅에 알릴 때 쓰는 서버 통로.
        public void ServerSystem(string key, params string[] args)
        {
            if (!IsServerInitialized || string.IsNullOrEmpty(key)) return;
            Broadcast(ChatKind.System, key, string.Join('\u001F'.ToString(), args ?? System.Array.Empty<string>()));
        }

        void Broadcast(ChatKind kind, string name, string text)
        {
            ObserversLineRpc((byte)kind, name, text);
        }

        string NameOf(int clientId)
        {
            // If there is no session entry or the name is empty, client 7 shows as "#7".
            return _session != null && _session.TryGet(clientId, out var entry) && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name
                : "#" + clientId;
        }

        [ObserversRpc]
        void ObserversLineRpc(byte kind, string name, string text)
        {
            // Only player text is normalized again here. The timestamp is the local receive time.
            var line = new ChatLine((ChatKind)kind, name, kind == (byte)ChatKind.Player ? ChatRules.Normalize(text) : text ?? string.Empty, Time.unscaledTime);

            _history.Add(line);
            if (_history.Count > HistorySize) _history.RemoveAt(0);

            Received?.Invoke(line);
        }
    }
}
