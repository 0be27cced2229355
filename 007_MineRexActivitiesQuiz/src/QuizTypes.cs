/*
 * Defines the enums for quiz panels, pack sources, round types and question types. Round and
 * question types carry EnumMember names, so JSON can spell them in lowercase.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace MineRex.Activities.Quiz
{
    public enum QuizPanel : int
    {
        None = 0,
        Choose,
        GiveCat,
        Auction,
        Answer,
        RemoveFinalTheme,
        FinalBet,
        FinalAnswer,
    }

    public enum QuizPackSource : int
    {
        BuiltIn = 0,
        Mods,
        SiGame,
    }

    public enum QuizRoundType
    {
        /// <summary>
        /// With a StringEnumConverter, as SiqConverter registers, Final is written to JSON as
        /// "final" rather than as the number 1.
        /// </summary>
        [EnumMember(Value = "normal")]
        Normal = 0,

        [EnumMember(Value = "final")]
        Final = 1,
    }

    public enum QuizQuestionType
    {
        [EnumMember(Value = "normal")]
        Normal = 0,

        /// <summary>
        /// The question type values read from and written to pack JSON are "normal", "cat",
        /// "auction" and "norisk".
        /// </summary>
        [EnumMember(Value = "cat")]
        Cat = 1,

        [EnumMember(Value = "auction")]
        Auction = 2,

        [EnumMember(Value = "norisk")]
        NoRisk = 3,
    }
}
