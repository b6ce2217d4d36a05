/*
 * Turns downward ray and sphere casts from the player's feet into ground and surface support for
 * an air-walk assist on a Marrow physics rig. Each cast uses the ground mask, ignores triggers and
 * skips the player's own rig colliders, and each hit is converted to a height, normal and
 * collider. The ground search clusters up to seventeen hits by height and weights them, while the
 * air-walk helpers test the current surface, landing support, platform width and whether the guide
 * target still exists. Every cast helper returns false while the ground mask is not ready or is
 * zero, and they share the class's scratch arrays and support state. The rest resets or seeds that
 * state, caps the rig's falling speed and draws a status banner.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;
using UnityEngine;


namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Casts downward rays in a centre, inner-ring and outer-ring pattern around the feet,
        /// projects each accepted hit onto the feet's vertical line, then blends the height cluster
        /// that scores best against the reference feet height. It returns false when the rig or
        /// mask is missing, when no ray qualifies or when the blended normal is too steep.
        /// groundPoint keeps the feet's x and z. The probe point, normal, collider and weight
        /// buffers need at least as many entries as groundProbeOffsets, since hitCount can reach
        /// that length.
        /// </summary>
        private bool FindGroundAtPosition(Vector3 feetPosition, Vector3 forwardDirection, out Vector3 groundPoint, out Vector3 groundNormal, out Collider supportCollider)
        {
            // The outputs are set before any exit, so a failed search leaves a zero point, an
            // upward normal and no collider.
            groundPoint  = Vector3.zero;
            groundNormal = Vector3.up;
            supportCollider = null;

            if (BoneLib.Player.PhysicsRig == null || !groundMaskReady || calculatedGroundMask == 0)
                return false;

            // Only the horizontal part of the direction is used. If the flattened vector is
            // shorter than 0.01, as when it points almost straight up or down, the planar look
            // direction is used instead.
            Vector3 facingDirection = forwardDirection;
            facingDirection.y = 0f;
            if (facingDirection.sqrMagnitude < 0.0001f)
                facingDirection = GetPlanarLookDirection();
            else
                facingDirection.Normalize();

            // Horizontal unit vector perpendicular to the facing, used for the side and diagonal
            // probes.
            Vector3 sideDirection = Vector3.Cross(Vector3.up, facingDirection).normalized;
            // Example: footSupportRadius 0.1 gives max(0.04, 0.035) = 0.04 for the inner ring and
            // 0.04 * 1.55 = 0.062 for the outer ring. A radius of 0.25 gives 0.1, clamped to
            // 0.075, and an outer ring of 0.116.
            float smallProbeOffset = Mathf.Clamp(Mathf.Max(footSupportRadius * 0.4f, 0.035f), 0.035f, 0.075f);
            float largeProbeOffset = Mathf.Clamp(smallProbeOffset * 1.55f, 0.055f, 0.12f);

            // Index 0 is the centre, indices 1 to 8 are the inner ring (four axial, four diagonal)
            // and 9 to 16 repeat those directions at the larger offset. The weighting below
            // depends on these index ranges.
            groundProbeOffsets[0] = Vector3.zero;
            groundProbeOffsets[1] = facingDirection * smallProbeOffset;
            groundProbeOffsets[2] = -facingDirection * smallProbeOffset;
            groundProbeOffsets[3] = sideDirection * smallProbeOffset;
            groundProbeOffsets[4] = -sideDirection * smallProbeOffset;
            groundProbeOffsets[5] = (facingDirection + sideDirection).normalized * smallProbeOffset;
            groundProbeOffsets[6] = (facingDirection - sideDirection).normalized * smallProbeOffset;
            groundProbeOffsets[7] = (-facingDirection + sideDirection).normalized * smallProbeOffset;
            groundProbeOffsets[8] = (-facingDirection - sideDirection).normalized * smallProbeOffset;
            groundProbeOffsets[9] = facingDirection * largeProbeOffset;
            groundProbeOffsets[10] = -facingDirection * largeProbeOffset;
            groundProbeOffsets[11] = sideDirection * largeProbeOffset;
            groundProbeOffsets[12] = -sideDirection * largeProbeOffset;
            groundProbeOffsets[13] = (facingDirection + sideDirection).normalized * largeProbeOffset;
            groundProbeOffsets[14] = (facingDirection - sideDirection).normalized * largeProbeOffset;
            groundProbeOffsets[15] = (-facingDirection + sideDirection).normalized * largeProbeOffset;
            groundProbeOffsets[16] = (-facingDirection - sideDirection).normalized * largeProbeOffset;

            // Start above the rig root, but close to the foot plane. Overhead
            // hits, such as a thin ceiling bar across a doorway, are then far
            // outside the remaining ray distance instead of becoming the first
            // hit and being misread as ground.
            float probeStartHeight = Mathf.Max(headToFeetDistance * 0.32f, 0.34f);
            // The ray covers the start height, the longer of rayDistance and recoveryRange plus
            // 0.45, the foot support distance and a 0.1 margin, so ground well below the feet can
            // still be found.
            float maximumProbeDistance = probeStartHeight + Mathf.Max(rayDistance, recoveryRange + 0.45f) + footSupportDistance + 0.1f;
            int hitCount = 0;

            for (int offsetIndex = 0; offsetIndex < groundProbeOffsets.Length; offsetIndex++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(
                        feetPosition + groundProbeOffsets[offsetIndex] + Vector3.up * probeStartHeight,
                        Vector3.down,
                        out hit,
                        maximumProbeDistance,
                        calculatedGroundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Surfaces steeper than minimumGroundDetectorNormalY are not ground, and the next
                // check stops the player's own body parts from counting as support.
                if (hit.collider == null || hit.normal.y < minimumGroundDetectorNormalY)
                    continue;

                if (BoneLib.Player.PhysicsRig != null && hit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                    continue;

                // The hit's plane is extended to the feet's x and z as y = hit.y - (n.x*dx +
                // n.z*dz) / n.y, with the divisor floored at 0.01. Example: hit at x 1.04, y 0,
                // normal (0.2, 0.98, 0) and feet at x 1.0 give 0 - (0.2 * -0.04) / 0.98 = 0.008.
                float normalY = Mathf.Max(hit.normal.y, 0.01f);
                float planeHeightAtFoot = hit.point.y - (hit.normal.x * (feetPosition.x - hit.point.x) + hit.normal.z * (feetPosition.z - hit.point.z)) / normalY;
                groundProbePoints[hitCount] = new Vector3(feetPosition.x, planeHeightAtFoot, feetPosition.z);
                groundProbeNormals[hitCount] = hit.normal;
                groundProbeColliders[hitCount] = hit.collider;

                // Weight falls off with probe distance. The centre gets 5, an inner probe 1/(1 +
                // 0.04*2.5) * 1.45 = 1.32 and an outer probe at 0.062 about 0.48. Only the centre
                // ray can reach the 4.0 used as strong support below.
                float biasedOffsetDistance = groundProbeOffsets[offsetIndex].magnitude;
                float weight = 1.0f / (1.0f + biasedOffsetDistance * 2.5f);
                // The central support is normally dependable, but outer layers
                // allow genuine slopes and platform edges to move the point
                // continuously beneath a walking player.
                if (offsetIndex == 0) weight *= 5.0f;
                else if (offsetIndex <= 8) weight *= 1.45f;
                else weight *= 0.55f;
                groundProbeWeights[hitCount] = weight;
                hitCount++;
            }

            if (hitCount == 0)
                return false;

            // Group the probe hits by height and pick the cluster that best
            // matches the current foot height and the previously selected support.
            float clusterHeightTolerance = Mathf.Clamp(headToFeetDistance * 0.028f, 0.035f, 0.065f);
            // The reference is the smoothed ground height when one exists. Otherwise it is the
            // feet height minus footSupportDistance, which is where ground under a standing player
            // would be.
            float referenceFeetY = hasSmoothedGround
                ? smoothedGroundPoint.y
                : feetPosition.y - footSupportDistance;
            float bestScore = float.NegativeInfinity;
            int bestCluster = -1;

            // Each hit seeds a cluster of every hit within clusterHeightTolerance of it. Clusters
            // overlap, and with at most one hit per offset the double loop stays small.
            for (int i = 0; i < hitCount; i++)
            {
                float clusterWeight = 0f;
                float clusterHeight = 0f;
                bool hasStrongSupport = false;
                bool containsSelectedSupport = false;

                for (int j = 0; j < hitCount; j++)
                {
                    if (Mathf.Abs(groundProbePoints[j].y - groundProbePoints[i].y) > clusterHeightTolerance)
                        continue;

                    float weight = groundProbeWeights[j];
                    clusterWeight += weight;
                    clusterHeight += groundProbePoints[j].y * weight;
                    if (weight >= 4.0f)
                        hasStrongSupport = true;
                    if (groundSelectedSupportCollider != null && groundProbeColliders[j] == groundSelectedSupportCollider)
                        containsSelectedSupport = true;
                }

                if (clusterWeight <= 0.0001f)
                    continue;

                float clusterY = clusterHeight / clusterWeight;
                // Heavier clusters win, and each metre away from the reference costs 5 points.
                // Example: centre plus four inner hits weighs 5 + 4*1.32 = 10.3, scoring 12.3,
                // minus 0.25 for a 5 cm offset, plus 2 for the centre. A ledge 0.3 m lower loses
                // 1.5 more.
                float score = clusterWeight * 1.2f
                            - Mathf.Abs(clusterY - referenceFeetY) * 5.0f;
                // A penalty for drifting from the last chosen support height and a small bonus for
                // containing the same collider keep the choice from flipping between near-equal
                // clusters on successive calls.
                if (groundHasSelectedSupport)
                    score -= Mathf.Abs(clusterY - groundSelectedSupportY) * 1.2f;
                if (hasStrongSupport)
                    score += 2.0f;
                if (containsSelectedSupport)
                    score += 0.35f;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestCluster = i;
                }
            }

            if (bestCluster < 0)
                return false;

            float totalWeight = 0f;
            float weightedHeight = 0f;
            Vector3 weightedNormal = Vector3.zero;
            float strongestContribution = 0f;

            // The winning cluster is rebuilt around its seed hit. supportCollider becomes the
            // collider of the heaviest member, which is the centre ray whenever it belongs to the
            // cluster.
            for (int i = 0; i < hitCount; i++)
            {
                if (Mathf.Abs(groundProbePoints[i].y - groundProbePoints[bestCluster].y) > clusterHeightTolerance)
                    continue;

                float weight = groundProbeWeights[i];
                totalWeight += weight;
                weightedHeight += groundProbePoints[i].y * weight;
                weightedNormal += groundProbeNormals[i] * weight;

                if (groundProbeColliders[i] != null && weight > strongestContribution)
                {
                    strongestContribution = weight;
                    supportCollider = groundProbeColliders[i];
                }
            }

            if (totalWeight <= 0.0001f)
                return false;

            groundPoint = new Vector3(feetPosition.x, weightedHeight / totalWeight, feetPosition.z);
            // The normal is the weight-blended normal, or straight up when opposing normals
            // cancel. The final test can reject a cluster whose members each passed but whose
            // blend is too steep.
            groundNormal = weightedNormal.sqrMagnitude < 0.0001f ? Vector3.up : weightedNormal.normalized;
            return groundNormal.y >= minimumGroundDetectorNormalY;
        }

        /// <summary>
        /// Checks whether the surface the guide is steering toward still exists near the recorded
        /// feet height. It first raycasts the recorded collider alone at five points around the
        /// target, then sweeps a sphere through the whole ground mask. It returns false when no
        /// guide return is active or the mask is not ready.
        /// </summary>
        private bool IsAirWalkGuideTargetStillPresent()
        {
            if (!airWalkGuideReturnActive || !groundMaskReady || calculatedGroundMask == 0)
                return false;

            Collider guideCollider = airWalkGuideCollider;
            // The direct test runs only on a collider that is enabled and whose GameObject is
            // active in the hierarchy.
            if (guideCollider != null && guideCollider.enabled && guideCollider.gameObject != null && guideCollider.gameObject.activeInHierarchy)
            {
                try
                {
                    Bounds bounds = guideCollider.bounds;
                    // The ray spans the collider's bounds, padded by 0.12 m at both ends
                    // and at least 0.25 m long, so the top is reached wherever the target point
                    // lies.
                    float downRayStartY = bounds.max.y + 0.12f;
                    float downRayEndY = bounds.min.y - 0.12f;
                    float maximumDownRayDistance = Mathf.Max(downRayStartY - downRayEndY, 0.25f);
                    // Example: footSupportRadius 0.1 gives 0.035 m, so the samples are the target
                    // and four points 3.5 cm along x and z.
                    float supportSampleRadius = Mathf.Clamp(footSupportRadius * 0.35f, 0.025f, 0.07f);
                    Vector2[] sampleOffsets = new Vector2[] { Vector2.zero, new Vector2(supportSampleRadius, 0f), new Vector2(-supportSampleRadius, 0f), new Vector2(0f, supportSampleRadius), new Vector2(0f, -supportSampleRadius) };

                    for (int sample = 0; sample < sampleOffsets.Length; sample++)
                    {
                        Vector3 rayOrigin = new Vector3(airWalkGuideTargetPoint.x + sampleOffsets[sample].x, downRayStartY, airWalkGuideTargetPoint.z + sampleOffsets[sample].y);
                        RaycastHit hit;
                        // Collider.Raycast tests only this collider, so other geometry cannot
                        // block or stand in for the recorded target.
                        if (!guideCollider.Raycast(new Ray(rayOrigin, Vector3.down), out hit, maximumDownRayDistance))
                            continue;
                        if (hit.normal.y < minimumAirWalkNormalY)
                            continue;

                        // The surface height becomes a feet height by adding footSupportDistance
                        // and groundClearance, the same conversion used by the other air-walk
                        // probes.
                        float currentTargetFeetY = hit.point.y + footSupportDistance + groundClearance;
                        // The allowed change is at least 0.2 m. Example: footSupportRadius 0.2
                        // allows 0.3 m.
                        float allowedVerticalMovement = Mathf.Max(0.2f, footSupportRadius * 1.5f);
                        if (Mathf.Abs(currentTargetFeetY - airWalkGuideTargetFeetY) <= allowedVerticalMovement)
                            return true;
                    }
                }
                catch
                {
                    // The Unity GameObject can be destroyed between the check
                    // above and the raycast. Only the broad search below
                    // remains valid in that case.
                }
            }

            float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
            // Example: guide range 0.5 and body height 1.7 give 0.5 + 0.476 = 0.976. The sphere
            // starts that far above the target and travels twice as far, covering the same
            // distance below.
            float guideSearchRange = Mathf.Max(airWalkVerticalGuideRange, 0.25f) + Mathf.Max(bodyHeight * 0.28f, 0.3f);

            // The number of hits is limited by airWalkHitBuffer's length, and the loop accepts the
            // first suitable entry in buffer order.
            int hitCount = Physics.SphereCastNonAlloc(
                airWalkGuideTargetPoint + Vector3.up * guideSearchRange,
                Mathf.Clamp(probeRadius, 0.025f, 0.06f),
                Vector3.down,
                airWalkHitBuffer,
                guideSearchRange * 2f,
                calculatedGroundMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = airWalkHitBuffer[i];
                if (hit.collider == null || hit.normal.y < minimumAirWalkNormalY)
                    continue;
                if (BoneLib.Player.PhysicsRig != null && hit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                    continue;

                float playerFeetY = hit.point.y + footSupportDistance + groundClearance;
                // A surface more than 0.22 m from the recorded feet height is not the target,
                // whatever collider it belongs to.
                if (Mathf.Abs(playerFeetY - airWalkGuideTargetFeetY) > 0.22f)
                    continue;

                bool sameCollider = guideCollider != null && hit.collider == guideCollider;
                bool closeToTargetHeight = Mathf.Abs(playerFeetY - airWalkGuideTargetFeetY) <= 0.12f;
                // With no recorded collider, any surface at a matching height counts. Otherwise a
                // different collider must lie within 0.12 m of the recorded height.
                if (sameCollider || guideCollider == null || closeToTargetHeight)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Clears the pending and selected support that the ground search uses for scoring. The
        /// next search then ranks clusters only against the reference feet height. groundNoHitSince
        /// is set to -1 and the correction speeds to zero.
        /// </summary>
        private void ResetGroundSupportStability()
        {
            groundHasPendingSupport = false;
            groundPendingSupportY = 0f;
            groundPendingSupportFrames = 0;
            groundHasSelectedSupport = false;
            groundSelectedSupportCollider = null;
            groundSelectedSupportY = 0f;
            groundNoHitSince = -1f;
            groundMissUntil = 0f;
            groundAppliedCorrectionSpeed = 0f;
            groundAppliedCorrectionSpeedVelocity = 0f;
        }

        /// <summary>
        /// Vertical rate of the ground under a moving player. On the plane y = -(n.x*x +
        /// n.z*z)/n.y, moving along d at speed s changes height at -(n_h·d)/n.y * s. Example:
        /// normal (0, 0.95, 0.31) with planarMovement (0, 0, 1) at 1 m/s gives -0.33 m/s, down the
        /// slope.
        /// </summary>
        private float GetGroundSlopeVerticalRate(Vector3 groundNormal)
        {
            Vector3 planarMovement;
            float speed = GetGroundPlanarMotion(out planarMovement);
            bool analogueIsMoving = thumbstickInput.magnitude > 0.14f;
            // The rate is zero with no planar movement, or when the motion is under 0.2 and the
            // stick is inside its 0.14 dead zone.
            if (planarMovement.sqrMagnitude < 0.0001f || (speed < 0.2f && !analogueIsMoving))
                return 0f;

            // When walking up or down a slope, keep the estimated feet height
            // moving with the local surface. On level ground the horizontal
            // normal component is zero, so the rate stays zero.
            float upwardSlopeResponse = Mathf.Max(groundNormal.y, minimumGroundDetectorNormalY);
            return -Vector3.Dot(new Vector3(groundNormal.x, 0f, groundNormal.z), planarMovement) / upwardSlopeResponse * speed;
        }

        /// <summary>
        /// Looks for the surface the air-walking feet currently rest on, using five downward rays:
        /// the centre and four axial offsets along the look and side directions. A hit counts only
        /// if the feet sit at most maximumUpwardAlignment below, or contactRadius above, the feet
        /// height its plane implies at the feet. supportPoint is the raw hit point, not the
        /// projected one.
        /// </summary>
        private bool TryGetAirWalkCurrentSurface(Vector3 feetPosition, out Vector3 supportPoint, out Vector3 supportNormal, out Collider supportCollider)
        {
            supportPoint  = Vector3.zero;
            supportNormal = Vector3.up;
            supportCollider = null;

            if (!groundMaskReady || calculatedGroundMask == 0)
                return false;

            float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
            // Example: body height 1.7 gives a contactRadius of 0.17 and an upward limit of
            // 0.0765, clamped to 0.08.
            float contactRadius = Mathf.Clamp(bodyHeight * 0.10f, 0.15f, 0.22f);
            float maximumUpwardAlignment = Mathf.Clamp(bodyHeight * 0.045f, 0.08f, 0.12f);
            float upperProbeHeight = Mathf.Max(footSupportDistance + 0.22f, 0.25f);
            float maximumProbeDistance = upperProbeHeight + footSupportDistance + contactRadius + 0.12f;
            float contactRayOffset = Mathf.Clamp(Mathf.Max(footSupportRadius * 0.4f, 0.04f), 0.04f, 0.085f);

            Vector3 forward = GetPlanarLookDirection();
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            // Entries 0 to 4 of airWalkContactOffsets are rewritten from the current look
            // direction on each call.
            airWalkContactOffsets[0] = Vector3.zero;
            airWalkContactOffsets[1] = forward * contactRayOffset;
            airWalkContactOffsets[2] = -forward * contactRayOffset;
            airWalkContactOffsets[3] = side * contactRayOffset;
            airWalkContactOffsets[4] = -side * contactRayOffset;

            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < airWalkContactOffsets.Length; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(
                        feetPosition + airWalkContactOffsets[i] + Vector3.up * upperProbeHeight,
                        Vector3.down,
                        out hit,
                        maximumProbeDistance,
                        calculatedGroundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (hit.collider == null || hit.normal.y < minimumAirWalkNormalY)
                    continue;
                if (BoneLib.Player.PhysicsRig != null && hit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                    continue;

                float hitNormalY = Mathf.Max(hit.normal.y, minimumAirWalkNormalY);
                float planeHeightAtFoot = hit.point.y - (hit.normal.x * (feetPosition.x - hit.point.x) + hit.normal.z * (feetPosition.z - hit.point.z)) / hitNormalY;
                float currentFeetY = planeHeightAtFoot + footSupportDistance + groundClearance;
                float verticalAlignmentDistance = feetPosition.y - currentFeetY;
                // A positive distance means the feet are above the surface's feet height. With the
                // example values, -0.08 to 0.17 m is accepted.
                if (verticalAlignmentDistance < -maximumUpwardAlignment || verticalAlignmentDistance > contactRadius)
                    continue;

                // The offset term only breaks near-ties toward the centre. A 4 cm probe adds
                // 0.0032.
                float score = Mathf.Abs(verticalAlignmentDistance) + airWalkContactOffsets[i].magnitude * 0.08f;
                if (score >= bestDistance)
                    continue;

                bestDistance = score;
                supportPoint = hit.point;
                supportNormal = hit.normal.normalized;
                supportCollider = hit.collider;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Decides whether a candidate hit belongs to the current support rather than being a new
        /// target. The current support's plane is evaluated at the candidate's x and z, and the
        /// candidate is compared with that height and normal.
        /// </summary>
        private bool IsAirWalkCurrentSurface(RaycastHit candidate, Vector3 currentSupportPoint, Vector3 currentSupportNormal, Collider currentSupportCollider)
        {
            if (candidate.collider == null)
                return false;

            // A candidate lying on the plane of the current support and facing
            // the same way is treated as the current surface rather than as a
            // next target.
            Vector3 localPoint = candidate.point - currentSupportPoint;
            Vector3 localHorizontal = new Vector3(localPoint.x, 0f, localPoint.z);
            float supportNormalY = Mathf.Max(currentSupportNormal.y, minimumAirWalkNormalY);
            float localPlaneHeight = currentSupportPoint.y - (currentSupportNormal.x * localPoint.x + currentSupportNormal.z * localPoint.z) / supportNormalY;
            float localVerticalOffset = Mathf.Abs(candidate.point.y - localPlaneHeight);
            float normalAlignment = Vector3.Dot(candidate.normal.normalized, currentSupportNormal.normalized);
            // A dot product of 0.94 allows about 20 degrees between normals. Any collider within
            // 3.5 cm of the plane passes this test.
            if (normalAlignment >= 0.94f && localVerticalOffset <= 0.035f)
                return true;

            // The same collider nearby is accepted with a looser normal and
            // height tolerance.
            return candidate.collider == currentSupportCollider &&
                   localHorizontal.magnitude <= 0.55f &&
                   normalAlignment >= 0.78f &&
                   localVerticalOffset <= 0.045f;
        }


        /// <summary>
        /// Stops the guide and holds the player at the current height by resetting the hold and
        /// smoothed targets to playerPosition.y and zeroing vertical speeds. When asked, it first
        /// records the guide target as blocked. The logged reason is the caller's text.
        /// </summary>
        private void CancelAirWalkGuideAtCurrentHeight(Vector3 playerPosition, string reason, bool blockPreviousTarget)
        {
            if (blockPreviousTarget && airWalkGuideCollider != null)
            {
                airWalkBlockedTargetCollider = airWalkGuideCollider;
                airWalkBlockedTargetPoint = airWalkGuideTargetPoint;
                airWalkBlockedAtPosition = playerPosition;
                airWalkBlockedTargetFeetY = airWalkGuideTargetFeetY;
                // The block radius is the initial guide distance, raised to the path width and at
                // least 0.25, and capped by the horizontal guide range with a minimum of 0.5.
                // Example: range 2, initial distance 1.2, path width 0.3 gives min(2, 1.2) = 1.2.
                airWalkBlockedTargetRadius = Mathf.Min(Mathf.Max(airWalkHorizontalGuideRange, 0.5f), Mathf.Max(airWalkGuideInitialDistance, Mathf.Max(airWalkGuidePathWidth, 0.25f)));
                // An infinite end time means the block does not lapse with time.
                airWalkBlockedTargetUntil = float.PositiveInfinity;
            }

            airWalkHoldFeetY = playerPosition.y;
            airWalkSmoothedTargetY = playerPosition.y;
            airWalkTargetVelocity = 0f;
            airWalkAppliedVerticalSpeed = 0f;
            airWalkAppliedVerticalSpeedVelocity = 0f;
            // The guide is cleared only after its collider, point and feet height are copied into
            // the block fields above, so those copies see the old values.
            ClearAirWalkGuide();
            MelonLogger.Msg("AIR WALK: guide stopped (" + reason + "); saved height cleared.");
        }

        /// <summary>
        /// Tests whether a surface can hold the body. A centre ray must confirm the point, then
        /// eight rays on a circle at 45-degree steps check that the surface plane continues there.
        /// It needs at least four supported directions including one opposite pair. Example: a beam
        /// 0.1 m wide along x with a 0.15 radius supports only 0 and 180 degrees, since the
        /// diagonals land 0.106 m off its centre line, so it is rejected.
        /// </summary>
        private bool IsAirWalkSurfaceWideEnough(Vector3 surfacePoint, Vector3 surfaceNormal, Collider sourceCollider)
        {
            if (sourceCollider == null || surfaceNormal.y < minimumAirWalkNormalY)
                return false;

            float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
            // Example: capsule radius 0.2 and foot radius 0.1 give max(0.156, 0.105) = 0.156 m.
            float platformProbeRadius = Mathf.Clamp(Mathf.Max(playerCapsuleRadius * 0.78f, footSupportRadius * 1.05f), 0.09f, 0.24f);
            float startHeight = Mathf.Max(bodyHeight * 0.34f, 0.5f);
            // Example: body height 1.7 gives max(0.179, 0.17) = 0.179 m of height tolerance.
            float probeSkin = Mathf.Clamp(Mathf.Max(platformProbeRadius * 1.15f, bodyHeight * 0.1f), 0.14f, 0.28f);

            // First require the same normal near the slope point itself.
            float normalY = Mathf.Max(surfaceNormal.y, minimumAirWalkNormalY);
            RaycastHit centerHit;
            if (!Physics.Raycast(
                    surfacePoint + Vector3.up * startHeight,
                    Vector3.down,
                    out centerHit,
                    startHeight + probeSkin + 0.12f,
                    calculatedGroundMask,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (centerHit.collider == null || centerHit.normal.y < minimumAirWalkNormalY ||
                Vector3.Dot(centerHit.normal.normalized, surfaceNormal.normalized) < 0.45f ||
                Mathf.Abs(centerHit.point.y - surfacePoint.y) > probeSkin * 0.7f)
            {
                return false;
            }
            if (BoneLib.Player.PhysicsRig != null && centerHit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                return false;

            // A lift or vault platform has to be broad enough for the body to
            // rest on. A thin edge should remain a momentary sit/vault contact
            // rather than becoming permanent Air Walk.
            int supported = 0;
            int supportMask = 0;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                float x = Mathf.Cos(angle) * platformProbeRadius;
                float z = Mathf.Sin(angle) * platformProbeRadius;
                // Each edge ray starts above the height the surface plane predicts at that offset,
                // so a sloped platform is measured along its own plane rather than against a level
                // circle.
                float expectedHeight = surfacePoint.y - (surfaceNormal.x * x + surfaceNormal.z * z) / normalY;
                RaycastHit edgeHit;
                if (!Physics.Raycast(
                        new Vector3(surfacePoint.x + x, expectedHeight + startHeight, surfacePoint.z + z),
                        Vector3.down,
                        out edgeHit,
                        startHeight + probeSkin + 0.16f,
                        calculatedGroundMask,
                        QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                if (edgeHit.collider == null || edgeHit.normal.y < minimumAirWalkNormalY ||
                    Vector3.Dot(edgeHit.normal.normalized, surfaceNormal.normalized) < 0.35f ||
                    (BoneLib.Player.PhysicsRig != null && edgeHit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform)))
                {
                    continue;
                }
                if (Mathf.Abs(edgeHit.point.y - expectedHeight) <= probeSkin)
                {
                    // Bit i records support in direction i * 45 degrees, so bits i and i + 4 point
                    // in opposite directions.
                    supportMask |= 1 << i;
                    supported++;
                }
            }

            int continuousSupport = 0;
            for (int i = 0; i < 4; i++)
            {
                bool first = ((supportMask & (1 << i)) != 0);
                bool opposite = ((supportMask & (1 << (i + 4))) != 0);
                if (first && opposite)
                    continuousSupport++;
            }

            // Four hits spread on one side cannot pass without an opposite pair, which rules out a
            // surface that only covers half the circle.
            return supported >= 4 && continuousSupport >= 1;
        }

        /// <summary>
        /// Draws a centred status banner with Unity's immediate-mode GUI. It shows nothing when air
        /// walk is off and no notice is current. While enabled, the phase is chosen in order:
        /// surface contact, ascending, guiding (a target more than 0.06 m above or below the feet),
        /// then hover. Any exception is logged once, through airWalkHudErrorLogged.
        /// </summary>
        public override void OnGUI()
        {
            try
            {
                if (!airWalkEnabled && Time.time > airWalkNoticeUntil)
                    return;

                string text;
                if (airWalkEnabled)
                {
                    if (!airWalkAssistActive)
                    {
                        text = airWalkWaitingForTakeoff ? "AIR WALK: ON  |  GROUNDED / ARMED - WAITING FOR TAKEOFF" : "AIR WALK: ON  |  ARMED - INITIALIZING";
                    }
                    else
                    {
                        string phase = "HOVER";
                        Transform playerFeet = GetFeetTransform();
                        if (airWalkGroundContactFrames > 0)
                            phase = "LANDING / SURFACE CONTACT";
                        else if (airWalkWasAscending)
                            phase = "JUMP / ASCENDING";
                        else if (airWalkGuideReturnActive && playerFeet != null)
                        {
                            float guideVerticalDifference = airWalkGuideTargetFeetY - playerFeet.position.y;
                            phase = guideVerticalDifference > 0.06f ? "GUIDING UP" : guideVerticalDifference < -0.06f ? "GUIDING DOWN" : "APPROACHING SURFACE";
                        }
                        text = "AIR WALK: ACTIVE  |  " + phase;
                    }
                }
                else
                {
                    text = airWalkNoticeText;
                }

                Color oldColor = GUI.color;
                Color oldBackgroundColor = GUI.backgroundColor;
                // The box is 370 px wide and centred. On screens narrower than 386 px it shrinks
                // to keep an 8 px margin. Example: width 1920 puts it at x 775.
                Rect boxRect = new Rect(Mathf.Max(8f, (Screen.width - 370f) * 0.5f), 22f, Mathf.Min(370f, Screen.width - 16f), 34f);
                GUI.backgroundColor = new Color(0.035f, 0.045f, 0.055f, 0.9f);
                GUI.Box(boxRect, GUIContent.none);
                GUI.backgroundColor = oldBackgroundColor;
                GUI.color = oldColor;
                // Copying the skin's label style keeps the font and colour changes off the shared
                // skin.
                GUIStyle style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.fontSize = 16;
                style.fontStyle = FontStyle.Bold;
                // Green marks active assist, yellow marks enabled but not yet active, and orange
                // marks a notice shown while disabled.
                style.normal.textColor = airWalkAssistActive ? new Color(0.72f, 1.0f, 0.78f, 1.0f) : (airWalkEnabled ? new Color(1.0f, 0.91f, 0.58f, 1.0f) : new Color(1.0f, 0.83f, 0.65f, 1.0f));
                GUI.Label(boxRect, text, style);
                GUI.color = oldColor;
            }
            catch (Exception ex)
            {
                if (!airWalkHudErrorLogged)
                {
                    MelonLogger.Warning("Air Walk HUD error: " + ex.Message);
                    airWalkHudErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// OnGUI shows airWalkNoticeText only while air walk is disabled and Time.time is before
        /// airWalkNoticeUntil. While enabled, the live status text is shown instead.
        /// </summary>
        private void SetAirWalkNotice(string message, float duration = 3.5f)
        {
            airWalkNoticeText = message;
            airWalkNoticeUntil = Time.time + duration;
        }

        /// <summary>
        /// Finds the nearest believable support under or just beside the feet during a descent,
        /// using five sphere casts. It returns that support's feet height and the signed gap, which
        /// is positive when the feet are above it. The look-ahead grows with downward speed so
        /// faster falls search deeper.
        /// </summary>
        private bool TryGetAirWalkLandingSupport(Vector3 feetPosition, float downwardSpeed, out float supportFeetY, out float gap)
        {
            supportFeetY = feetPosition.y;
            gap = float.MaxValue;

            if (!groundMaskReady || calculatedGroundMask == 0 || BoneLib.Player.PhysicsRig == null)
                return false;

            // Look ahead by the distance the current descent covers so a
            // supported surface is picked before the feet reach it.
            float downwardDistanceSinceFrame = (downwardSpeed * downwardSpeed) / 36f + downwardSpeed * Time.fixedDeltaTime * 2.5f;
            float landingProbeAhead = Mathf.Clamp(Mathf.Max(0.8f, downwardDistanceSinceFrame + 0.35f), 0.8f, 30f);
            float probeStartHeight = Mathf.Max(footSupportDistance + 0.2f, 0.24f);
            float maxDistance = probeStartHeight + footSupportDistance + landingProbeAhead;
            float contactRayOffset = Mathf.Clamp(Mathf.Max(footSupportRadius * 0.48f, 0.035f), 0.035f, 0.085f);

            float contactRadius = Mathf.Clamp(Mathf.Max(probeRadius * 1.5f, 0.025f), 0.025f, 0.06f);
            Vector3 forward = GetPlanarLookDirection();
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            airWalkContactOffsets[0] = Vector3.zero;
            airWalkContactOffsets[1] = forward * contactRayOffset;
            airWalkContactOffsets[2] = -forward * contactRayOffset;
            airWalkContactOffsets[3] = side * contactRayOffset;
            airWalkContactOffsets[4] = -side * contactRayOffset;

            float bestScore = float.MaxValue;
            bool found = false;
            for (int i = 0; i < airWalkContactOffsets.Length; i++)
            {
                int hitCount = Physics.SphereCastNonAlloc(
                    feetPosition + airWalkContactOffsets[i] + Vector3.up * probeStartHeight,
                    contactRadius,
                    Vector3.down,
                    airWalkHitBuffer,
                    maxDistance,
                    calculatedGroundMask,
                    QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hitCount; h++)
                {
                    RaycastHit hit = airWalkHitBuffer[h];
                    // PhysicsRig was checked at entry, so the own-rig test here needs no further
                    // null check.
                    if (hit.collider == null || hit.normal.y < minimumAirWalkNormalY ||
                        hit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                        continue;

                    // Project the sampled ray back to the player's reference
                    // foot plane. This supports steep pitched triangles without
                    // treating each edge fan as a flat upward-facing platform.
                    float normalY = Mathf.Max(hit.normal.y, minimumAirWalkNormalY);
                    float planeHeightAtFoot = hit.point.y - (hit.normal.x * (feetPosition.x - hit.point.x) + hit.normal.z * (feetPosition.z - hit.point.z)) / normalY;
                    float currentFeetY = planeHeightAtFoot + footSupportDistance + groundClearance;
                    float signedGap = feetPosition.y - currentFeetY;
                    // Supports up to 0.35 m above the feet are still accepted, as are those below
                    // within the look-ahead plus 0.15.
                    if (signedGap < -0.35f || signedGap > landingProbeAhead + 0.15f)
                        continue;

                    // Prefer genuine ground beneath the centre/foot but still
                    // select the nearest believable support so a small edge or
                    // foot corner is not ignored.
                    float score = Mathf.Abs(signedGap) + airWalkContactOffsets[i].magnitude * 0.04f;
                    if (score >= bestScore)
                        continue;

                    bestScore = score;
                    supportFeetY = currentFeetY;
                    gap = signedGap;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Caps each non-kinematic rig body's falling speed at maximumDownwardSpeed. Horizontal
        /// velocity and upward motion are left alone. A negative argument is treated as zero, which
        /// stops any downward motion. Exceptions from the rig are logged as warnings.
        /// </summary>
        private void LimitAirWalkDownwardVelocity(float maximumDownwardSpeed)
        {
            if (BoneLib.Player.PhysicsRig == null)
                return;

            try
            {
                float limit = -Mathf.Max(maximumDownwardSpeed, 0f);
                foreach (Rigidbody body in GetCachedRigRigidbodies())
                {
                    if (body == null || body.isKinematic)
                        continue;

                    Vector3 velocity = body.velocity;
                    if (velocity.y < limit)
                    {
                        velocity.y = limit;
                        body.velocity = velocity;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Air Walk landing brake error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the starting air-walk mode from the current motion and seeds every hold and target
        /// height to position.y. Example: foot contact at 0.1 m/s with no jump gives waiting for
        /// takeoff and an inactive assist. An active jump at 0 m/s counts as ascending and starts
        /// the assist.
        /// </summary>
        private void InitializeAirWalkRuntimeState(Vector3 position, float verticalVelocity, bool actualFootContact)
        {
            bool isAscending = (jumpActive && verticalVelocity > -0.1f) || verticalVelocity > 0.55f;
            bool stableExistingFootContact = actualFootContact && verticalVelocity < 0.38f && !isAscending;

            airWalkStateInitialized = true;
            airWalkAssistActive = !stableExistingFootContact;
            airWalkWaitingForTakeoff = stableExistingFootContact;
            airWalkGroundRearmLatched = stableExistingFootContact;
            airWalkTakeoffClearFrames = 0;
            airWalkGroundContactFrames = 0;
            airWalkFreeDescentSpeed = 0f;
            // The ascending flag is set only when the assist starts active, and uses a lower 0.25
            // threshold than the 0.55 used for isAscending.
            airWalkWasAscending = airWalkAssistActive && (jumpActive || verticalVelocity > 0.25f);
            airWalkHoldFeetY = position.y;
            airWalkSmoothedTargetY = position.y;
            airWalkGuideTargetFeetY = position.y;
            airWalkGuideInitialDistance = 0f;
            airWalkGuideReturnPoint = position;
            hasAirWalkHoldHeight = true;
            airWalkTargetVelocity = 0f;
            airWalkAppliedVerticalSpeed = 0f;
            airWalkAppliedVerticalSpeedVelocity = 0f;
            ClearAirWalkGuide();
        }

        /// <summary>
        /// Forces the assist on at the current height and clears the takeoff and contact counters.
        /// Unlike the initialiser, it leaves the guide target height, initial distance and return
        /// point unchanged. The notice it sets is drawn by OnGUI only while air walk is disabled.
        /// </summary>
        private void ActivateAirWalkAssistAtCurrentPosition(Vector3 position, float verticalVelocity)
        {
            airWalkAssistActive = true;
            airWalkWaitingForTakeoff = false;
            airWalkGroundRearmLatched = false;
            airWalkStateInitialized = true;
            airWalkTakeoffClearFrames = 0;
            airWalkGroundContactFrames = 0;
            airWalkFreeDescentSpeed = 0f;
            airWalkWasAscending = jumpActive || verticalVelocity > 0.25f;
            airWalkHoldFeetY = position.y;
            airWalkSmoothedTargetY = position.y;
            airWalkTargetVelocity = 0f;
            airWalkAppliedVerticalSpeed = 0f;
            airWalkAppliedVerticalSpeedVelocity = 0f;
            hasAirWalkHoldHeight = true;
            ClearAirWalkGuide();
            SetAirWalkNotice("AIR WALK: ACTIVE - HOVER READY", 3.5f);
            MelonLogger.Msg("AIR WALK: airborne assist activated after takeoff.");
        }
    }
}
