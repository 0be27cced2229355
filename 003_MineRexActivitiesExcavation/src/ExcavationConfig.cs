/*
 * Holds the tuning for one excavation site: layers, strokes per layer, layer thickness, shovel
 * break chance and speed, finds per round and reach. The activity reads it for digging, cell
 * height and scoring.
 */
using UnityEngine;

namespace MineRex.Activities.Excavation
{
    [CreateAssetMenu(fileName = "ExcavationConfig", menuName = "MineRex/Activities/Excavation Config")]
    public sealed class ExcavationConfig : ScriptableObject
    {
        [Tooltip("Слоёв грунта в ячейке")]
        [SerializeField, Range(1, 6)] private int _layers = 3;

        [Tooltip("Сколько раз провести кистью (E), чтобы снять слой")]
        [SerializeField, Range(1, 10)] private int _brushStrokesPerLayer = 4;

        [Tooltip("Толщина слоя, м (курган — насыпь: ячейки копают вниз до земли)")]
        [SerializeField, Min(0.05f)] private float _layerHeight = 0.25f;

        [Tooltip("Лопата снимает слой сразу, но находку в этом слое ломает с таким шансом")]
        [SerializeField, Range(0f, 1f)] private float _shovelBreakChance = 0.6f;

        [Tooltip("Лопата копает, если ударила ячейку не медленнее, м/с")]
        [SerializeField, Min(0.5f)] private float _shovelMinSpeed = 3f;

        [Tooltip("Сколько находок прячется в кургане за раунд")]
        [SerializeField, Range(1, 16)] private int _findsPerRound = 6;

        [Tooltip("Кисть и лопата — не дальше стольких метров от ячейки")]
        [SerializeField, Min(1f)] private float _reach = 3f;

        public int Layers => _layers;
        public int BrushStrokesPerLayer => _brushStrokesPerLayer;
        public float LayerHeight => _layerHeight;
        public float ShovelBreakChance => _shovelBreakChance;
        public float ShovelMinSpeed => _shovelMinSpeed;
        public int FindsPerRound => _findsPerRound;
        public float Reach => _reach;
        /// <summary>
        /// The stroke count at which a cell is fully dug: 3 × 4 = 12 by default. The Range limits
        /// allow at most 6 × 10 = 60, which fits the byte per cell used for synced strokes.
        /// </summary>
        public int MaxStrokes => _layers * _brushStrokesPerLayer;
    }
}
