/*
 * A ScriptableObject asset that holds the prop models and material, the local hand pose for each
 * prop kind, and the weapon settings for each role. TolobProps reads the models, material and
 * poses when it builds a prop. WeaponOf, WeaponChance and ShoveScale hand out the fight values.
 * SetAssets and SetPose let code fill the asset instead of the inspector. Each switch sends
 * unlisted values to a fallback: the cigarette pose, the classic weapon, or a scale of 1.
 */
using System;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Чем владеет толоб. Чистое правило вынесено в <see cref="TolobPropsRules"/>, чтобы проверять без сцены.
    /// </summary>
    [CreateAssetMenu(menuName = "MineRex/Tolob Props Config", fileName = "TolobPropsConfig")]
    public sealed class TolobPropsConfig : ScriptableObject
    {
        [Header("Модели")]
        [Tooltip("tolob_props.fbx: Prop_Bottle(+Cap), Prop_Cigarette_Paper(+Filter), Prop_Knife_Blade(+Handle)")]
        [SerializeField] private GameObject _propsModel;
        [Tooltip("tolob_stick.fbx: Prop_Stick, Prop_Stick_Grip")]
        [SerializeField] private GameObject _stickModel;
        [SerializeField] private Material _material;

        [Header("Положение в правой руке (Socket_Hand_R), локально")]
        [SerializeField] private HandPose _bottlePose = new HandPose(Vector3.zero, Vector3.zero);
        [SerializeField] private HandPose _stickPose = new HandPose(Vector3.zero, Vector3.zero);
        [SerializeField] private HandPose _knifePose = new HandPose(Vector3.zero, Vector3.zero);
        [SerializeField] private HandPose _cigarettePose = new HandPose(Vector3.zero, Vector3.zero);

        [Header("Оружие в драке (по ролям, 7.4c-2)")]
        [SerializeField] private TolobWeapon _wrestlerWeapon;
        [SerializeField] private TolobWeapon _drunkardWeapon = TolobWeapon.Bottle;
        [SerializeField] private TolobWeapon _kidWeapon = TolobWeapon.Stick;
        [SerializeField] private TolobWeapon _classicWeapon = TolobWeapon.Stick;
        [Tooltip("Шанс, что толоб схватит оружие, вступившись за товарища"), Range(0f, 1f)]
        [SerializeField] private float _weaponChance = 0.8f;
        [Tooltip("Во сколько раз сильнее толчок с бутылкой / палкой"), Min(1f)]
        [SerializeField] private float _bottleShoveScale = 1.4f;
        [SerializeField, Min(1f)] private float _stickShoveScale = 1.8f;

        public GameObject PropsModel => _propsModel;
        public GameObject StickModel => _stickModel;
        public Material Material => _material;
        public float WeaponChance => _weaponChance;

        public HandPose PoseOf(TolobPropKind kind)
        {
            switch (kind)
            {
                case TolobPropKind.Bottle: return _bottlePose;
                case TolobPropKind.Stick: return _stickPose;
                case TolobPropKind.Knife: return _knifePose;
                // Cigarette, None and any other kind share this pose.
                default: return _cigarettePose;
            }
        }

        public TolobWeapon WeaponOf(TolobRole role)
        {
            switch (role)
            {
                case TolobRole.Wrestler: return _wrestlerWeapon;
                case TolobRole.Drunkard: return _drunkardWeapon;
                case TolobRole.Kid: return _kidWeapon;
                // Classic and any other role share this weapon.
                default: return _classicWeapon;
            }
        }

        public float ShoveScale(TolobWeapon weapon)
        {
            switch (weapon)
            {
                case TolobWeapon.Stick: return _stickShoveScale;
                case TolobWeapon.Bottle: return _bottleShoveScale;
                // With the defaults, a stick gives 1.8 and a bottle 1.4; None and any other weapon
                // give 1.
                default: return 1f;
            }
        }

        /// <summary>
        /// Overwrites all three at once; a null model makes Build return null for the kinds that
        /// need it.
        /// </summary>
        public void SetAssets(GameObject propsModel, GameObject stickModel, Material material)
        {
            _propsModel = propsModel;
            _stickModel = stickModel;
            _material = material;
        }

        /// <summary>
        /// Uses the same fallback as PoseOf, so setting the pose for None writes the cigarette
        /// pose.
        /// </summary>
        public void SetPose(TolobPropKind kind, HandPose pose)
        {
            switch (kind)
            {
                case TolobPropKind.Bottle: _bottlePose = pose; break;
                case TolobPropKind.Stick: _stickPose = pose; break;
                case TolobPropKind.Knife: _knifePose = pose; break;
                default: _cigarettePose = pose; break;
            }
        }

        /// <summary>
        /// Position and Euler angles local to the hand socket; Build turns Euler into a rotation
        /// with Quaternion.Euler.
        /// </summary>
        [Serializable]
        public struct HandPose
        {
            public Vector3 Position;
            public Vector3 Euler;

            public HandPose(Vector3 position, Vector3 euler)
            {
                Position = position;
                Euler = euler;
            }
        }
    }
}
