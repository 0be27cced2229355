/*
 * Declares byte-backed enums for tolob encounters, props, weapons and group reactions, plus choice
 * and outcome codes. In most of these, zero is None, so a default value reads as "nothing chosen".
 */
namespace MineRex.Activities.Rayon
{
    public enum SmokeChoice : byte
    {
        None = 0,
        NoSmoke = 1,
        Talk = 2,
    }

    public enum SmokeOutcome : byte
    {
        None = 0,
        Shoved = 1,
        Escort = 2,
        LostInterest = 3,
    }

    public enum SquatOut : byte
    {
        None = 0,
        Stood = 1,
        Fell = 2,
        LeftCardboard = 3,
    }

    public enum TolobEncounter : byte
    {
        /// <summary>
        /// TolobEncounter and TolobGroupReaction have no None member, so their default zero value
        /// is Smoke and Ignore.
        /// </summary>
        Smoke = 0,
        Money = 1,
        Ride = 2,
        Drink = 3,
        Wrestle = 4,
        Dispute = 5,
    }

    public enum TolobGroupReaction : byte
    {
        Ignore = 0,
        Join = 1,
        Flee = 2,
    }

    public enum TolobPropKind : byte
    {
        None = 0,
        Bottle = 1,
        Stick = 2,
        Knife = 3,
        Cigarette = 4,
    }

    public enum TolobWeapon : byte
    {
        None = 0,
        Bottle = 1,
        Stick = 2,
    }
}
