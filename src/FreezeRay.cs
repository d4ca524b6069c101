/*
 * Handles the freeze ray's per-enemy state, keyed by network object id. OnHostHit counts hits
 * within a ChillFor window and either stuns the enemy and broadcasts "frozen" or broadcasts
 * "chill" with the hit count and the number needed. Clients handle these in Chill and Freeze,
 * which record the chilled and frozen dictionaries, spawn a short-lived frost dot mesh, tint
 * renderers blue and start coroutines that slow the agent or later remove the tint. IsChilled and
 * IsFrozen read only that client-side state, and ShatterPatch uses IsFrozen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace CompanyRnD
{
    // Each host hit adds chill. After HitsToFreeze hits within ChillFor seconds the
    // enemy is frozen: stunned for FrozenSeconds. Clients show frost and a blue tint
    // and slow chilled enemies.
    internal static class FreezeRay
    {
        /// <summary>
        /// Seconds after the latest hit in which the next hit still adds to the count; also how
        /// long client frost and slowing last per hit.
        /// </summary>
        public const float ChillFor = 6f;

        /// <summary>
        /// Five minus Rules.Whole(lvl), never below 2: a Whole of 0 needs 5 hits, 1 needs 4, and 3
        /// or more needs 2.
        /// </summary>
        public static int HitsToFreeze(float lvl) => Mathf.Max(2, 5 - Rules.Whole(lvl));
        // 2 s base, +1 per level.
        public static float FrozenSeconds(float lvl) => 2f + lvl;

        /// <summary>
        /// Host-side counter: hits so far and the time the current window closes.
        /// </summary>
        private static readonly Dictionary<ulong, (int hits, float until)> chill = new Dictionary<ulong, (int, float)>();
        // Visual and slowing state, keyed by network object id.
        private static readonly Dictionary<ulong, (int hits, float until)> chilled = new Dictionary<ulong, (int, float)>();
        /// <summary>
        /// Client-side time each enemy's freeze ends; entries are compared against Time.time, not
        /// removed.
        /// </summary>
        private static readonly Dictionary<ulong, float> frozen = new Dictionary<ulong, float>();

        public static bool IsChilled(EnemyAI e)
        {
            // A frozen enemy also counts as chilled.
            return e != null && (IsFrozen(e)
                || chilled.TryGetValue(e.NetworkObjectId, out var c) && Time.time < c.until);
        }
        public static bool IsFrozen(EnemyAI e)
        {
            return e != null && frozen.TryGetValue(e.NetworkObjectId, out float until)
                && Time.time < until;
        }

        // ---------------- host ----------------

        public static void OnHostHit(EnemyAI e, float lvl)
        {
            ulong id = e.NetworkObjectId;
            // A hit after the window has closed starts over at 1, e.g. with 4 needed, hits at 0, 3
            // and 8 s count 1, 2, 3, but hits at 0 and 7 s count 1 and 1.
            int hits = chill.TryGetValue(id, out var c) && Time.time < c.until ? c.hits + 1 : 1;

            if (hits >= HitsToFreeze(lvl))
            {
                // Dropping the counter means the first hit after a freeze starts a new count.
                chill.Remove(id);
                float f = FrozenSeconds(lvl);
                Weapons.StunAll(e, f);
                // The freeze duration travels in the first element of Pos.
                Net.NoticeAllRaw(new Reply { Type = "frozen", NetId = id, Pos = new[] { f, 0f, 0f, 0f } });
                TestLog.Log("FREEZE", $"frozen enemy={TestLog.E(e)} seconds={f:0} after_hits={hits}");
                return;
            }
            chill[id] = (hits, Time.time + ChillFor);
            TestLog.Log("FREEZE", $"chill enemy={TestLog.E(e)} hits={hits}/{HitsToFreeze(lvl)}");
            // The hit count goes in Slot and the number needed in Pos[0].
            Net.NoticeAllRaw(new Reply { Type = "chill", NetId = id, Slot = hits,
                                         Pos = new[] { HitsToFreeze(lvl), 0f, 0f, 0f } });
        }

        // ---------------- clients ----------------

        public static void Chill(ulong id, int hits, float needed)
        {
            // Ids that are not spawned locally, or that carry no EnemyAI, are ignored.
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var o)) return;
            EnemyAI e = o.GetComponent<EnemyAI>();
            if (e == null) return;
            // Each hit restarts the chill window; the slowing coroutine is started only
            // when the enemy was not already chilled.
            bool wasChilled = chilled.ContainsKey(id) && Time.time < chilled[id].until;
            chilled[id] = (hits, Time.time + ChillFor);
            // Fraction of the way to freezing, e.g. 2 of 4 hits gives 0.5: frost amount 1.1 (22
            // dots) and a half-strength tint of 0.5.
            float progress = Mathf.Clamp01(hits / Mathf.Max(1f, needed));
            Frost(e, 0.6f + progress, ChillFor, new Color(0.55f, 0.85f, 1f));
            Blue(e, 0.25f + 0.5f * progress);
            // The coroutine runs on StartOfRound because this static class has no MonoBehaviour of
            // its own.
            if (!wasChilled) StartOfRound.Instance.StartCoroutine(SlowWhileChilled(e, id));
        }

        public static void Freeze(ulong id, float seconds)
        {
            // With the chilled entry gone, the slow loop exits on its next frame and leaves the
            // tint, since IsFrozen is now true.
            frozen[id] = Time.time + seconds;
            chilled.Remove(id);
            // visual only — the slow coroutine ends on its own once the state is gone
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var o)
                && o.GetComponent<EnemyAI>() is EnemyAI e)
            {
                Frost(e, 2.2f, seconds, new Color(0.75f, 0.95f, 1f));
                Blue(e, 1f);
                // After the freeze ends, the tint is cleared unless the enemy has been chilled
                // again meanwhile.
                StartOfRound.Instance.StartCoroutine(UnblueAfter(e, id, seconds));
            }
        }

        // While chilled, slow the enemy's NavMesh agent, more with each hit, but never
        // below 0.5 m/s.
        private static IEnumerator SlowWhileChilled(EnemyAI e, ulong id)
        {
            // The agent speed is captured once, on the first owner frame, so later hits scale from
            // the original speed rather than an already reduced one.
            float baseSpeed = -1f;
            while (e != null && !e.isEnemyDead && chilled.TryGetValue(id, out var c) && Time.time < c.until)
            {
                // owner only: it owns the NavMesh agent.
                if (e.IsOwner && e.agent != null)
                {
                    if (baseSpeed < 0) baseSpeed = e.agent.speed;
                    // deepens with hits
                    e.agent.speed = Mathf.Min(e.agent.speed, Mathf.Max(0.5f, baseSpeed * (1f - 0.2f * c.hits)));
                    TestLog.Log("FREEZE", $"slowing enemy={TestLog.E(e)} speed={e.agent.speed:0.0} base={baseSpeed:0.0}",
                        2f, "slow" + id);
                }
                yield return null;
            }
            // Runs however the loop ends: enemy gone or dead, entry removed, or window expired.
            chilled.Remove(id);
            // Keeps the tint if the enemy was frozen in the meantime.
            if (e != null && !IsFrozen(e)) Blue(e, 0f);
        }

        private static IEnumerator UnblueAfter(EnemyAI e, ulong id, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (e != null && !IsFrozen(e) && !chilled.ContainsKey(id)) Blue(e, 0f);
        }

        private static void Blue(EnemyAI e, float amount)
        {
            if (e == null) return;
            Color blue = new Color(0.45f, 0.75f, 1f);
            foreach (var r in e.GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned mesh renderers are tinted; other renderer types are left
                // alone.
                if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // A null block drops the overrides, so the renderer shows its material's own
                // colours again.
                if (amount <= 0f) { r.SetPropertyBlock(null); continue; }
                var m = r.sharedMaterial;
                if (m == null) continue;
                // A fresh property block per renderer leaves the shared material untouched: base
                // colour is blended from the material's own toward blue by amount, and emission is
                // blue scaled by 0.6 × amount.
                var pb = new MaterialPropertyBlock();
                if (m.HasProperty("_BaseColor")) pb.SetColor("_BaseColor", Color.Lerp(m.GetColor("_BaseColor"), blue, amount));
                if (m.HasProperty("_EmissiveColor")) pb.SetColor("_EmissiveColor", blue * (0.6f * amount));
                r.SetPropertyBlock(pb);
            }
        }

        private static void Frost(EnemyAI e, float amount, float seconds, Color col)
        {
            var mat = Lidar.Glow(col);
            // Without a glow material no frost is drawn.
            if (mat == null) return;
            var old = e.transform.Find("CompanyRnD.Frost");
            // Replacing the previous frost object keeps repeated hits from stacking dot clouds.
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            var go = new GameObject("CompanyRnD.Frost");
            go.transform.SetParent(e.transform, false);
            var pts = new List<Vector3>();
            // Chill passes amounts of 0.6 to 1.6, giving 12 to 32 dots; a freeze passes 2.2,
            // giving 44.
            int count = Mathf.RoundToInt(20f * amount);
            for (int i = 0; i < count; i++)
            {
                // Dots are scattered in local space within 0.7 m of the enemy's axis and 0.1 to
                // 1.6 m up.
                var c = UnityEngine.Random.insideUnitCircle * 0.7f;
                pts.Add(new Vector3(c.x, UnityEngine.Random.Range(0.1f, 1.6f), c.y));
            }
            var mesh = Lidar.Dots(pts, 0.035f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            UnityEngine.Object.Destroy(go, seconds);
            // The mesh is a separate object that destroying go does not free, so it is destroyed
            // just after its holder.
            UnityEngine.Object.Destroy(mesh, seconds + 0.1f);
        }

        // A hit on a frozen enemy lands with double force.
        [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
        internal static class ShatterPatch
        {
            private static void Prefix(EnemyAI __instance, ref int force)
            {
                // Hits with zero or negative force are left unchanged.
                if (!FreezeRay.IsFrozen(__instance) || force <= 0) return;
                TestLog.Log("FREEZE", $"shatter enemy={TestLog.E(__instance)} force={force}->{force * 2}");
                force *= 2;
            }
        }
    }
}
