/*
 * Turns per-frame mouse state into map camera changes: a middle-button drag pans, a right drag or
 * Alt with a left drag orbits, and the wheel zooms toward the cursor. Apply keeps the active drag
 * mode and the last cursor position between calls, so it expects one ReadPointer snapshot per
 * frame. Pan and zoom shift the horizontal Offset using ground points found under the cursor.
 * Orbit and zoom change the caller's yaw, pitch and zoom through ref parameters. A cursor over a
 * UI panel cannot start a drag or zoom, but it does not stop a drag already under way.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed class MapMouseNavigation
    {
        public struct Pointer
        {
            public Vector2 Position;
            public float Scroll;
            public bool PanPressed, PanHeld, OrbitPressed, OrbitHeld, Focused;
        }

        private enum Drag
        {
            None,
            Pan,
            Orbit
        }

        private Drag drag;
        private Vector2 previous;
        public Vector3 Offset { get; private set; }

        /// <summary>
        /// Drops the vertical component and cancels any drag, so the next frame does not continue
        /// panning from the old state.
        /// </summary>
        public void SetOffset(Vector3 value)
        {
            Offset = new Vector3(value.x, 0, value.z);
            drag = Drag.None;
        }

        public void Reset()
        {
            Offset = Vector3.zero;
            drag = Drag.None;
        }

        public static Pointer ReadPointer()
        {
            bool altOrbit = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            return new Pointer
            {
                Position = Input.mousePosition,
                Scroll = Input.mouseScrollDelta.y,
                PanPressed = Input.GetMouseButtonDown(2),
                PanHeld = Input.GetMouseButton(2),
                OrbitPressed = Input.GetMouseButtonDown(1) || (altOrbit && Input.GetMouseButtonDown(0)),
                OrbitHeld = Input.GetMouseButton(1) || (altOrbit && Input.GetMouseButton(0)),
                Focused = Application.isFocused
            };
        }

        /// <summary>
        /// Mouse y counts up from the bottom, while the panel rect counts down from the top, so y
        /// is flipped before the test.
        /// </summary>
        public static bool OverPanel(Vector2 position, Rect panel, float screenHeight)
        {
            return MapSettingsMenu.ResolveBounds(panel).Contains(new Vector2(position.x, screenHeight - position.y));
        }

        /// <summary>
        /// Prefers a surface hit, then falls back to the y=0 plane. It fails only when the ray
        /// misses that plane too.
        /// </summary>
        private static bool OnPlane(Camera camera, Vector2 mouse, out Vector3 point)
        {
            Ray ray = camera.ScreenPointToRay(mouse);
            if (SurfaceCamera.Raycast(ray, out point, 1.2e8f)) return true;
            Plane plane = new Plane(Vector3.up, Vector3.zero);
            if (plane.Raycast(ray, out float distance))
            {
                point = ray.GetPoint(distance);
                return true;
            }

            point = Vector3.zero;
            return false;
        }

        public void Apply(Camera camera, Vector3 pivot, Pointer pointer, bool overPanel, ref float yaw, ref float pitch, ref float zoom,
            float minZoom, float maxZoom, float maxPitch = 89)
        {
            // Losing focus cancels the drag, so a button released outside the window cannot leave
            // it stuck.
            if (!pointer.Focused)
            {
                drag = Drag.None;
                return;
            }

            // Returns with nothing changed, including the drag state.
            if (MapViewportRig.BlocksPrimary(camera, pointer.Position)) return;
            overPanel |= VoyageWorkspace.OverPanel(pointer.Position) || OwnVesselPilot.OverPanel(pointer.Position) ||
                (VoyageWorkspace.Current != null && VoyageWorkspace.Current.Editing && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)));
            overPanel |= MapViewportRig.OverControls(pointer.Position) || VoyageController.OverPanel(pointer.Position);
            // Releasing the button that started the drag ends it.
            if ((drag == Drag.Pan && !pointer.PanHeld) || (drag == Drag.Orbit && !pointer.OrbitHeld)) drag = Drag.None;
            // If both buttons go down in the same frame, pan wins over orbit.
            if (drag == Drag.None && !overPanel)
            {
                if (pointer.PanPressed)
                {
                    drag = Drag.Pan;
                    previous = pointer.Position;
                }
                else if (pointer.OrbitPressed)
                {
                    drag = Drag.Orbit;
                    previous = pointer.Position;
                }
            }

            if (drag == Drag.Pan)
            {
                if (OnPlane(camera, previous, out Vector3 start) && OnPlane(camera, pointer.Position, out Vector3 end))
                {
                    // Moving the offset by the ground point under the old cursor minus the one
                    // under the new cursor makes the map follow the drag.
                    Vector3 delta = start - end;
                    if (delta.sqrMagnitude > 0) MapViewportRig.Current?.Navigated(camera, true);
                    Offset += new Vector3(delta.x, 0, delta.z);
                }
            }
            else if (drag == Drag.Orbit)
            {
                Vector2 delta = pointer.Position - previous;
                if (delta.sqrMagnitude > 0) MapViewportRig.Current?.Navigated(camera, false);
                // Wraps yaw into [-180, 180). For example, yaw 170 with delta.x 80 gives 190,
                // which becomes -170.
                yaw = Mathf.Repeat(yaw + delta.x * .25f + 180, 360) - 180;
                pitch = Mathf.Clamp(pitch - delta.y * .25f, 15, maxPitch);
            }

            if (!overPanel && drag == Drag.None && pointer.Scroll != 0)
            {
                // Each wheel notch scales zoom by exp(-0.14), about 0.869. For example, 100
                // becomes 86.9.
                float nextZoom = Mathf.Clamp(zoom * Mathf.Exp(-pointer.Scroll * .14f), minZoom, maxZoom);
                if (OnPlane(camera, pointer.Position, out Vector3 hit))
                {
                    // Moves the pivot that fraction of the way toward the hit, here about 13%, so
                    // the point under the cursor stays roughly in place.
                    Vector3 move = (hit - pivot) * (1 - nextZoom / zoom);
                    Offset += new Vector3(move.x, 0, move.z);
                }

                zoom = nextZoom;
            }

            // Updated every frame so that the deltas are per frame.
            previous = pointer.Position;
        }
    }
}
