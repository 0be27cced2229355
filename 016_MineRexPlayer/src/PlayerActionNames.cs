/*
 * Holds string constants naming one action map, two control schemes and thirteen actions, so input
 * code looks them up by a shared name instead of repeating literals; All collects every action
 * name in declaration order for code that walks the whole set.
 */
namespace MineRex.Player
{
    /// <summary>
    /// Stable names for the action map, control schemes and actions authored in
    /// PlayerControls.inputactions, so the asset layout can change without
    /// touching runtime code.
    /// </summary>
    public static class PlayerActionNames
    {
        public const string Map = "Player";
        public const string KeyboardMouseScheme = "Keyboard&Mouse";
        public const string GamepadScheme = "Gamepad";

        public const string Move = "Move";
        public const string Look = "Look";
        public const string Jump = "Jump";
        public const string Sprint = "Sprint";
        public const string Crouch = "Crouch";
        public const string Interact = "Interact";
        public const string Throw = "Throw";
        public const string Push = "Push";
        public const string Ragdoll = "Ragdoll";
        public const string Emote = "Emote";
        public const string Pause = "Pause";
        public const string ToggleView = "ToggleView";
        public const string PushToTalk = "PushToTalk";

        /// <summary>
        /// Lists only the action constants, not Map or the scheme names; a new action constant must
        /// also be added here, or loops over All will skip it.
        /// </summary>
        public static readonly string[] All =
        {
            Move,
            Look,
            Jump,
            Sprint,
            Crouch,
            Interact,
            Throw,
            Push,
            Ragdoll,
            Emote,
            Pause,
            ToggleView,
            PushToTalk
        };
    }
}
