// Stand-in for the maker's Headlamp item: a GrabbableObject with its beam in a Light field named beam.
using UnityEngine;

namespace Headlamp
{
    public class HeadlampItem : GrabbableObject
    {
        public Light beam;
    }
}
