/*
 * Moves a networked object once onto the floor beneath it, but only inside a zone location. Start
 * schedules repeated Snap calls unless a ZDO flag is already set. Snap runs only on the owner and
 * waits until the position lies in a location. It then keeps the nearest acceptable hit below,
 * sets the flag whether or not one was found, and stops repeating.
 */
using UnityEngine;

namespace Elvatec.Content
{
    // Once inside a location, sets the object down on the nearest floor below it (location
    // geometry or anything without a network view) and remembers that in the ZDO.
    internal sealed class HabitatFloorSnap : MonoBehaviour
    {
        private static readonly int DoneKey = "KM_floorsnap".GetStableHashCode();
        /// <summary>
        /// A shared buffer of 16 hits; any hits beyond that are ignored.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private ZNetView nview;

        public static bool IsDone(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetBool(DoneKey, false);
        }

        private void Start()
        {
            nview = GetComponent<ZNetView>();
            if (nview && nview.IsValid() && !nview.GetZDO().GetBool(DoneKey, false))
                InvokeRepeating(nameof(Snap), Random.Range(1f, 2f), 2f);
        }

        private void Snap()
        {
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            if (nview.GetZDO().GetBool(DoneKey, false))
            {
                CancelInvoke(nameof(Snap));
                return;
            }
            if (!ZoneSystem.instance || !Location.GetZoneLocation(transform.position)) return;

            // The ray starts 1.2 m above the object and runs 3 m, covering 1.8 m below it.
            int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 1.2f, Vector3.down, Hits, 3f,
                ZoneSystem.instance.m_solidRayMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 point = transform.position;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Hits no nearer than the best so far, surfaces steeper than a normal y of 0.5,
                // and the object's own colliders are skipped.
                if (hit.distance >= best || hit.normal.y < 0.5f || hit.collider.transform.IsChildOf(transform))
                    continue;
                ZNetView owner = hit.collider.GetComponentInParent<ZNetView>();
                // A networked object is skipped unless it carries LocationProxy.
                if (owner && !owner.GetComponent<LocationProxy>()) continue;
                best = hit.distance;
                point = hit.point;
            }

            if (best < float.MaxValue)
            {
                transform.position = point;
                nview.GetZDO().SetPosition(point);
            }
            // The flag is set even when no floor was hit, so the snap is never retried.
            nview.GetZDO().Set(DoneKey, true);
            CancelInvoke(nameof(Snap));
        }
    }
}
