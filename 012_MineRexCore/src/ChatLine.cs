/*
 * An immutable chat entry whose Describe turns it into display text through Loc.T, with the key
 * chosen by kind.
 */
using System;

namespace MineRex.Core
{
    public readonly struct ChatLine
    {
        public ChatLine(ChatKind kind, string name, string text, float receivedAt)
        {
            Kind = kind;
            // Null name or text become empty strings, so Describe never splits or formats null.
            Name = name ?? string.Empty;
            Text = text ?? string.Empty;
            ReceivedAt = receivedAt;
        }

        public ChatKind Kind { get; }
        public string Name { get; }
        public string Text { get; }
        public float ReceivedAt { get; }

        public const char ArgSeparator = '\u001F';

        public string Describe()
        {
            switch (Kind)
            {
                case ChatKind.System:
                    // For System lines, Name is the localization key and Text holds arguments
                    // split on ArgSeparator. An argument like "@key" is translated first, while a
                    // lone "@" stays literal.
                    string[] args = Text.Split(ArgSeparator);
                    for (int i = 0; i < args.Length; i++)
                        if (args[i].Length > 1 && args[i][0] == '@')
                            args[i] = Loc.T(args[i].Substring(1));
                    return Loc.T(Name, args);
                case ChatKind.Joined:
                    return Loc.T("chat.joined", Name);
                case ChatKind.Left:
                    return Loc.T("chat.left", Name);
                default:
                    return Loc.T("chat.line", Name, Text);
            }
        }
    }
}
