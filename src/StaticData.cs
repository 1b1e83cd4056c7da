/*
 * Holds a tank's stats as nullable fields, each possibly absent, and declares two empty screen
 * behaviours.
 */
using UnityEngine;

namespace StaticData
{
    // A tank's static data.
    public class vehicle
    {
        public int? hardness;
        public int? damage;
        public int? speed;
        public int? attackspeed;
        public float? gold_mult;
    }
}

namespace UI
{
    public class VehicleListElement : MonoBehaviour
    {
    }

    public class SelectCharacterScreen : MonoBehaviour
    {
    }
}
