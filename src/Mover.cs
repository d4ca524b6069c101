using GameNetcodeStuff;
using System.Linq;
using UnityEngine;

namespace CompanyRnD
{
    /// <summary>Position a held robot by hand: it follows the player's view and snaps square
    /// to a neighbour if set near one.</summary>
    internal static class Mover
    {
        /// <summary>
        /// True while the given index is the robot being held. Robot is -1 when none is held.
        /// </summary>
        internal static bool IsMoving(int robot) => Robot == robot;

        internal static void Begin(int robot)
        {
            // An out-of-range index is ignored, so any robot already being held stays held.
            if (robot < 0 || robot >= Stations.All.Count) { return; }
            Robot = robot;
            // JustStarted reads true only during the frame Begin ran.
            startFrame = Time.frameCount;
            // Keep whatever angle it's already at, so it doesn't flip the moment you take it.
            yaw = Stations.All[robot].Root.transform.eulerAngles.y;
        }

        internal static void Cancel() { if (Robot >= 0) { Robot = -1; } }

        /// <summary>Steps it forward and keeps it on the floor in view. Returns true once the
        /// robot has been put down (placed or cancelled).</summary>
        internal static bool Update(PlayerControllerB p, bool place, bool cancel, bool rotate)
        {
            // The index can fall out of range while held. The move is dropped and reported as put
            // down.
            if (Robot < 0 || Robot >= Stations.All.Count) { Robot = -1; return true; }
            Stations.Station s = Stations.All[Robot];
            // Cancel sends no move request. Only Sync is called, and the robot stays where it was
            // last shown.
            if (cancel) { Robot = -1; Stations.Sync(); return true; }
            // Steps of 45 degrees wrap at 360, so 315 turns to 0.
            if (rotate) { yaw = (yaw + 45f) % 360f; }
            Transform cam = p.gameplayCamera.transform;
            Vector3 pos = cam.position;
            // A little way out in front.
            Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            // The ray starts one unit above a point 2.2 ahead and reaches 4 down. If it hits
            // nothing, the robot hangs at that raised point.
            Vector3 dest = pos + fwd.normalized * 2.2f + Vector3.up;
            // Ignore the robot's own collider or it blocks the ray.
            Collider[] own = s.Root.GetComponentsInChildren<Collider>();
            foreach (Collider c in own) { c.enabled = false; }
            if (Physics.Raycast(dest, Vector3.down, out RaycastHit hit, 4f, -1, QueryTriggerInteraction.Ignore))
            {
                dest = hit.point;
            }
            foreach (Collider c in own) { c.enabled = true; }

            // Snap: face the way its neighbour faces and line up with it, so a full row reads
            // as one wall.
            float tYaw = yaw;
            // Only open slots within SnapRadius count, and the nearest one wins.
            float best = SnapRadius;
            Vector3 aim = dest;
            for (int i = 0; i < Stations.All.Count; i++)
            {
                if (i == Robot || Stations.All[i].Root == null || !Stations.All[i].Root.activeSelf) { continue; }
                Transform o = Stations.All[i].Root.transform;
                foreach (float side in new[] { -1f, 1f })
                {
                    // A slot is one robot width along the neighbour's right axis, on either side.
                    Vector3 at = o.position + o.right * RobotWidth * side;
                    // A slot already held by a third active robot, within half a width, is
                    // skipped.
                    if (Stations.All
                        .Where((x, j) => j != Robot && j != i && x.Root != null && x.Root.activeSelf)
                        .Any(x => Vector3.Distance(x.Root.transform.position, at) < RobotWidth * 0.5f))
                    { continue; }
                    // Flat: only distance on the floor plane, so being up or down a step
                    // doesn't put a robot out of reach of its neighbour.
                    float d = Vector3.Distance(new Vector3(aim.x, at.y, aim.z), at);
                    if (d < best) { best = d; dest = at; tYaw = o.eulerAngles.y; }
                }
            }

            s.Root.transform.SetPositionAndRotation(dest, Quaternion.Euler(0f, tYaw, 0f));
            // While held, only the local transform moves. The network sees the robot only once it
            // is placed.
            if (!place) { return false; }
            // Pos packs x, y, z, then yaw.
            Net.Send(new Request { Type = "move", Robot = Robot, Pos = new[] { dest.x, dest.y, dest.z, tYaw } });
            Robot = -1;
            return true;
        }

        internal static int Robot = -1;
        static float yaw;
        internal static bool JustStarted => Time.frameCount == startFrame;
        const float SnapRadius = 0.9f;
        const float RobotWidth = 1.15f;
        static int startFrame;
    }
}
