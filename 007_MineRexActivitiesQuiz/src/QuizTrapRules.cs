using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Решения подлянок викторины — чистые функции без состояния:
    /// когда открыть люк, включить вентилятор, двигать кнопки, выстрелить конфетти.
    /// </summary>
    public static class QuizTrapRules
    {
        /// <summary>Люк открывается под неверно ответившим (кроме финала).</summary>
        public static bool OpensHatch(QuizAnswerResult result, bool enabled)
        {
            // The final never opens a hatch, even on a wrong answer.
            return enabled && !result.Correct && !result.IsFinal;
        }

        /// <summary>Кнопки ездят на обычном вопросе от пороговой цены.</summary>
        public static bool ButtonsMove(QuizQuestion question, bool enabled, int threshold)
        {
            // Only Normal questions move buttons; special types never do, whatever the price.
            return enabled && question != null && question.Type == QuizQuestionType.Normal
                   && question.Price >= threshold;
        }

        /// <summary>Вентилятор на обычном вопросе — с заданным шансом.</summary>
        public static bool FanBlows(QuizQuestion question, bool enabled, float chance, float roll)
        {
            // roll is expected in [0, 1); chance 0 never fires, chance 1 always fires.
            return enabled && question != null && question.Type == QuizQuestionType.Normal && roll < chance;
        }

        /// <summary>Конфетти — за верный ответ на самый дорогой вопрос темы (кроме финала).</summary>
        public static bool Confetti(QuizAnswerResult result, QuizTheme theme, QuizQuestion question, bool enabled)
        {
            // Confetti needs a correct, non-final answer and a known theme and question.
            if (!enabled || !result.Correct || result.IsFinal || theme == null || question == null)
                return false;
            foreach (var other in theme.Questions)
            {
                // Ties count as the top: a question equal in price to the maximum still earns
                // confetti.
                if (other.Price > question.Price)
                    return false;
            }
            return true;
        }

        /// <summary>Смещение кнопки по синусу, со сдвигом фазы у каждого подиума.</summary>
        public static float ButtonOffset(float time, int podium, float travel, float frequency)
        {
            // Phase step 0.37 per podium keeps neighbours out of sync; period is 1/frequency s,
            // amplitude ±travel.
            return Mathf.Sin((time * frequency + podium * 0.37f) * Mathf.PI * 2f) * travel;
        }

        /// <summary>Игрок в яме под люком: над его площадью и ниже верха сцены.</summary>
        public static bool InPit(Vector3 player, Vector3 hatchCenter, float stageTop, float hatchHalfSize)
        {
            // The 0.3 m margin above stage top still counts a player standing in the opening as in
            // the pit.
            return Mathf.Abs(player.x - hatchCenter.x) <= hatchHalfSize
                   && Mathf.Abs(player.z - hatchCenter.z) <= hatchHalfSize
                   && player.y < stageTop + 0.3f;
        }

        /// <summary>Игрок у своего подиума: рядом по горизонтали и не ниже сцены.</summary>
        public static bool AtPodium(Vector3 player, Vector3 stand, float stageTop, float reach, float minHeight)
        {
            var offset = new Vector2(player.x - stand.x, player.z - stand.z);
            // Distance is horizontal only; height is checked separately so a player under the
            // podium fails.
            return offset.magnitude <= reach && player.y >= stageTop + minHeight;
        }
    }
}
