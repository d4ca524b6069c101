#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace CompanyRnD;

internal static partial class SelfTest {
	// A realistic route, because people cut corners: land on a moon, use every kind of new gear there, then step past the
	// walls and make sure they work inside as well.
	private static IEnumerator MoonLeg() {
		StartOfRound sor = StartOfRound.Instance;
		sor.allowLocalPlayerDeath = false;
		Store.S.DebugUnlimited = true;
		// Each robot entry is kept with its original rarity so the real chances can be put back
		// once this landing is done.
		List<(SpawnableItemWithRarity s, int r)> robots = sor.levels
			.Where(l => l?.spawnableScrap != null)
			.SelectMany(l => l.spawnableScrap)
			.Where(s => s?.spawnableItem == BrokenRobotItem.Item)
			.Select(s => (s, s.rarity)).ToList();
		foreach (var (s, _) in robots) s.rarity = 0;		// no moon has a chance of a broken robot for this landing

		// Iterators can't take ref or out parameters, so LandOnMoon reports success through this
		// one-element array.
		bool[] ok = new bool[1];
		yield return LandOnMoon("land on a moon", ok);
		// Rarities are restored right after landing, whether or not it worked, so later landings
		// use the normal chance.
		foreach (var (s, r) in robots) s.rarity = r;
		RoundManager rm = RoundManager.Instance;
		if (ok[0]) {
			yield return new WaitForSecondsRealtime(15f);

			// With zero chance on every moon, exactly one robot is expected here; AfterCompany
			// runs the same check without that limit.
			RobotCheck("a moon with no chance of a broken robot still has one", true);

			// A specimen is scrap, but not scrap of this moon: spawning one must not change the moon's totals.
			float mTotal = rm.totalScrapValueInLevel; int mGot = rm.scrapCollectedInLevel, mFound = rm.valueOfFoundScrapItems;
			// Sentinel values: if spawning the specimen touches these counters, they stop reading
			// 7 and 8. The real values are written back afterwards.
			rm.scrapCollectedInLevel = 7; rm.valueOfFoundScrapItems = 8;
			GrabbableObject made = UsableItems.SpawnScrapByName(Specimens.Kinds[0].Item,
				P.transform.position + P.transform.forward);
			yield return new WaitForSecondsRealtime(2);
			Check("new specimens don't change the moon's scrap totals", () =>
				made == null || made.scrapValue <= 0 ? "no specimen, or it's worth nothing"
				: rm.totalScrapValueInLevel != mTotal ? $"total {mTotal} -> {rm.totalScrapValueInLevel}"
				: rm.scrapCollectedInLevel != 7 || rm.valueOfFoundScrapItems != 8 ? $"collected 7, 8 -> {rm.scrapCollectedInLevel}, {rm.valueOfFoundScrapItems}" : null);
			rm.scrapCollectedInLevel = mGot; rm.valueOfFoundScrapItems = mFound;
			if (made != null && made.NetworkObject.IsSpawned) made.NetworkObject.Despawn(true);
		}
		// A failed landing ends the leg here, and takes off first only if the ship is still on the
		// ground.
		if (!ok[0]) { if (!sor.inShipPhase) yield return LeaveMoon("the moon"); sor.allowLocalPlayerDeath = true; yield break; }

		Teleport(OpenGround());
		yield return new WaitForSecondsRealtime(1f);

		foreach (string id in new[] { "arc", "smg", "shrink", "freeze" })
			yield return WeaponTest(id);
		yield return JarTest();
		foreach (string id in Gadgets)
			yield return GadgetTest(id, "outside");
		yield return RelayTest();
		yield return TrapTest();

		GameObject[] nodes = RoundManager.Instance.insideAINodes;
		GameObject start = nodes == null ? null : nodes.FirstOrDefault(n => n != null);
		if (start == null) Fail("go inside the facility", "no inside nodes");
		else {
			Teleport(start.transform.position, true);
			yield return new WaitForSecondsRealtime(1.5f);
			Check("go inside the facility", () => P.isInsideFactory ? null : "not inside");
			yield return GadgetTest("lidar", "inside");
			yield return GadgetTest("jammer", "inside");
			yield return RecallTest();
		}

		yield return LeaveMoon(sor.currentLevel.PlanetName);
		sor.allowLocalPlayerDeath = true;
	}

	// After going to the shop: landing and taking off must count the players again, and a one-moon effect must be used up
	// by a moon, not by the Company.
	private static IEnumerator AfterCompany() {
		StartOfRound sor = StartOfRound.Instance;
		// A one-moon effect is taken as one that isn't permanent, has no quota limit (UntilQuota
		// below zero) and has at least one moon left.
		ActiveEffect oneMoon = Store.S.EffectsOf(MyKey).FirstOrDefault(e => !e.Permanent && e.UntilQuota < 0 && e.MoonsLeft > 0);
		Note(oneMoon != null ? $"watching one-moon effect '{oneMoon.GearId}' (moons left {oneMoon.MoonsLeft})" : "no one-moon effect to watch");
		yield return LeaveMoon("the Company");
		// Without a take-off the ship can't land again, so nothing further here can run.
		if (!sor.inShipPhase) yield break;
		if (oneMoon != null)
			Check("leaving the Company doesn't use up a one-moon effect", () =>
				Store.S.EffectsOf(MyKey).Contains(oneMoon) ? null : "it was removed");

		// On the way back landing must count the players again: otherwise a Global sale keeps the number of the lobby.
		bool[] ok = new bool[1];
		// Sentinel: with one player in the test, a recount turns 9 into 1.
		Store.S.PricePlayers = 9;
		yield return LandOnMoon("land on a moon after the Company", ok);
		if (ok[0]) {
			// Polls every 0.5 s for up to 10 s (20 polls) and stops early once the value moves off
			// 9.
			for (float t = 0; t < 10 && Store.S.PricePlayers == 9; t += 0.5f) yield return new WaitForSecondsRealtime(0.5f);  // counting happens a bit after landing
			Check("landing counts the players (for Global prices)", () => Store.S.PricePlayers == 1 ? null : $"{Store.S.PricePlayers}");
		}
		// Set to the sentinel again so the take-off recount is checked on its own.
		Store.S.PricePlayers = 9;
		if (ok[0]) {
			yield return new WaitForSecondsRealtime(15f);
			RobotCheck("a moon with the normal chance has a broken robot", false);
		}
		yield return LeaveMoon("the moon");
		if (ok[0]) Check("going into orbit counts the players (for Global prices)", () => Store.S.PricePlayers == 1 ? null : $"{Store.S.PricePlayers}");
		if (oneMoon != null && ok[0])
			Check("a one-moon effect runs out after a moon", () =>
				Store.S.EffectsOf(MyKey).Contains(oneMoon) ? $"still there (moons left {oneMoon.MoonsLeft})" : null);
	}

	// What a broken robot has to be: there right after landing, counted in the moon's total, near walkable ground so it
	// can't fall out of the world, and worth something. `exactlyOne` asks for just one of them.
	private static void RobotCheck(string name, bool exactlyOne) {
		Check(name, () => {
			List<GrabbableObject> found = Object.FindObjectsOfType<GrabbableObject>()
				.Where(g => g.itemProperties == BrokenRobotItem.Item && !g.isInShipRoom).ToList();
			if (found.Count == 0) return "none";
			if (exactlyOne && found.Count != 1) return $"{found.Count} of them";
			GrabbableObject r = found[0];
			Note($"broken robots on the moon: {found.Count}; the first is at {r.transform.position}, worth {r.scrapValue}; the moon's total is {RoundManager.Instance.totalScrapValueInLevel}");
			if (found.Any(g => g.scrapValue <= 0)) return "worth nothing";
			// Only a lower bound: the moon's total also holds the other scrap, so it must be at
			// least the robots' summed value.
			if (RoundManager.Instance.totalScrapValueInLevel < found.Sum(g => g.scrapValue)) return "not counted in the moon's total";
			// Only the first robot's position is tested, and it must lie within 2 units of the
			// navmesh.
			return NavMesh.SamplePosition(r.transform.position, out _, 2, NavMesh.AllAreas) ? null : $"not near walkable ground ({r.transform.position})";
		});
	}

	private static IEnumerator LeaveMoon(string where) {
		StartOfRound sor = StartOfRound.Instance;
		sor.EndGameServerRpc((int)P.playerClientId);
		// Checks once a second for up to 90 s, then always waits 6 s more before judging.
		for (float t = 0; t < 90 && !sor.inShipPhase; t++) yield return new WaitForSecondsRealtime(1);
		yield return new WaitForSecondsRealtime(6);
		if (sor.inShipPhase) Pass($"take off from {where}", "");
		else Fail($"take off from {where}", "still not in orbit after 90 s");
	}

	// Each kind of trap gets its case; then a Portable Mine must not be packed up.
	private static IEnumerator TrapTest() {
		yield return TrapCase("turret", TrapItems.Prefab<Turret>(), "Disarmed turret", "smg", false);
		yield return TrapCase("landmine", TrapItems.Prefab<Landmine>(), "Disarmed landmine", "mine", true);

		// A portable mine must be refused when it's asked to be packed up.
		HashSet<Landmine> oldMines = new(Object.FindObjectsOfType<Landmine>());
		Weapons.PlaceMine(P.transform.position + P.transform.forward * 1.8f);
		yield return new WaitForSecondsRealtime(1);
		// The new mine is found by comparing against the set taken before placing it.
		Landmine ours = Object.FindObjectsOfType<Landmine>().FirstOrDefault(m => !oldMines.Contains(m));
		if (ours == null) { Fail("pack up: Portable Mine", "it wasn't placed"); yield break; }
		// Disarmed first so the pack-up request acts on a mine that can't go off.
		ours.ToggleMineServerRpc(false);			// make sure it's not armed before anything happens to it
		yield return new WaitForSecondsRealtime(1);
		// The mine is named by its network object id, sent as text.
		Net.Send(new() { Type = "packup", Name = ours.NetworkObjectId.ToString() });
		yield return new WaitForSecondsRealtime(1.5f);
		Check("pack up: a Portable Mine is refused", () =>
			ours != null && ours.NetworkObject.IsSpawned ? null : "it was packed up");
		if (ours != null && ours.NetworkObject.IsSpawned) ours.NetworkObject.Despawn(true);
	}

	private static Vector3 OpenGround() {
		// The nearest outside node that keeps a clear margin from the ship.
		Vector3 ship = StartOfRound.Instance.elevatorTransform.position;
		List<Vector3> nodes = RoundManager.Instance.outsideAINodes?.Where(n => n != null).Select(n => n.transform.position).ToList() ?? new();
		// The nearest node more than 15 units from the ship. FirstOrDefault gives Vector3.zero
		// when none qualify, so a node lying exactly at the origin is treated as no node.
		Vector3 far = nodes.Where(n => Vector3.Distance(n, ship) > 15).OrderBy(n => Vector3.Distance(n, ship)).FirstOrDefault();
		if (far == default) far = ship + StartOfRound.Instance.elevatorTransform.forward * 20;
		// The chosen point is snapped to the navmesh within 10 units; if that fails it is used
		// unsnapped.
		return NavMesh.SamplePosition(far, out NavMeshHit h, 10, NavMesh.AllAreas) ? h.position : far;
	}

	// Sets the inside flag both locally and over the network.
	private static void Teleport(Vector3 to, bool inside = false) {
		PlayerControllerB p = P;
		p.isInsideFactory = inside;
		// The flag is set locally and by RPC so the other clients see the same inside state.
		StartOfRound.Instance.SwitchIsInsideFactoryRpc((int)p.playerClientId, inside);
		// Cleared so a teleport away from the ship doesn't leave the player counted as inside it.
		p.isInElevator = false; p.isInHangarShipRoom = false;
		p.TeleportPlayer(to);
	}

	private static void LookAt(Vector3 at) {
		PlayerControllerB p = P; Vector3 d = at - p.transform.position; d.y = 0;
		// Within 0.1 units horizontally there is no direction to face, so the view is left as it
		// is.
		if (d.sqrMagnitude < 0.01f) return;
		p.transform.rotation = Quaternion.LookRotation(d);
		Transform cam = p.gameplayCamera.transform;
		Vector3 to = at + Vector3.up * 0.4f - cam.position;
		// Negative because a positive x rotation tilts the camera down. A target 45° above gives
		// y=0.707, asin 45°, pitch -45.
		float pitch = -Mathf.Asin(Mathf.Clamp(to.normalized.y, -1, 1)) * Mathf.Rad2Deg;
		// cameraUp is set to the same pitch as the camera.
		cam.localEulerAngles = new Vector3(pitch, 0, 0); p.cameraUp = pitch;
	}

	private static GearItem SpawnGear(string id) {
		GearItem it = DebugCommands.SpawnInShip(Catalog.Get(id).Name, 1, true).FirstOrDefault()?.GetComponent<GearItem>();
		if (it == null) return null;
		// Unlimited uses and a full battery, so a test never fails for running out.
		it.UsesLeft = int.MaxValue;
		it.transform.position = P.transform.position + Vector3.up;
		it.playerHeldBy = P;
		if (it.insertedBattery != null) { it.insertedBattery.charge = 1; it.insertedBattery.empty = false; }
		return it;
	}

	private static void Drop(GearItem it) {
		if (it == null) return;
		it.playerHeldBy = null;
		if (it.NetworkObject != null && it.NetworkObject.IsSpawned) it.NetworkObject.Despawn(true);
	}

	// Spawns a Hoarding bug, if any moon lists one.
	private static EnemyAI SpawnBug(Vector3 at, float yaw) {
		// Every moon's inside and outside enemy lists are searched, and the first type named
		// "Hoarding bug" is used.
		EnemyType bug = StartOfRound.Instance.levels.SelectMany(l => (l.Enemies ?? new()).Concat(l.OutsideEnemies ?? new())).Select(s => s?.enemyType).FirstOrDefault(t => t != null && t.enemyName == "Hoarding bug");
		if (bug == null) return null;
		NetworkObjectReference spawned = RoundManager.Instance.SpawnEnemyGameObject(at, yaw, -1, bug);
		return spawned.TryGet(out NetworkObject obj) ? obj.GetComponent<EnemyAI>() : null;
	}

	private static void Kill(EnemyAI e) {
		if (e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned) e.NetworkObject.Despawn(true);
	}

	private static string State(EnemyAI e) => e == null || e.NetworkObject == null || !e.NetworkObject.IsSpawned
		? "gone" : $"hp={e.enemyHP} dead={e.isEnemyDead} stun={e.stunNormalizedTimer:0.00} scale={e.transform.localScale.x:0.00}";

	// A bug in front of the player, aimed at and shot: damage, a stun, death, shrinking or being gone all count as an effect;
	// the rest is for reporting what happened.
	private static IEnumerator WeaponTest(string id) {
		PlayerControllerB p = P;
		Vector3 at = p.transform.position + p.transform.forward * 5;
		if (NavMesh.SamplePosition(at, out NavMeshHit h, 4, NavMesh.AllAreas)) at = h.position;
		// Turned 180° from the player's heading, so the bug faces the player.
		EnemyAI bug = SpawnBug(at, p.transform.eulerAngles.y + 180);
		if (bug == null) { Fail($"{id} on a Hoarding bug", "couldn't spawn a Hoarding bug"); yield break; }
		yield return new WaitForSecondsRealtime(1.5f);
		LookAt(bug.transform.position);
		int hp = bug.enemyHP; float scale = bug.transform.localScale.x;
		GearItem it = SpawnGear(id);
		if (it == null) { Fail($"{id} on a Hoarding bug", "gear didn't spawn"); Kill(bug); yield break; }
		// Only errors logged after this count belong to this use, and the first new one is
		// reported.
		int errs = errors.Count;
		string threw = null;
		try { GearUse.Use(it); } catch (Exception e) { threw = e.GetBaseException().Message; }
		yield return new WaitForSecondsRealtime(1.5f);
		string state = State(bug);
		// Unity's == also reports a destroyed object as null. A shrink under 0.01 is ignored as
		// noise.
		bool worked = bug == null || !bug.NetworkObject.IsSpawned || bug.isEnemyDead || bug.enemyHP < hp || bug.stunNormalizedTimer > 0 || bug.transform.localScale.x < scale - 0.01f;
		// For the freeze ray, being chilled counts as an effect on its own.
		if (id == "freeze") worked |= FreezeRay.IsChilled(bug);
		if (threw != null) Fail($"{id} on a Hoarding bug", $"threw {threw}");
		else if (errors.Count > errs) Fail($"{id} on a Hoarding bug", errors[errs]);
		else if (!worked) Fail($"{id} on a Hoarding bug", $"no effect: before hp={hp} scale={scale:0.00}, after {state}");
		else Pass($"{id} on a Hoarding bug", state);
		Drop(it); Kill(bug);
		yield return new WaitForSecondsRealtime(0.5f);
	}

	// A stunned bug must be caught by the jar, which despawns it.
	private static IEnumerator JarTest() {
		PlayerControllerB p = P;
		Vector3 at = p.transform.position + p.transform.forward * 2;
		if (NavMesh.SamplePosition(at, out NavMeshHit h, 3, NavMesh.AllAreas)) at = h.position;
		EnemyAI bug = SpawnBug(at, 0);
		if (bug == null) { Fail("Specimen Jar", "couldn't spawn a Hoarding bug"); yield break; }
		yield return new WaitForSecondsRealtime(1.5f);
		bug.SetEnemyStunned(true, 5, p);
		bug.postStunInvincibilityTimer = -1;	// hits after the stun do nothing for a while; the test has no reason to wait for that
		LookAt(bug.transform.position);
		yield return new WaitForSecondsRealtime(0.3f);
		// Checked before the jar is used, so a refusal is reported with its reason, the bug's
		// state and the distance.
		if (!Specimens.CanJar(p, Rules.Effect("jar", Store.S.Progress("jar").EffectLevel), out _, out string why))
		{ Fail("Specimen Jar", $"can't catch the stunned bug: {why} ({State(bug)}, {Vector3.Distance(p.transform.position, bug.transform.position):0.0} m)"); Kill(bug); yield break; }
		GearItem jar = SpawnGear("jar");
		int errs = errors.Count;
		string threw = null;
		try { GearUse.Use(jar); } catch (Exception e) { threw = e.GetBaseException().Message; }
		yield return new WaitForSecondsRealtime(2);
		bool gone = bug == null || bug.NetworkObject == null || !bug.NetworkObject.IsSpawned;
		if (threw != null) Fail("Specimen Jar", $"threw {threw}");
		else if (errors.Count > errs) Fail("Specimen Jar", errors[errs]);
		else if (!gone) Fail("Specimen Jar", $"the bug is still there: {State(bug)}");
		else Pass("Specimen Jar catches a stunned Hoarding bug", "");
		Drop(jar); Kill(bug);
	}

	// A gadget used where the player stands must not throw, log errors or kill the player.
	private static IEnumerator GadgetTest(string id, string where) {
		if (Catalog.Get(id) == null) yield break;
		PlayerControllerB p = P;
		p.gameplayCamera.transform.localEulerAngles = Vector3.zero;		// look straight ahead
		GearItem it = SpawnGear(id);
		if (it == null) { Fail($"use {id} {where}", "didn't spawn"); yield break; }
		int errs = errors.Count;
		string threw = null;
		try { GearUse.Use(it); } catch (Exception e) { threw = e.GetBaseException().Message; }
		yield return new WaitForSecondsRealtime(id is "mine" or "flare" ? 3 : 1.2f);	// a mine and a flare get a little longer
		if (threw != null) Fail($"use {id} {where}", $"threw {threw}");
		else if (errors.Count > errs) Fail($"use {id} {where}", errors[errs]);
		else if (p.isPlayerDead) Fail($"use {id} {where}", "the player died");
		else Pass($"use {id} {where}", "");
		Drop(it);
	}

	// Relay: the first use marks the spot; used again from 6 m away, the wearer must end up back at it.
	private static IEnumerator RelayTest() {
		PlayerControllerB p = P;
		GearItem beacon = SpawnGear("relay");
		if (beacon == null) { Fail("Relay Beacon", "didn't spawn"); yield break; }
		Vector3 mark = p.transform.position;
		GearUse.Use(beacon);
		yield return new WaitForSecondsRealtime(0.5f);
		// After snapping to the navmesh the point may not be exactly 6 units away.
		Vector3 far = mark + p.transform.right * 6;
		if (NavMesh.SamplePosition(far, out NavMeshHit h, 4, NavMesh.AllAreas)) far = h.position;
		Teleport(far);
		yield return new WaitForSecondsRealtime(1);
		// Clears the cooldown so the second use isn't blocked.
		beacon.NextUse = 0;
		int errs = errors.Count;
		GearUse.Use(beacon);
		yield return new WaitForSecondsRealtime(1);
		float d = Vector3.Distance(p.transform.position, mark);
		if (errors.Count > errs) Fail("Relay Beacon", errors[errs]);
		else if (d > 2) Fail("Relay Beacon", $"ended {d:0.0} m from the marked spot");
		else Pass("Relay Beacon marks a spot and returns to it", $"{d:0.0} m");
		Drop(beacon);
	}

	private static IEnumerator RecallTest() {
		PlayerControllerB p = P;
		GearItem beacon = SpawnGear("recall");
		if (beacon == null) { Fail("Recall Beacon", "didn't spawn"); yield break; }
		int errs = errors.Count;
		GearUse.Use(beacon);
		yield return new WaitForSecondsRealtime(3);
		// Back means inside the ship's inner room bounds. Without those bounds the test fails.
		bool back = StartOfRound.Instance.shipInnerRoomBounds != null && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(p.transform.position);
		if (errors.Count > errs) Fail("Recall Beacon from inside the facility", errors[errs]);
		else if (!back || p.isInsideFactory) Fail("Recall Beacon from inside the facility", $"in ship={back} inside facility={p.isInsideFactory}");
		else Pass("Recall Beacon from inside the facility", "back in the ship");
		Drop(beacon);
	}

	private static bool HasFlag(string f) =>
		Environment.GetCommandLineArgs().Any(a => a.Equals(f, StringComparison.OrdinalIgnoreCase));

	internal static bool ReloadCrash => HasFlag("--rnd-reload-crash");
	internal static bool ReloadQuit => HasFlag("--rnd-reload-quit");
	internal static bool ReloadCheck => HasFlag("--rnd-reload-check");
	internal static bool FiredOnDeadline => HasFlag("--rnd-reload-fired-deadline");
	/// <summary>
	/// The deadline variant also switches on the general fired reload.
	/// </summary>
	internal static bool ReloadFired => HasFlag("--rnd-reload-fired") || FiredOnDeadline;
	internal static bool Reload => ReloadCrash || ReloadQuit || ReloadCheck || ReloadFired;

	private static string ItemA => "Broken teleporter core";
	private static string ItemB => "Cracked jetpack thruster";
	private static string ItemC => Catalog.Get("recall").Name;
}
