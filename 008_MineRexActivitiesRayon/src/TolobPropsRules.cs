/*
 * Maps a tolob's weapon and animation variant to the prop shown in its hand, with the weapon
 * first, and rolls whether a role's weapon is taken up.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    public static class TolobPropsRules
    {
        public static TolobPropKind ForVariant(int variant)
        {
            switch (variant)
            {
                // Only these listed variants show a prop; any other variant, including the 0 used
                // when there is no animator, shows none.
                case 6:
                case 32: return TolobPropKind.Cigarette;
                case 7:
                case 42: return TolobPropKind.Bottle;
                case 19: return TolobPropKind.Knife;
                default: return TolobPropKind.None;
            }
        }

        public static TolobPropKind ForWeapon(TolobWeapon weapon)
        {
            switch (weapon)
            {
                case TolobWeapon.Bottle: return TolobPropKind.Bottle;
                case TolobWeapon.Stick: return TolobPropKind.Stick;
                // Only Bottle and Stick map to props; any other weapon gives None, so Choose falls
                // through to the variant.
                default: return TolobPropKind.None;
            }
        }

        /// <summary>Чем он сейчас: оружие побеждает вариант, без оружия — как раньше.</summary>
        public static TolobPropKind Choose(TolobWeapon weapon, int variant)
        {
            var fromWeapon = ForWeapon(weapon);
            return fromWeapon != TolobPropKind.None ? fromWeapon : ForVariant(variant);
        }

        /// <summary>
        /// The roll must be strictly below the chance: at 0.8, a roll of 0.79 takes the weapon and
        /// 0.8 does not; a role weapon of None never yields one.
        /// </summary>
        public static TolobWeapon PickWeapon(TolobWeapon forRole, float chance, float roll) =>
            forRole != TolobWeapon.None && roll < chance ? forRole : TolobWeapon.None;
    }
}
