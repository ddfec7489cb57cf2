using System;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>
    /// The zoom bands, by strictly increasing upper limit. ZoomCalibration validates it (version 1
    /// only) and stores it as JSON.
    /// </summary>
    [Serializable]
    public sealed class ZoomProfile
    {
        public int version = 1;
        public ZoomBand[] bands;
    }

    /// <summary>A class, since the calibration panel edits the active band in place.</summary>
    [Serializable]
    public sealed class ZoomBand
    {
        public string name;
        /// <summary>Exclusive upper limit; the band starts at the previous band's limit.</summary>
        public float upperMetresPerPixel;
        /// <summary>ZoomClass mask of the classes shown in this band.</summary>
        public int visible;
        /// <summary>Size factors of marks, lights and light sectors, each within 0.4–2.5.</summary>
        public float markScale = 1, lightScale = 1, sectorScale = 1;
    }

    /// <summary>Gives an object and its children a zoom class, ahead of matching by name.</summary>
    public sealed class ZoomClassTag : MonoBehaviour
    {
        public ZoomClass Category;
    }
}
