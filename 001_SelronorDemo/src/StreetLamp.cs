/*
 * Serializable lamp record of coordinates and a height, which defaults to 6.
 */
using System;

namespace Selronor.Demo
{
    [Serializable]
    public sealed class StreetLamp
    {
        public string id;
        public double lat;
        public double lon;
        public float height = 6f;
        public bool measuredHeight;
    }
}
