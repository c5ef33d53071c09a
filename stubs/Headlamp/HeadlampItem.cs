// Stand-in for the maker's Headlamp item: a GrabbableObject with its beam in a Light field named beam.
// As the item does, it sets its beam to its own brightness (the beam's when it started) each frame.
using UnityEngine;

namespace Headlamp
{
    public class HeadlampItem : GrabbableObject
    {
        public Light beam;
        private float _brightness;

        private void Start() { if (beam != null) _brightness = beam.intensity; }

        private void Update() { if (beam != null) beam.intensity = _brightness; }
    }
}
