using UnityEngine;

namespace MineRex.Activities.Excavation
{
    /// <summary>Находка раскопок: ключ имени для ленты находок и очки за сдачу в музей.</summary>
    public sealed class ExcavationFind : MonoBehaviour
    {
        [SerializeField] private string _nameKey = "find.pottery";
        /// <summary>
        /// Points count only while the find sits in the museum unbroken.
        /// </summary>
        [SerializeField, Min(0f)] private float _points = 10f;

        public string NameKey => _nameKey;
        public float Points => _points;

        public void Configure(string nameKey, float points)
        {
            _nameKey = nameKey;
            _points = points;
        }
    }
}
