using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackRadio
{
    /* The slots of a box cargo bed that sit more than half a metre above the bed form a shelf. A radio may be stowed there only while every shelf slot is free, and while one is on the shelf other cargo aimed at a shelf slot goes to the nearest free slot off the shelf. */
    [HarmonyPatch(typeof(CartCargoBed))]
    static class CartShelf
    {
        const float ShelfHeight = 0.5f;

        /// <summary>
        /// Private fields of the bed, read by name.
        /// </summary>
        static readonly AccessTools.FieldRef<CartCargoBed, Transform[]> Slots = AccessTools.FieldRefAccess<CartCargoBed, Transform[]>("slots");
        static readonly AccessTools.FieldRef<CartCargoBed, SyncList<uint>> Items = AccessTools.FieldRefAccess<CartCargoBed, SyncList<uint>>("_slotItems");
        static readonly Dictionary<CartCargoBed, int[]> shelves = new Dictionary<CartCargoBed, int[]>();
        static readonly Dictionary<Radio, float> lifts = new Dictionary<Radio, float>();
        static readonly Dictionary<CartCargoBed, Vector3> floors = new Dictionary<CartCargoBed, Vector3>();
        static readonly int ghost = LayerMask.NameToLayer("VehicleGhost");

        static int[] Shelf(CartCargoBed bed)
        {
            int[] shelf;
            if (shelves.TryGetValue(bed, out shelf)) return shelf;
            Transform[] all = Slots(bed) ?? new Transform[0];
            // Only box beds get a shelf; an empty shelf lets every patch below fall through to the
            // unpatched behaviour.
            shelf = bed.Accepts != CartCargoBed.CargoKind.Box ? new int[0]
                : Enumerable.Range(0, all.Length).Where(i => all[i] != null && bed.transform.InverseTransformPoint(all[i].position).y > ShelfHeight).ToArray();
            // Destroyed beds compare equal to null, so pruning only drops despawned entries.
            if (shelves.Count > 64) shelves.Keys.Where(b => b == null).ToList().ForEach(b => shelves.Remove(b)); // bed despawned
            return shelves[bed] = shelf;
        }

        /// <summary>
        /// A slot past the end of the synced list counts as taken.
        /// </summary>
        static bool Free(CartCargoBed bed, int slot) { SyncList<uint> held = Items(bed); return slot < held.Count && held[slot] == 0; }

        static bool RadioOnShelf(CartCargoBed bed)
        {
            return Shelf(bed).Any(i => !Free(bed, i) && NetworkServer.spawned.TryGetValue(Items(bed)[i], out NetworkIdentity held) && held != null && held.GetComponent<Radio>() != null);
        }

        [HarmonyPostfix, HarmonyPatch("IsKind")]
        static void IsKind(CartCargoBed __instance, HeldItem item, ref bool __result)
        {
            // Lets a radio onto any box bed with a shelf even when the bed would refuse it.
            if (!__result && item is Radio && Shelf(__instance).Length > 0) __result = true;
        }

        [HarmonyPrefix, HarmonyPatch("ServerStow")]
        static bool Stow(CartCargoBed __instance, HeldItem bucket, ref int slot, ref bool __result)
        {
            int[] shelf = Shelf(__instance);
            if (shelf.Length == 0 || bucket == null) return true;
            if (bucket is Radio)
            {
                // A radio always takes the first shelf slot, whatever slot was asked for, and is
                // refused while any shelf slot is held.
                if (shelf.All(i => Free(__instance, i))) { slot = shelf[0]; return true; }
                __result = false; return false;
            }
            /* With a radio on the shelf, other cargo aimed at a shelf slot goes to the nearest free slot off the shelf, or is refused. */
            if (!shelf.Contains(slot) || !RadioOnShelf(__instance)) return true;
            Transform[] all = Slots(__instance);
            // Nearest by squared distance from the item; -1 when no free slot is left off the
            // shelf, which refuses the item.
            int other = Enumerable.Range(0, all.Length).Where(i => !shelf.Contains(i) && all[i] != null && Free(__instance, i))
                .OrderBy(i => (all[i].position - bucket.transform.position).sqrMagnitude).DefaultIfEmpty(-1).First();
            if (other >= 0) { slot = other; return true; }
            __result = false; return false;
        }

        /* A radio in a shelf slot sits on the surface found under the shelf, turned round from the cart's heading and lifted by its own depth below its origin plus the configured offset. */
        [HarmonyPostfix, HarmonyPatch("SeatPose")]
        static void SeatPose(CartCargoBed __instance, int slot, HeldItem item, ref Vector3 position, ref Quaternion rotation)
        {
            Radio radio = item as Radio; if (radio is null) return;
            if (!Shelf(__instance).Contains(slot)) return;
            GolfCart cart = __instance.GetComponentInParent<GolfCart>();
            Vector3 floor = __instance.transform.TransformPoint(Floor(__instance, cart));
            // Faces opposite the cart's heading; without a cart the slot's own rotation is used.
            rotation = (cart != null ? cart.transform.rotation : Slots(__instance)[slot].rotation) * Quaternion.Euler(0, 180, 0);
            position = floor + rotation * Vector3.up * (Lift(radio) + Plugin.ShelfOffset.Value);
        }

        /* The shelf's surface in the bed's space: the mean position of the shelf slots, with its height taken from the nearest hit of a ray cast down onto the cart's own colliders, skipping triggers and the ghost layer. Cached per bed. */
        static Vector3 Floor(CartCargoBed bed, GolfCart cart)
        {
            Vector3 floor;
            if (floors.TryGetValue(bed, out floor)) return floor;
            Transform t = bed.transform;
            int[] shelf = Shelf(bed);
            // Only reached for a shelf slot, so the shelf is never empty here.
            floor = shelf.Aggregate(Vector3.zero, (sum, i) => sum + t.InverseTransformPoint(Slots(bed)[i].position)) / shelf.Length; // down through where the radio will sit
            // The ray starts 0.4 above the mean slot point and keeps hits under 1 from its start.
            RaycastHit under = Physics.RaycastAll(t.TransformPoint(floor + Vector3.up * 0.4f), -t.up, 1.5f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.distance < 1 && h.collider.gameObject.layer != ghost && h.collider.GetComponentInParent<GolfCart>() == cart)
                .OrderBy(h => h.distance).FirstOrDefault();
            // With no hit the mean height of the shelf slots is kept.
            if (under.collider != null) floor.y = t.InverseTransformPoint(under.point).y;
            // Logged once per bed, since the result is cached.
            Plugin.Log.LogInfo("Cart shelf on '" + cart?.name + "': surface " + (under.collider != null ? under.collider.name : "not found") + ", " + floor.y.ToString("0.00") + " m up the bed");
            if (floors.Count > 64) floors.Keys.Where(b => b == null).ToList().ForEach(b => floors.Remove(b));
            return floors[bed] = floor;
        }

        /* How far the radio's solid box colliders reach below its origin, in world scale. Cached per radio. */
        static float Lift(Radio radio)
        {
            float lift;
            if (lifts.TryGetValue(radio, out lift)) return lift;
            float lowest = float.MaxValue;
            Transform root = radio.transform;
            foreach (BoxCollider box in radio.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box.isTrigger) continue;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis, giving the box's eight corners.
                    Vector3 corner = box.center + Vector3.Scale(box.size * 0.5f, new Vector3(i % 2 == 0 ? -1 : 1, i / 2 % 2 == 0 ? -1 : 1, i / 4 == 0 ? -1 : 1));
                    lowest = Mathf.Min(lowest, root.InverseTransformPoint(box.transform.TransformPoint(corner)).y);
                }
            }
            // With no solid box collider a depth of 0.3 below the origin is assumed.
            if (lowest == float.MaxValue) lowest = -0.3f;
            if (lifts.Count > 64) lifts.Keys.Where(k => k == null).ToList().ForEach(k => lifts.Remove(k));
            // For example a lowest corner at -0.15 with a scale of 2 gives a lift of 0.3.
            return lifts[radio] = -lowest * root.lossyScale.y;
        }
    }
}
