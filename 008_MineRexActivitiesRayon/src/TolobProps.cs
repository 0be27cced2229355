/*
 * Shows a prop in the tolob's right hand, chosen each frame by TolobPropsRules.Choose from the
 * current weapon and the animator's variant (or the test override). Each prop is built the first
 * time it is shown: named parts of the config model are copied under a holder parented to the
 * Socket_Hand_R transform. The holder is then cached per kind and only toggled active. Attach must
 * supply the config first; until then Update does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Толоб с предметом в руке. Предмет собирается из частей модели и вешается на правую ладонь.
    /// </summary>
    public sealed class TolobProps : MonoBehaviour
    {
        private const string HandSocket = "Socket_Hand_R";

        /// <summary>
        /// Build reads Parts[kind] directly, so every kind that reaches Build needs an entry here;
        /// None never does, because Show returns first.
        /// </summary>
        private static readonly Dictionary<TolobPropKind, string[]> Parts = new Dictionary<TolobPropKind, string[]>
        {
            { TolobPropKind.Bottle, new[] { "Prop_Bottle", "Prop_Bottle_Cap" } },
            { TolobPropKind.Cigarette, new[] { "Prop_Cigarette_Paper", "Prop_Cigarette_Filter" } },
            { TolobPropKind.Knife, new[] { "Prop_Knife_Blade", "Prop_Knife_Handle" } },
            { TolobPropKind.Stick, new[] { "Prop_Stick", "Prop_Stick_Grip" } },
        };

        /// <summary>
        /// Built holder per kind; a failed build stores null here.
        /// </summary>
        private readonly Dictionary<TolobPropKind, GameObject> _holders = new Dictionary<TolobPropKind, GameObject>();
        private TolobPropsConfig _config;
        private TolobAnimator _animator;
        private Transform _socket;
        private TolobWeapon _weapon;
        private TolobPropKind _shown = TolobPropKind.None;

        public TolobPropKind Shown => _shown;
        public TolobWeapon Weapon => _weapon;

        /// <summary>Вариант для тестов вместо того, что показывает аниматор.</summary>
        internal int? VariantOverrideForTests { get; set; }

        public static TolobProps Attach(Transform tolob, TolobPropsConfig config)
        {
            if (tolob == null || config == null)
                return null;
            // An existing component is reused, so a repeated Attach replaces the config and
            // re-reads the animator instead of adding a second component.
            var props = tolob.GetComponent<TolobProps>();
            if (props == null)
                props = tolob.gameObject.AddComponent<TolobProps>();
            props._config = config;
            props._animator = tolob.GetComponent<TolobAnimator>();
            return props;
        }

        public void SetWeapon(TolobWeapon weapon) => _weapon = weapon;

        private void Update()
        {
            if (_config == null)
                return;
            // The test override wins; without an animator the variant is 0.
            Show(TolobPropsRules.Choose(_weapon, VariantOverrideForTests ?? (_animator != null ? _animator.ShownVariant : 0)));
        }

        private void Show(TolobPropKind kind)
        {
            // While the kind is unchanged nothing happens, so the per-frame call stays cheap.
            if (kind == _shown)
                return;
            if (_holders.TryGetValue(_shown, out var previous) && previous != null)
                previous.SetActive(false);
            _shown = kind;
            if (kind == TolobPropKind.None)
                return;
            // _shown is already set, so after a failed build (no socket or model) the build is
            // tried again only once the kind changes away and back.
            if (!_holders.TryGetValue(kind, out var holder) || holder == null)
            {
                holder = Build(kind);
                _holders[kind] = holder;
            }
            if (holder != null)
                holder.SetActive(true);
        }

        private GameObject Build(TolobPropKind kind)
        {
            if (_socket == null)
                _socket = FindSocket();
            // Sticks come from their own model; every other kind comes from the shared props
            // model.
            var model = kind == TolobPropKind.Stick ? _config.StickModel : _config.PropsModel;
            if (_socket == null || model == null)
                return null;
            var pose = _config.PoseOf(kind);
            var holder = new GameObject("Prop_" + kind);
            holder.transform.SetParent(_socket, false);
            holder.transform.localPosition = pose.Position;
            holder.transform.localRotation = Quaternion.Euler(pose.Euler);
            // Includes inactive children; only the first transform whose name matches each part is
            // copied, and a missing part is skipped.
            var found = model.GetComponentsInChildren<Transform>(true);
            foreach (var name in Parts[kind])
            {
                foreach (var transform in found)
                {
                    if (transform.name != name)
                        continue;
                    // Passing false for worldPositionStays keeps the part's local transform
                    // relative to the holder.
                    var copy = Instantiate(transform.gameObject, holder.transform, false);
                    // Renames the copy to drop the "(Clone)" suffix Unity adds on Instantiate.
                    copy.name = name;
                    foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
                    {
                        // The material is overridden only when one is set; otherwise the model's
                        // materials stay.
                        if (_config.Material != null)
                            renderer.sharedMaterial = _config.Material;
                    }
                    break;
                }
            }
            return holder;
        }

        private Transform FindSocket()
        {
            // Returns the first match in hierarchy order, inactive ones included; Build caches the
            // result in _socket.
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == HandSocket)
                    return transform;
            }
            return null;
        }
    }
}
