using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>Цвета состояния кнопки. Решает подиум, рисует — кнопка.</summary>
    public static class QuizColors
    {
        /// <summary>
        /// Colours are picked by the podium per seat state; only the button draws them.
        /// </summary>
        public static readonly Color Empty = new Color(0.3f, 0.3f, 0.3f);       // серый
        public static readonly Color Idle = new Color(0.55f, 0.1f, 0.1f);       // темно-красный
        public static readonly Color Locked = new Color(0.25f, 0.05f, 0.05f);   // потемнее красного
        public static readonly Color Ready = new Color(0.1f, 0.9f, 0.2f);       // изумрудный
        public static readonly Color Answering = new Color(1f, 0.8f, 0.1f);     // жёлтый
    }
}
