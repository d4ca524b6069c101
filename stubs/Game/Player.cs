// Stand-in for the game: the player (holding, grabbing, dropping, damage, death, moving, sinking in water).
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Who this is.
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";

        // State.
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isTypingChat;
        public bool inSpecialInteractAnimation;
        public bool inTerminalMenu;
        public bool activatingItem;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public float carryWeight = 1f;
        public float sprintMeter = 1f;
        public float drunkness;
        public float movementSpeed = 4.6f;
        public float sinkingValue;
        public float fallValue;
        public float fallValueUncapped;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public float cameraUp;
        public float grabDistance = 3f;

        // Body parts the game's code reaches for.
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Light helmetLight;
        public Light[] allHelmetLights = new Light[0];
        public AudioSource itemAudio;

        // What is shown under the cursor.
        public TextMeshProUGUI cursorTip;
        public Image cursorIcon;
        public Sprite grabItemIcon;
        public InteractTrigger hoveringOverTrigger;
        public GrabbableObject hoveringOverItem;

        // Carrying.
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            // In the ship while standing within the ship room's bounds.
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.shipInnerRoomBounds != null)
            {
                isInHangarShipRoom = round.shipInnerRoomBounds.bounds.Contains(transform.position + Vector3.up * 0.5f);
                isInElevator = isInHangarShipRoom;
            }
            Fall();
            Swim();
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this)
            {
                SetHoverTipAndCurrentInteractTrigger();
            }
        }

        /// <summary>In water (a QuicksandTrigger's box) the player sinks, 0.2 a second, and the local player's air
        /// runs down, a tenth a second; out of it both are back at rest.</summary>
        private void Swim()
        {
            bool wet = Object.FindObjectsOfType<QuicksandTrigger>().Any(w => w.GetComponent<Collider>().bounds.Contains(transform.position));
            bool mine = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
            sinkingValue = wet ? Mathf.Min(1f, sinkingValue + 0.2f * Time.deltaTime) : 0f;
            if (mine && StartOfRound.Instance != null)
            {
                StartOfRound.Instance.drowningTimer = wet ? Mathf.Max(0f, StartOfRound.Instance.drowningTimer - 0.1f * Time.deltaTime) : 1f;
            }
        }

        /// <summary>Off the ground the player falls (fallValueUncapped is the speed, negative downward); landing
        /// faster than 12 m/s hurts, 5 damage for each m/s over.</summary>
        private void Fall()
        {
            float drop = float.MaxValue;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 300f, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(transform))
                {
                    drop = Mathf.Min(drop, hit.distance - 0.1f);
                }
            }
            if (drop == float.MaxValue || drop <= 0.01f)
            {
                float speed = -fallValueUncapped;
                fallValue = fallValueUncapped = 0f;
                if (speed > 12f)
                {
                    DamagePlayer(Mathf.RoundToInt((speed - 12f) * 5f), true, true, CauseOfDeath.Gravity, 0, true);
                }
                return;
            }
            fallValueUncapped -= 9.81f * Time.deltaTime;
            fallValue = fallValueUncapped;
            transform.position += Vector3.down * Mathf.Min(drop, -fallValueUncapped * Time.deltaTime);
        }

        /// <summary>Looks along the camera: an item in reach shows the grab tip, an interact trigger shows its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverItem = null;
            hoveringOverTrigger = null;
            string tip = "";
            if (!inTerminalMenu && !isTypingChat && gameplayCamera != null)
            {
                Transform cam = gameplayCamera.transform;
                if (Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, grabDistance, ~0, QueryTriggerInteraction.Collide))
                {
                    var trigger = hit.collider.GetComponent<InteractTrigger>();
                    var item = hit.collider.GetComponentInParent<GrabbableObject>();
                    if (trigger != null && trigger.interactable)
                    {
                        hoveringOverTrigger = trigger;
                        tip = trigger.hoverTip;
                    }
                    else if (item != null && item.grabbable && !item.isHeld)
                    {
                        hoveringOverItem = item;
                        tip = FirstEmptyItemSlot() < 0 ? "Inventory full!" : "Grab : [E]";
                    }
                }
            }
            if (cursorTip != null)
            {
                cursorTip.text = tip;
            }
            if (cursorIcon != null)
            {
                cursorIcon.enabled = tip != "";
            }
        }

        // Input handlers src's patches name; the Host's player neither jumps nor crouches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Jump_performed()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Crouch_performed()
        {
        }

        // ---- Damage and death ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = default, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || damageNumber <= 0)
            {
                return;
            }
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        /// <summary>
        /// The arguments spawnBody, bodyVelocity, deathAnimation and positionOffset are ignored
        /// here, so no body is left behind. In the game, spawnBody leaves the player's body where
        /// they died.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = default,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead)
            {
                return;
            }
            // The round can forbid the local player's death (the game's own tests do).
            if (StartOfRound.Instance != null && !StartOfRound.Instance.allowLocalPlayerDeath
                && StartOfRound.Instance.localPlayerController == this)
            {
                return;
            }
            DropAllHeldItemsAndSyncNonexact();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
        }

        /// <summary>Puts the player at pos; withRotation also turns them to face rot degrees.</summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false,
            bool enableController = true)
        {
            transform.position = pos;
            if (withRotation)
            {
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
            }
            fallValue = 0f;
            fallValueUncapped = 0f;
            averageVelocity = 0f;
            velocityLastFrame = Vector3.zero;
        }

        /// <summary>Brings the player back after a round: alive, full health, empty-handed.</summary>
        public void Revive()
        {
            isPlayerDead = false;
            isPlayerControlled = true;
            health = 100;
        }

        // ---- Holding ----

        public int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Makes slot the one in hand; fillSlotWithItem puts that item into it first.</summary>
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot < 0 || slot >= ItemSlots.Length)
            {
                return;
            }
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
            }
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot])
            {
                currentlyHeldObjectServer.isPocketed = true;
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            if (currentlyHeldObjectServer != null)
            {
                currentlyHeldObjectServer.isPocketed = false;
                if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this)
                {
                    currentlyHeldObjectServer.SetControlTipsForItem();
                }
            }
            else if (HUDManager.Instance != null && GameNetworkManager.Instance != null
                && GameNetworkManager.Instance.localPlayerController == this)
            {
                HUDManager.Instance.ClearControlTips();
            }
        }

        /// <summary>Grabs the item the camera looks at, within reach, into the first free slot.</summary>
        public void BeginGrabObject()
        {
            if (isPlayerDead || inSpecialInteractAnimation || gameplayCamera == null)
            {
                return;
            }
            Transform cam = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, grabDistance, ~0, QueryTriggerInteraction.Collide))
            {
                return;
            }
            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.deactivated)
            {
                return;
            }
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties != null
                && currentlyHeldObjectServer.itemProperties.twoHanded)
            {
                return;
            }
            int slot = FirstEmptyItemSlot();
            if (slot < 0)
            {
                return;
            }
            GrabItem(item, slot);
        }

        /// <summary>Puts item into slot and into the hand.</summary>
        public void GrabItem(GrabbableObject item, int slot)
        {
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.parentObject = gameplayCamera != null ? gameplayCamera.transform : transform;
            item.transform.SetParent(item.parentObject, true);
            item.transform.localPosition = item.itemProperties != null ? item.itemProperties.positionOffset : Vector3.zero;
            item.isInElevator = false;
            item.isInShipRoom = false;
            if (item.itemProperties != null)
            {
                carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
            }
            SwitchToItemSlot(slot, item);
        }

        /// <summary>Lets go of the held item: it drops where the player stands, or is placed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default,
            bool matchRotationOfParent = true)
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (held == null)
            {
                return;
            }
            Vector3 at = placeObject ? placePosition : transform.position;
            Transform parent = parentObjectTo != null ? parentObjectTo.transform : ItemParentHere();
            LetGo(held);
            held.transform.SetParent(parent, true);
            held.transform.position = at + (placeObject || held.itemProperties == null ? Vector3.zero : Vector3.up * held.itemProperties.verticalOffset);
            held.targetFloorPosition = held.transform.localPosition;
            held.fallTime = placeObject ? 1f : 0f;
            bool inShip = StartOfRound.Instance != null && StartOfRound.Instance.shipInnerRoomBounds != null
                && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(held.transform.position);
            held.isInShipRoom = inShip;
            held.isInElevator = inShip;
        }

        /// <summary>Removes the held item from the hand and from the world.</summary>
        public void DespawnHeldObject()
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (held == null)
            {
                return;
            }
            LetGo(held);
            RoundManager.Despawn(held.gameObject);
        }

        /// <summary>Removes the item in itemSlot from the player and from the world.</summary>
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            if (itemSlot < 0 || itemSlot >= ItemSlots.Length || ItemSlots[itemSlot] == null)
            {
                return;
            }
            GrabbableObject item = ItemSlots[itemSlot];
            LetGo(item);
            RoundManager.Despawn(item.gameObject);
        }

        /// <summary>Drops everything the player carries where they stand.</summary>
        public void DropAllHeldItemsAndSyncNonexact()
        {
            Transform parent = ItemParentHere();
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                if (item == null)
                {
                    continue;
                }
                LetGo(item);
                item.transform.SetParent(parent, true);
                item.transform.position = transform.position + Vector3.up * 0.5f;
                item.targetFloorPosition = item.transform.localPosition;
                item.fallTime = 0f;
            }
            if (ItemOnlySlot != null)
            {
                GrabbableObject item = ItemOnlySlot;
                ItemOnlySlot = null;
                item.isHeld = false;
                item.playerHeldBy = null;
                item.parentObject = null;
                item.transform.SetParent(parent, true);
            }
            currentlyHeldObjectServer = null;
            carryWeight = 1f;
        }

        private void LetGo(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == item)
                {
                    ItemSlots[i] = null;
                }
            }
            if (ItemOnlySlot == item)
            {
                ItemOnlySlot = null;
            }
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                if (HUDManager.Instance != null && GameNetworkManager.Instance != null
                    && GameNetworkManager.Instance.localPlayerController == this)
                {
                    HUDManager.Instance.ClearControlTips();
                }
            }
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            if (item.itemProperties != null)
            {
                carryWeight = Mathf.Max(1f, carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f));
            }
        }

        // Dropped things go into the ship when inside it, else among the round's props.
        private Transform ItemParentHere()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(transform.position))
            {
                return round.elevatorTransform;
            }
            if (round != null && round.propsContainer != null)
            {
                return round.propsContainer;
            }
            return null;
        }
    }
}

/// <summary>Something the player can use by looking at it and pressing the interact key.</summary>
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Use : [E]";
    public bool interactable = true;
    /// <summary>What the interact key does here, for the player who pressed it.</summary>
    public System.Action<GameNetcodeStuff.PlayerControllerB> onInteract;
}
