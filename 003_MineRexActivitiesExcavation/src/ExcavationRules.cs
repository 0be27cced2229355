/*
 * Pure helpers for an excavation activity: Bury picks distinct cells from a seed and gives each a
 * burial depth, while IsLayerCleared and AfterShovel turn a running stroke count into layer
 * progress. A caller advances the stroke count with AfterShovel, then tests each burial's Layer
 * with IsLayerCleared.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Activities.Excavation
{
    /// <summary>考古发掘的纯规则：埋藏布设 + 逐层刨挖的判定。纯数据，可独立验证。</summary>
    public static class ExcavationRules
    {
        /// <summary>一处埋藏：格位索引 + 它藏在第几层（第几次刨挖才露出）。</summary>
        public readonly struct Burial
        {
            public Burial(int cell, int layer)
            {
                Cell = cell;
                Layer = layer;
            }

            /// <summary>格位索引（0..cells-1）。</summary>
            public int Cell { get; }

            /// <summary>埋藏深度（1..layers）：刨到累计第 Layer 层时出土。</summary>
            public int Layer { get; }
        }

        /// <summary>
        /// Fisher–Yates 打乱格位，取前 count 个作埋藏位，赋各自的埋藏层（1..layers）。
        /// count 超过格数则全埋。
        /// </summary>
        public static List<Burial> Bury(int seed, int cells, int count, int layers)
        {
            var random = new Random(seed);
            var order = new List<int>();
            for (var i = 0; i < cells; i++)
            {
                order.Add(i);
            }

            // Every draw comes from one Random, so the same seed always yields the same cell order
            // and the same depths.
            for (var i = order.Count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }

            var buried = new List<Burial>();
            for (var k = 0; k < count && k < cells; k++)
            {
                // Next(layers) returns 0..layers-1, so adding 1 gives depths 1..layers.
                buried.Add(new Burial(order[k], 1 + random.Next(layers)));
            }

            return buried;
        }

        /// <summary>第 layer 层是否已刨开：累计刨挖次数达到该层所需次数即出土。</summary>
        public static bool IsLayerCleared(int strokes, int layer, int strokesPerLayer)
        {
            return strokes >= layer * strokesPerLayer;
        }

        /// <summary>
        /// 刨一下之后的累计次数：前进到下一层的节拍，封顶到 maxStrokes。
        /// </summary>
        public static int AfterShovel(int strokes, int strokesPerLayer, int maxStrokes)
        {
            // Snaps up to the next layer boundary, even from mid-layer: strokes 3 with 2 per layer
            // gives (3/2+1)*2 = 4.
            var advanced = (strokes / strokesPerLayer + 1) * strokesPerLayer;
            return advanced <= maxStrokes ? advanced : maxStrokes;
        }
    }
}
