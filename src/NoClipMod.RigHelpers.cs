/*
 * Grows a wall-transfer envelope, a radius and height measured from a given feet position, to
 * reach the live hand positions, and caches the physics rig's rigidbodies. The envelope fields are
 * shared state: height only rises here, while radius rises but is clamped. The rigidbody cache is
 * keyed by the rig's instance ID and rebuilt when that ID changes or after the cache is
 * invalidated.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        // ── geometry helpers ──────────────────────────────────────────────────

        // Widens the wall transfer envelope so it covers where the hands currently are.
        private void ExpandWallTransferEnvelopeFromLiveHands(Vector3 feetPosition)
        {
            // The 0.15 floor keeps the cap and cushion positive when headToFeetDistance is zero or
            // unset.
            float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
            // Radius cap scales with body size but never drops below 0.65; for bodyHeight = 1.8 the
            // cap is 1.26.
            float maxHorizCap = Mathf.Max(bodyHeight * 0.7f, 0.65f);
            // The cushion is 6% of body height, held between 0.07 and 0.12. For a body height of
            // 1.8 it is 0.108.
            float verticalCushion = Mathf.Clamp(bodyHeight * 0.06f, 0.07f, 0.12f);
            try
            {
                foreach (Hand? hand in new[] { Player.LeftHand, Player.RightHand })
                {
                    if (hand == null || hand.transform == null)
                    {
                        continue;
                    }

                    Vector3 delta = hand.transform.position - feetPosition;
                    // Only horizontal distance counts here. A hand 0.5 right and 0.5 forward of
                    // the feet gives about 0.707, plus the cushion.
                    float horiz = new Vector2(delta.x, delta.z).magnitude + verticalCushion;
                    // The radius is kept between the capsule radius (at least 0.06) and the cap. A
                    // radius from earlier calls that is above the cap is pulled down to it.
                    wallTransferBodyRadius = Mathf.Clamp(
                        Mathf.Max(wallTransferBodyRadius, horiz),
                        Mathf.Max(playerCapsuleRadius, 0.06f),
                        maxHorizCap);

                    float vert = delta.y + verticalCushion;
                    if (vert > wallTransferBodyHeight)
                    {
                        wallTransferBodyHeight = vert;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, growth already applied for an earlier hand is kept.
                MelonLogger.Warning("Wall Transfer live hand envelope error: " + ex.Message);
            }
        }

        // Caches the rig's rigidbodies and refreshes them when the rig instance changes
        private UnityEngine.Rigidbody[] GetCachedRigRigidbodies()
        {
            if (Player.PhysicsRig == null)
            {
                return Array.Empty<UnityEngine.Rigidbody>();
            }

            int id = Player.PhysicsRig.GetInstanceID();
            if (cachedRigRigidbodies == null || cachedRigRigidbodyInstanceId != id)
            {
                // Passing true also collects rigidbodies on inactive children.
                cachedRigRigidbodies = Player.PhysicsRig.GetComponentsInChildren<UnityEngine.Rigidbody>(true);
                cachedRigRigidbodyInstanceId = id;
            }

            return cachedRigRigidbodies;
        }

        /// <summary>
        /// Clearing the array forces the next lookup to rescan the rig, even if the ID matches.
        /// </summary>
        private void InvalidateRigRigidbodyCache()
        {
            cachedRigRigidbodies = null;
            cachedRigRigidbodyInstanceId = 0;
        }
    }
}
