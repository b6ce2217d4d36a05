/*
 * Picks a surface for air-walking to step onto and handles the vertical control around it: descent
 * intent from head pitch and stick, free descent that lowers a held feet height, landing support
 * from nine contact rays, plane-projected ground under the feet, a grounded check for jumps and
 * vertical velocity removal. FindAirWalkGround runs up to four sampling passes over the same
 * best-candidate locals, so a later pass can replace an earlier pick whenever
 * IsAirWalkCandidatePreferred accepts its score. Every pass reuses airWalkHitBuffer, so each
 * cast's hits are fully read before the next cast overwrites them. The open-surface and failsafe
 * passes share a timestamp field that rate-limits them across calls.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Returns true with the chosen hit point, its normal, the feet height that rests on it and
        /// its collider. Returns false when the ground mask is not ready or no candidate passes
        /// every filter. A candidate must sit within searchDistance horizontally of both the feet
        /// and savedRangeAnchor, and its height change must be between minimumPassingHeight and
        /// maximumVerticalTransition.
        /// </summary>
        private bool FindAirWalkGround(Vector3 feetPosition, Vector3 searchDirection, Vector3 savedRangeAnchor,
            float maximumSearchDistance, bool preferLowerTargets,
            out Vector3 groundPoint, out Vector3 groundNormal, out float targetFeetY, out Collider targetCollider)
        {
            // The outs are set before any early return, so callers always receive defined values:
            // zero point, up normal, current feet height and no collider.
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;
            targetFeetY = feetPosition.y;
            targetCollider = null;

            if (!groundMaskReady || calculatedGroundMask == 0)
                return false;

            // The search is planar. If the given direction has almost no horizontal length
            // (squared length under 0.0001, so length under 0.01), the look direction is used
            // instead.
            Vector3 direction = searchDirection;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
                direction = GetPlanarLookDirection();
            else
                direction.Normalize();

            // Cross(up, direction) is the horizontal perpendicular. For direction (0,0,1) it gives
            // (1,0,0). Lateral probe offsets and side-offset penalties are measured along it.
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // The floors below keep probe geometry usable when the measured sizes are small or
            // zero. For example, a guide range of 1 and a body height of 1.7 give a half height of
            // 1 + max(0.34, 0.25) = 1.34. Each down ray then starts 1.34 above the feet and runs
            // 2.68.
            float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
            float searchDistance = Mathf.Max(maximumSearchDistance, 0.5f);
            float maximumVerticalTransition = Mathf.Max(airWalkVerticalGuideRange, 0.25f);
            float verticalSearchHalfHeight = maximumVerticalTransition + Mathf.Max(bodyHeight * 0.2f, 0.25f);
            // footSideSpan stays between 0.22 and 0.55. A foot support radius of 0.1 gives
            // max(0.18, 0.22) = 0.22, so the five lateral columns sit 0.11 apart.
            float footSideSpan = Mathf.Clamp(Mathf.Max(footSupportRadius * 1.8f, 0.22f), 0.22f, 0.55f);
            float targetedProbeRadius = Mathf.Clamp(Mathf.Max(probeRadius, 0.028f), 0.028f, 0.075f);

            // Dividing by 32 caps the forward rows at about 33. With searchDistance 3 and a step
            // of 0.25, the step stays max(0.25, 0.094) = 0.25, which gives about 12 rows.
            float searchStep = Mathf.Clamp(airWalkSearchStep, 0.15f, 0.5f);
            float directionStep = Mathf.Max(searchStep, searchDistance / 32f);
            // The nearest allowed target is at least 0.045 ahead but never more than a quarter of
            // the search distance.
            float minimumForwardDistance = Mathf.Min(
                Mathf.Max(footSupportRadius * 0.3f, 0.045f), searchDistance * 0.25f);
            // Height changes smaller than minimumPassingHeight count as the same level and are
            // skipped. walkingStepDrop and walkingStepDepth reject deep drops that lie very close
            // to the body when lower targets are not requested.
            float minimumPassingHeight = Mathf.Max(bodyHeight * 0.03f, 0.055f);
            float walkingStepDrop = Mathf.Max(bodyHeight * 0.12f, 0.2f);
            float walkingStepDepth = Mathf.Max(footSupportRadius * 0.65f, 0.08f);
            Vector3 currentFeetPosition;
            Vector3 currentGroundNormal;
            Collider currentGroundCollider;
            // When the feet already have a surface, ShouldRejectAirWalkCurrentSurfaceTarget is
            // consulted so that surface can be filtered out of the candidates.
            bool hasCurrentSurface = TryGetAirWalkCurrentSurface(
                feetPosition, out currentFeetPosition, out currentGroundNormal, out currentGroundCollider);

            bool hasTarget = false;
            float bestTargetScore = float.MaxValue;
            Vector3 bestPoint = Vector3.zero;
            Vector3 bestNormal = Vector3.up;
            float bestFeetY = feetPosition.y;
            Collider bestCollider = null;

            // Pass one is a forward grid of vertical rays in five lateral columns. The +0.001
            // keeps the last row at searchDistance from being lost to float accumulation in the
            // loop variable.
            for (float forwardDistance = minimumForwardDistance; forwardDistance <= searchDistance + 0.001f; forwardDistance += directionStep)
            {
                for (int lateralOffsetIndex = -2; lateralOffsetIndex <= 2; lateralOffsetIndex++)
                {
                    float lateralOffset = lateralOffsetIndex * footSideSpan * 0.5f;
                    Vector3 directionFromBody = direction * forwardDistance + side * lateralOffset;
                    // Combined forward and lateral offsets can exceed the search radius near the
                    // far row; those probes are skipped.
                    if (directionFromBody.magnitude > searchDistance)
                        continue;

                    Vector3 probeTop = feetPosition + directionFromBody + Vector3.up * verticalSearchHalfHeight;
                    // RaycastNonAlloc fills the shared buffer with every hit along the ray, up to
                    // its size, in no guaranteed order, so each hit is scored rather than only the
                    // first.
                    int hitCount = Physics.RaycastNonAlloc(
                        probeTop, Vector3.down, airWalkHitBuffer, verticalSearchHalfHeight * 2f,
                        calculatedGroundMask, QueryTriggerInteraction.Ignore);

                    for (int candidateIndex = 0; candidateIndex < hitCount; candidateIndex++)
                    {
                        RaycastHit candidate = airWalkHitBuffer[candidateIndex];
                        // Hits whose normal.y is below minimumAirWalkNormalY are skipped, which
                        // drops walls and steep slopes. Colliders under the player's physics rig
                        // are also skipped so the body can never be its own target.
                        if (candidate.collider == null || candidate.normal.y < minimumAirWalkNormalY)
                            continue;

                        if (BoneLib.Player.PhysicsRig != null &&
                            candidate.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                            continue;
                        // A departure surface is accepted only if the area around the feet is
                        // cleared. A hit that the current-surface test rejects is dropped unless
                        // that cleared departure area exists.
                        bool isDepartureSurface = IsAirWalkDepartureSurface(candidate);
                        bool hasSafeDepartureArea = isDepartureSurface && HasAirWalkClearedDepartureArea(feetPosition);
                        if (hasCurrentSurface &&
                            ShouldRejectAirWalkCurrentSurfaceTarget(candidate, currentFeetPosition, currentGroundNormal,
                                currentGroundCollider, feetPosition, minimumPassingHeight) &&
                            !hasSafeDepartureArea)
                            continue;
                        if (isDepartureSurface && !hasSafeDepartureArea)
                            continue;
                        // Distances are horizontal. forwardProgress is signed along the search
                        // direction, so anything behind or beside the body fails the
                        // minimum-forward test below.
                        Vector3 relative = candidate.point - feetPosition;
                        Vector3 horizontal = new Vector3(relative.x, 0f, relative.z);
                        float forwardProgress = Vector3.Dot(horizontal, direction);
                        float sideOffset = Mathf.Abs(Vector3.Dot(horizontal, side));
                        float horizontalDistanceFromBody = horizontal.magnitude;
                        Vector3 distanceFromSavedRangeAnchor = candidate.point - savedRangeAnchor;
                        distanceFromSavedRangeAnchor.y = 0f;

                        // Physically forward only.
                        if (forwardProgress < minimumForwardDistance || forwardProgress > searchDistance ||
                            sideOffset > footSideSpan * 1.9f || horizontalDistanceFromBody > searchDistance ||
                            distanceFromSavedRangeAnchor.magnitude > searchDistance)
                            continue;

                        // This is the same resting-feet formula as IsGroundedForNoClipJump: hit
                        // height plus foot support distance plus clearance.
                        float candidateFeetY = candidate.point.y + footSupportDistance + groundClearance;
                        float heightChange = candidateFeetY - feetPosition.y;
                        float absoluteHeightChange = Mathf.Abs(heightChange);
                        // With minimumPassingHeight 0.055 and a transition limit of 1, a 0.03
                        // change is treated as level and a 1.2 change as too far. Both are
                        // skipped.
                        if (absoluteHeightChange < minimumPassingHeight || absoluteHeightChange > maximumVerticalTransition)
                            continue;

                        // With preferLowerTargets, only drops deeper than minimumPassingHeight
                        // qualify. Without it, a drop deeper than walkingStepDrop that lies closer
                        // than walkingStepDepth horizontally is refused.
                        if (preferLowerTargets && heightChange >= -minimumPassingHeight) continue;
                        if (!preferLowerTargets && heightChange < -walkingStepDrop && horizontalDistanceFromBody < walkingStepDepth)
                            continue;

                        if (IsAirWalkBlockedTarget(candidate, candidateFeetY, feetPosition))
                            continue;

                        // The score adds horizontal distance, a small height term and a side
                        // penalty, then subtracts a vertical-change credit capped at 1.25 and a
                        // small forward bonus. Example: distance 1, height change 0.5, side 0.1,
                        // forward 1 gives 1 + 0.01 + 0.028 - 0.425 - 0.025 = 0.588.
                        float absoluteVerticalChange = Mathf.Min(absoluteHeightChange * 0.85f, 1.25f);
                        float score = horizontalDistanceFromBody + (absoluteHeightChange * 0.02f)
                            + (sideOffset * 0.28f) - absoluteVerticalChange - Mathf.Min(forwardProgress, 1f) * 0.025f;
                        // While the return guide is active, a candidate on the guide collider
                        // within 0.14 of the guide's target feet height gets searchDistance * 1.25
                        // + 1 added to its score. With searchDistance 3 that is 4.75.
                        if (airWalkGuideReturnActive &&
                            candidate.collider == airWalkGuideCollider &&
                            Mathf.Abs(candidateFeetY - airWalkGuideTargetFeetY) < 0.14f)
                            score += searchDistance * 1.25f + 1f;

                        // The score comparison runs first, so the width and clearance checks only
                        // run for candidates that already pass it.
                        if (!IsAirWalkCandidatePreferred(score, bestTargetScore, hasTarget))
                            continue;
                        if (!IsAirWalkSurfaceWideEnough(candidate.point, candidate.normal, candidate.collider))
                            continue;
                        if (!HasAirWalkTargetClearance(feetPosition, candidate.point, candidateFeetY))
                            continue;

                        // Accepting overwrites all best-candidate locals together so they always
                        // describe one hit.
                        bestTargetScore = score;
                        bestPoint = candidate.point;
                        bestNormal = candidate.normal;
                        bestFeetY = candidateFeetY;
                        bestCollider = candidate.collider;
                        hasTarget = true;
                    }
                }
            }

            // Pass two fires rays on 36 headings, 10 degrees apart, around the full circle. Each
            // heading gets dense samples every 0.12 out to min(searchDistance, 1), then evenly
            // spread samples out to searchDistance. Example: searchDistance 3, minimum forward
            // 0.045, search step 0.25 give a hull step of 0.5, 7 outer samples and ceil(0.955 /
            // 0.12) + 1 = 9 inner samples. That is 16 rays per heading.
            float hullMinimumForward = minimumForwardDistance;
            float hullStep = Mathf.Max(searchStep * 2f, searchDistance / 16f);
            int fullRangeSideSamples = Mathf.Max(6, Mathf.CeilToInt((searchDistance - hullMinimumForward) / hullStep) + 1);
            float maximumPreferredLateral = Mathf.Min(searchDistance, 1f);
            int maximumLateralSamples = Mathf.Max(
                1, Mathf.CeilToInt((maximumPreferredLateral - hullMinimumForward) / 0.12f) + 1);
            // Outer samples exist only when the search reaches beyond the dense inner band.
            int outerSideSamples = searchDistance > maximumPreferredLateral + 0.001f ? fullRangeSideSamples : 0;
            for (int headingIndex = 0; headingIndex < 36; headingIndex++)
            {
                Vector3 radialDirection = Quaternion.AngleAxis(headingIndex * 10f, Vector3.up) * direction;
                int lateralSampleCount = maximumLateralSamples + outerSideSamples;
                for (int sampleIndex = 0; sampleIndex < lateralSampleCount; sampleIndex++)
                {
                    float horizontalDistance;
                    if (sampleIndex < maximumLateralSamples)
                    {
                        horizontalDistance = hullMinimumForward + sampleIndex * 0.12f;
                    }
                    else
                    {
                        // Outer samples run from 1 to searchDistance inclusive. A single outer
                        // sample sits at the inner band's edge.
                        float outerProgress = outerSideSamples <= 1 ? 0f : (float)(sampleIndex - maximumLateralSamples) / (outerSideSamples - 1);
                        horizontalDistance = maximumPreferredLateral + (searchDistance - maximumPreferredLateral) * outerProgress;
                    }
                    if (horizontalDistance < hullMinimumForward ||
                        horizontalDistance > searchDistance + 0.001f)
                        continue;
                    Vector3 directionFromBody = radialDirection * horizontalDistance;
                    Vector3 probeTop = feetPosition + directionFromBody + Vector3.up * verticalSearchHalfHeight;
                    int hitCount = Physics.RaycastNonAlloc(
                        probeTop, Vector3.down, airWalkHitBuffer, verticalSearchHalfHeight * 2f,
                        calculatedGroundMask, QueryTriggerInteraction.Ignore);
                    for (int candidateIndex = 0; candidateIndex < hitCount; candidateIndex++)
                    {
                        RaycastHit candidate = airWalkHitBuffer[candidateIndex];
                        if (candidate.collider == null ||
                            candidate.normal.y < minimumAirWalkNormalY ||
                            (BoneLib.Player.PhysicsRig != null &&
                             candidate.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform)))
                            continue;
                        bool isDepartureSurface = IsAirWalkDepartureSurface(candidate);
                        bool hasSafeDepartureArea = isDepartureSurface && HasAirWalkClearedDepartureArea(feetPosition);
                        if (hasCurrentSurface &&
                            ShouldRejectAirWalkCurrentSurfaceTarget(candidate, currentFeetPosition, currentGroundNormal,
                                currentGroundCollider, feetPosition, minimumPassingHeight) &&
                            !hasSafeDepartureArea)
                            continue;
                        if (isDepartureSurface && !hasSafeDepartureArea)
                            continue;

                        // Here forwardDistance is plain horizontal distance with no direction or
                        // side test, so targets to the side or behind the feet can win. Their
                        // score also has no side term.
                        Vector3 relative = candidate.point - feetPosition;
                        relative.y = 0f;
                        float forwardDistance = relative.magnitude;
                        Vector3 distanceFromSavedRangeAnchor = candidate.point - savedRangeAnchor;
                        distanceFromSavedRangeAnchor.y = 0f;
                        if (forwardDistance > searchDistance ||
                            distanceFromSavedRangeAnchor.magnitude > searchDistance)
                            continue;

                        float candidateFeetY = candidate.point.y + footSupportDistance + groundClearance;
                        float heightChange = candidateFeetY - feetPosition.y;
                        float absoluteHeightChange = Mathf.Abs(heightChange);
                        if (absoluteHeightChange < minimumPassingHeight || absoluteHeightChange > maximumVerticalTransition)
                            continue;
                        if (preferLowerTargets && heightChange >= -minimumPassingHeight) continue;
                        if (!preferLowerTargets && heightChange < -walkingStepDrop && forwardDistance < walkingStepDepth)
                            continue;

                        if (IsAirWalkBlockedTarget(candidate, candidateFeetY, feetPosition))
                            continue;

                        float absoluteVerticalChange = Mathf.Min(absoluteHeightChange * 0.85f, 1.25f);
                        // Same weighting as pass one but without the side penalty and forward
                        // bonus.
                        float score = forwardDistance + (absoluteHeightChange * 0.02f) - absoluteVerticalChange;
                        if (airWalkGuideReturnActive &&
                            candidate.collider == airWalkGuideCollider &&
                            Mathf.Abs(candidateFeetY - airWalkGuideTargetFeetY) < 0.14f)
                            score += searchDistance * 1.25f + 1f;
                        if (!IsAirWalkCandidatePreferred(score, bestTargetScore, hasTarget))
                            continue;
                        if (!IsAirWalkSurfaceWideEnough(candidate.point, candidate.normal, candidate.collider))
                            continue;
                        if (!HasAirWalkTargetClearance(feetPosition, candidate.point, candidateFeetY))
                            continue;

                        bestTargetScore = score;
                        bestPoint = candidate.point;
                        bestNormal = candidate.normal;
                        bestFeetY = candidateFeetY;
                        bestCollider = candidate.collider;
                        hasTarget = true;
                    }
                }
            }

            // Rate-limit the open-surface scan; it is skipped while the return guide is active.
            bool runNormalOpenSurfaceScan = !airWalkGuideReturnActive &&
                (airWalkLastOpenSurfaceScanTime < 0f ||
                 Time.time - airWalkLastOpenSurfaceScanTime >= 0.16f);
            // The scan time is recorded only when the scan runs. A negative stored time means it
            // has never run, so the first call always scans. After that it runs at most once per
            // 0.16 seconds.
            if (runNormalOpenSurfaceScan)
                airWalkLastOpenSurfaceScanTime = Time.time;
            // Radial sample count is ceil(searchDistance / 0.45) + 1, clamped to 9 through 20. A
            // searchDistance of 3 gives 8, raised to 9, so this pass casts 24 × 9 = 216 spheres.
            int openSurfaceRadialSamples = Mathf.Clamp(
                Mathf.CeilToInt(searchDistance / 0.45f) + 1, 9, 20);
            float openSurfaceBoundaryRadius = searchDistance;
            // Because the rate-limit flag is part of the loop condition, the whole pass is skipped
            // when it is false.
            for (int headingIndex = 0; headingIndex < 24 && runNormalOpenSurfaceScan; headingIndex++)
            {
                Vector3 radialDirection = Quaternion.AngleAxis(headingIndex * 15f, Vector3.up) * direction;
                for (int radialSample = 0; radialSample < openSurfaceRadialSamples; radialSample++)
                {
                    // Samples are spread evenly from minimumForwardDistance to searchDistance,
                    // with both ends included.
                    float normalizedDistance = openSurfaceRadialSamples <= 1
                        ? 0f : (float)radialSample / (openSurfaceRadialSamples - 1);
                    float radialDistance = Mathf.Lerp(
                        minimumForwardDistance, openSurfaceBoundaryRadius,
                        normalizedDistance);
                    if (radialDistance < minimumForwardDistance || radialDistance > searchDistance)
                        continue;
                    Vector3 probeTop = feetPosition + radialDirection * radialDistance
                        + Vector3.up * verticalSearchHalfHeight;
                    // A sphere of targetedProbeRadius (0.028 to 0.075) sweeps down, so a surface
                    // edge within that radius of the probe line can register where a thin ray
                    // would pass by.
                    int hitCount = Physics.SphereCastNonAlloc(
                        probeTop, targetedProbeRadius, Vector3.down, airWalkHitBuffer, verticalSearchHalfHeight * 2f,
                        calculatedGroundMask, QueryTriggerInteraction.Ignore);
                    for (int candidateIndex = 0; candidateIndex < hitCount; candidateIndex++)
                    {
                        RaycastHit candidate = airWalkHitBuffer[candidateIndex];
                        if (candidate.collider == null ||
                            candidate.normal.y < minimumAirWalkNormalY ||
                            (BoneLib.Player.PhysicsRig != null &&
                             candidate.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform)))
                            continue;
                        bool isDepartureSurface = IsAirWalkDepartureSurface(candidate);
                        bool hasSafeDepartureArea = isDepartureSurface && HasAirWalkClearedDepartureArea(feetPosition);
                        if (hasCurrentSurface &&
                            ShouldRejectAirWalkCurrentSurfaceTarget(candidate, currentFeetPosition, currentGroundNormal,
                                currentGroundCollider, feetPosition, minimumPassingHeight) &&
                            !hasSafeDepartureArea)
                            continue;
                        if (isDepartureSurface && !hasSafeDepartureArea)
                            continue;

                        Vector3 forwardRelative = candidate.point - feetPosition;
                        forwardRelative.y = 0f;
                        float forwardDistance = forwardRelative.magnitude;
                        Vector3 distanceFromSavedRangeAnchor = candidate.point - savedRangeAnchor;
                        distanceFromSavedRangeAnchor.y = 0f;
                        if (forwardDistance < minimumForwardDistance || forwardDistance > searchDistance ||
                            distanceFromSavedRangeAnchor.magnitude > searchDistance)
                            continue;

                        float candidateFeetY = candidate.point.y + footSupportDistance + groundClearance;
                        float heightChange = candidateFeetY - feetPosition.y;
                        float absoluteHeightChange = Mathf.Abs(heightChange);
                        if (absoluteHeightChange < minimumPassingHeight || absoluteHeightChange > maximumVerticalTransition)
                            continue;
                        if (preferLowerTargets && heightChange >= -minimumPassingHeight) continue;
                        if (!preferLowerTargets && heightChange < -walkingStepDrop && forwardDistance < walkingStepDepth)
                            continue;

                        if (IsAirWalkBlockedTarget(candidate, candidateFeetY, feetPosition))
                            continue;

                        float absoluteVerticalChange = Mathf.Min(absoluteHeightChange * 0.85f, 1.25f);
                        // The added 0.025 makes a hit from this pass score slightly higher than an
                        // equal hit from pass two.
                        float score = forwardDistance + (absoluteHeightChange * 0.02f) - absoluteVerticalChange + 0.025f;
                        if (airWalkGuideReturnActive &&
                            candidate.collider == airWalkGuideCollider &&
                            Mathf.Abs(candidateFeetY - airWalkGuideTargetFeetY) < 0.14f)
                            score += searchDistance * 1.25f + 1f;

                        if (!IsAirWalkCandidatePreferred(score, bestTargetScore, hasTarget))
                            continue;
                        if (!IsAirWalkSurfaceWideEnough(candidate.point, candidate.normal, candidate.collider))
                            continue;
                        if (!HasAirWalkTargetClearance(feetPosition, candidate.point, candidateFeetY))
                            continue;

                        bestTargetScore = score;
                        bestPoint = candidate.point;
                        bestNormal = candidate.normal;
                        bestFeetY = candidateFeetY;
                        bestCollider = candidate.collider;
                        hasTarget = true;
                    }
                }
            }

            // The failsafe runs only on calls where the open-surface scan ran and no target has
            // been found yet, so it shares that rate limit.
            bool runFailsafeScan = runNormalOpenSurfaceScan && !hasTarget;
            for (int headingIndex = 0; runFailsafeScan && headingIndex < 24; headingIndex++)
            {
                Vector3 radialDirection = Quaternion.AngleAxis(headingIndex * 15f, Vector3.up) * direction;
                Vector3 headingSide = Vector3.Cross(Vector3.up, radialDirection).normalized;
                for (int forwardSampleIndex = 0; forwardSampleIndex < 3; forwardSampleIndex++)
                {
                    // Three probe heights above the feet. A body height of 1.7 gives 0.51, 1.02
                    // and 1.53.
                    float forwardSample = forwardSampleIndex switch {
                        0 => Mathf.Max(bodyHeight * 0.3f, 0.35f), 1 => Mathf.Max(bodyHeight * 0.6f, 0.65f), _ => Mathf.Max(bodyHeight * 0.9f, 0.95f)};
                    Vector3 forwardTop = feetPosition + Vector3.up * forwardSample;
                    RaycastHit directionalHit;
                    // A horizontal sphere cast along each heading looks for an obstacle. Only hits
                    // with normal.y at most 0.4, meaning walls or steep faces, are kept for top
                    // sampling.
                    if (!Physics.SphereCast(forwardTop, Mathf.Max(targetedProbeRadius, 0.055f), radialDirection,
                            out directionalHit, searchDistance, calculatedGroundMask,
                            QueryTriggerInteraction.Ignore) ||
                        directionalHit.collider == null || directionalHit.normal.y > 0.4f ||
                        (BoneLib.Player.PhysicsRig != null &&
                         directionalHit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform)))
                        continue;

                    // The top is sampled aheadDistance past the wall contact. With capsule radius
                    // 0.3, foot radius 0.1 and probe radius 0.075: sideRadius is 0.246, and
                    // aheadDistance is max(0.275, 0.32, 0.32) = 0.32.
                    float sideRadius = Mathf.Max(playerCapsuleRadius * 0.82f, footSupportRadius * 1.15f);
                    float aheadDistance = Mathf.Max(targetedProbeRadius + 0.2f, sideRadius * 1.3f, 0.32f);
                    float sampleDistance = directionalHit.distance + aheadDistance;
                    RaycastHit sampleHit;
                    // The down cast starts at least 0.5 above the top of the wall collider's
                    // bounds relative to the feet, so a ledge higher than the normal probe band
                    // can still be reached. Its length adds twice the body height to cover the
                    // descent.
                    if (!Physics.SphereCast(feetPosition + radialDirection * sampleDistance +
                            Vector3.up * Mathf.Max(verticalSearchHalfHeight, directionalHit.collider.bounds.max.y - feetPosition.y + 0.5f),
                            targetedProbeRadius, Vector3.down, out sampleHit,
                            verticalSearchHalfHeight * 2f + bodyHeight * 2f,
                            calculatedGroundMask, QueryTriggerInteraction.Ignore) ||
                        sampleHit.collider == null || sampleHit.normal.y < minimumAirWalkNormalY)
                        continue;

                    if (BoneLib.Player.PhysicsRig != null &&
                        sampleHit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                        continue;
                    bool isDepartureSurface = IsAirWalkDepartureSurface(sampleHit);
                    bool hasSafeDepartureArea = isDepartureSurface && HasAirWalkClearedDepartureArea(feetPosition);
                    if (hasCurrentSurface &&
                        ShouldRejectAirWalkCurrentSurfaceTarget(sampleHit, currentFeetPosition, currentGroundNormal,
                            currentGroundCollider, feetPosition, minimumPassingHeight) &&
                        !hasSafeDepartureArea)
                        continue;
                    if (isDepartureSurface && !hasSafeDepartureArea)
                        continue;

                    Vector3 relative = sampleHit.point - feetPosition;
                    relative.y = 0f;
                    // Forward and side are measured against this heading, so the pass-one filters
                    // apply along whichever direction found the wall.
                    float forwardDistance = Vector3.Dot(relative, radialDirection);
                    float sideOffset = Mathf.Abs(Vector3.Dot(relative, headingSide));
                    float horizontalDistanceFromBody = relative.magnitude;
                    Vector3 distanceFromSavedRangeAnchor = sampleHit.point - savedRangeAnchor;
                    distanceFromSavedRangeAnchor.y = 0f;
                    float candidateFeetY = sampleHit.point.y + footSupportDistance + groundClearance;
                    float heightChange = candidateFeetY - feetPosition.y;

                    if (forwardDistance < minimumForwardDistance || forwardDistance > searchDistance ||
                        sideOffset > footSideSpan * 1.9f || horizontalDistanceFromBody > searchDistance ||
                        distanceFromSavedRangeAnchor.magnitude > searchDistance)
                        continue;

                    float absoluteHeightChange = Mathf.Abs(heightChange);
                    if (absoluteHeightChange < minimumPassingHeight || absoluteHeightChange > maximumVerticalTransition)
                        continue;
                    // These tests are the heightChange tests of the other passes, written directly
                    // in terms of candidateFeetY.
                    if (preferLowerTargets && candidateFeetY >= feetPosition.y - minimumPassingHeight) continue;
                    if (!preferLowerTargets && candidateFeetY < feetPosition.y - walkingStepDrop && horizontalDistanceFromBody < walkingStepDepth)
                        continue;

                    if (IsAirWalkBlockedTarget(sampleHit, candidateFeetY, feetPosition))
                        continue;

                    float absoluteVerticalChange = Mathf.Min(absoluteHeightChange * 0.85f, 1.25f);
                    // This is the pass-one weighting with 0.035 subtracted, so a wall-top hit
                    // scores slightly lower than an equal grid hit.
                    float score = horizontalDistanceFromBody + (absoluteHeightChange * 0.02f)
                        + (sideOffset * 0.28f) - absoluteVerticalChange - Mathf.Min(forwardDistance, 1f) * 0.025f - 0.035f;
                    if (airWalkGuideReturnActive &&
                        sampleHit.collider == airWalkGuideCollider &&
                        Mathf.Abs(candidateFeetY - airWalkGuideTargetFeetY) < 0.14f)
                        score += searchDistance * 1.25f + 1f;

                    if (!IsAirWalkCandidatePreferred(score, bestTargetScore, hasTarget))
                        continue;
                    if (!IsAirWalkSurfaceWideEnough(sampleHit.point, sampleHit.normal, sampleHit.collider))
                        continue;
                    if (!HasAirWalkTargetClearance(feetPosition, sampleHit.point, candidateFeetY))
                        continue;

                    bestTargetScore = score;
                    bestPoint = sampleHit.point;
                    bestNormal = sampleHit.normal;
                    bestFeetY = candidateFeetY;
                    bestCollider = sampleHit.collider;
                    hasTarget = true;
                }
            }

            // When all passes find nothing, the outs keep the defaults set at the top.
            if (!hasTarget)
            {
                return false;
            }

            groundPoint = bestPoint;
            groundNormal = bestNormal;
            targetFeetY = bestFeetY;
            targetCollider = bestCollider;
            return true;
        }

        /// <summary>
        /// Returns a 0 to 1 strength from head pitch beyond the configured angle, multiplied by
        /// forward stick. It returns 0 when the feature is off, the stick is below the deadzone,
        /// the head is missing or any exception occurs.
        /// </summary>
        private float GetAirWalkDescentIntentStrength()
        {
            if (!airWalkLookDownDescentEnabled || thumbstickInput.y < StickDeadzone)
                return 0f;
            try
            {
                if (BoneLib.Player.Head == null)
                    return 0f;
                Vector3 look = BoneLib.Player.Head.forward;
                if (look.sqrMagnitude < 0.0001f)
                    return 0f;
                look.Normalize();
                // asin(-look.y) gives degrees below the horizon, so looking straight down is 90.
                float downwardAngle = Mathf.Asin(Mathf.Clamp(-look.y, -1f, 1f)) * Mathf.Rad2Deg;
                // The configured angle is rounded to the nearest 5 and clamped to 5 through 90.
                // For example, 47 becomes 45.
                float configuredAngle = Mathf.Clamp(
                    Mathf.Round(airWalkDescentAngle / 5f) * 5f, 5f, 90f);
                // The threshold is capped at 89.5, so a 90 setting can trigger without an exactly
                // vertical gaze.
                if (downwardAngle + 0.001f < Mathf.Min(configuredAngle, 89.5f))
                    return 0f;
                // With a 45 setting, a pitch of 67.5 gives InverseLerp(45, 90, 67.5) = 0.5. A
                // stick y of 0.75 or more gives a joystick intent of 1, so the result is 0.5. A 90
                // setting is all or nothing at 89.5 degrees.
                float lookAmount = configuredAngle >= 90f ? (downwardAngle >= 89.5f ? 1f : 0f)
                    : Mathf.InverseLerp(configuredAngle, 90f, downwardAngle);
                float joystickIntent = Mathf.InverseLerp(StickDeadzone, 0.75f,
                    Mathf.Clamp01(thumbstickInput.y));
                return Mathf.Clamp01(lookAmount * joystickIntent);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Ramps airWalkFreeDescentSpeed toward a target speed, lowers the held feet height by that
        /// speed each fixed step, then always hands the hold to ApplyAirWalkHeightCorrection.
        /// </summary>
        private void ApplyAirWalkFreeDescent(Vector3 feetPosition, float descentIntentStrength,
            float verticalVelocity, float avatarHeight)
        {
            // Strength maps to a speed of 0.3 to 1.25. For example, 0.5 gives 0.775.
            float desiredDescent = descentIntentStrength > 0.001f
                ? Mathf.Lerp(0.3f, 1.25f, Mathf.Clamp01(descentIntentStrength)) : 0f;
            // Speeding up uses 2.6 per second squared and slowing uses 5. Reaching 0.775 from rest
            // takes about 0.775 / 2.6 ≈ 0.3 seconds.
            float rate = desiredDescent > airWalkFreeDescentSpeed ? 2.6f : 5f;
            airWalkFreeDescentSpeed = Mathf.MoveTowards(
                airWalkFreeDescentSpeed, desiredDescent, rate * Time.fixedDeltaTime);
            if (airWalkFreeDescentSpeed > 0.001f)
            {
                // The first descending step captures the current feet height as the hold. Later
                // steps lower that same hold instead of re-reading the feet.
                if (!hasAirWalkHoldHeight)
                {
                    airWalkHoldFeetY = feetPosition.y;
                    hasAirWalkHoldHeight = true;
                }
                airWalkHoldFeetY -= airWalkFreeDescentSpeed * Time.fixedDeltaTime;
                // The smoothed target is set to the lowered hold and the target velocity is set to
                // zero, so both match the hold.
                airWalkSmoothedTargetY = airWalkHoldFeetY;
                airWalkTargetVelocity = 0f;
            }
            // Descent speeds of 0.01 or less are passed as 0.
            ApplyAirWalkHeightCorrection(
                feetPosition.y, airWalkHoldFeetY, verticalVelocity, avatarHeight,
                airWalkFreeDescentSpeed > 0.01f ? airWalkFreeDescentSpeed : 0f);
        }

        /// <summary>
        /// Reports a stable landing only when enough of nine contact rays find ground. It then
        /// returns their weighted average resting feet height.
        /// </summary>
        private bool TryGetAirWalkStableLandingSupport(Vector3 feetPosition, out float supportFeetY)
        {
            supportFeetY = feetPosition.y;
            if (!groundMaskReady || calculatedGroundMask == 0 || BoneLib.Player.PhysicsRig == null)
                return false;

            // The origin sits footSupportDistance below the feet. Max with 0 keeps a negative
            // setting from raising it.
            Vector3 probeOrigin = feetPosition - Vector3.up * Mathf.Max(footSupportDistance, 0f);
            Vector3 look = GetPlanarLookDirection();
            Vector3 side = Vector3.Cross(Vector3.up, look).normalized;
            // The contact spacing stays between 0.03 and 0.085.
            float contactOffset = Mathf.Clamp(
                Mathf.Max(footSupportRadius * 0.55f, 0.03f), 0.03f, 0.085f);
            // Offsets 0 to 8 are the center, four axis directions and four diagonals, all at the
            // same radius. The loop below walks the array's full Length.
            airWalkGroundContactOffsets[0] = Vector3.zero;
            airWalkGroundContactOffsets[1] = look * contactOffset;
            airWalkGroundContactOffsets[2] = -look * contactOffset;
            airWalkGroundContactOffsets[3] = side * contactOffset;
            airWalkGroundContactOffsets[4] = -side * contactOffset;
            airWalkGroundContactOffsets[5] = (look + side).normalized * contactOffset;
            airWalkGroundContactOffsets[6] = (look - side).normalized * contactOffset;
            airWalkGroundContactOffsets[7] = (-look + side).normalized * contactOffset;
            airWalkGroundContactOffsets[8] = (-look - side).normalized * contactOffset;

            int contactPointCount = 0;
            bool hasCenterContact = false;
            float weightedSupportY = 0f;
            float contactWeightTotal = 0f;
            for (int contactIndex = 0; contactIndex < airWalkGroundContactOffsets.Length; contactIndex++)
            {
                int hitCount = Physics.RaycastNonAlloc(
                    probeOrigin + airWalkGroundContactOffsets[contactIndex] + Vector3.up * AirWalkContactRayStartHeight,
                    Vector3.down, airWalkContactRayBuffer, AirWalkContactRayLength,
                    calculatedGroundMask, QueryTriggerInteraction.Ignore);
                bool hasNearestContact = false;
                float nearestContactDistance = float.MaxValue;
                float nearestSupportY = feetPosition.y;
                for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
                {
                    RaycastHit hit = airWalkContactRayBuffer[hitIndex];
                    if (hit.collider == null || hit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform) ||
                        hit.normal.y < minimumGroundDetectorNormalY)
                        continue;
                    // The hit's plane is evaluated at the feet's x and z: y = hit.y - (nx·dx +
                    // nz·dz) / ny. Every ray therefore estimates the height under the feet center.
                    // The divisor is floored to avoid dividing by a tiny normal.y. Example: normal
                    // (0.6, 0.8, 0) and dx 0.1 give hit.y - 0.075.
                    float planeNormalY = Mathf.Max(hit.normal.y, minimumGroundDetectorNormalY);
                    float rayX = feetPosition.x - hit.point.x;
                    float rayZ = feetPosition.z - hit.point.z;
                    float surfaceYAtRay = hit.point.y - (hit.normal.x * rayX + hit.normal.z * rayZ) / planeNormalY;
                    float contactDistance = Mathf.Abs(probeOrigin.y - surfaceYAtRay);
                    // Within one ray, only the contact nearest the origin is kept, and only if it
                    // lies within AirWalkContactRayStartHeight.
                    if (contactDistance > AirWalkContactRayStartHeight || contactDistance >= nearestContactDistance)
                        continue;
                    hasNearestContact = true;
                    nearestContactDistance = contactDistance;
                    nearestSupportY = surfaceYAtRay + footSupportDistance + groundClearance;
                }
                if (!hasNearestContact)
                    continue;
                contactPointCount++;
                if (contactIndex == 0)
                {
                    hasCenterContact = true;
                }
                // The center ray weighs 2.5. Example: center 1.0 with four others at 1.1 gives
                // (2.5 + 4.4) / 6.5 ≈ 1.062.
                float contactWeight = contactIndex == 0 ? 2.5f : 1f;
                weightedSupportY += nearestSupportY * contactWeight;
                contactWeightTotal += contactWeight;
            }
            // Four contacts are required when the center hits and five when it does not.
            int requiredContactPointCount = hasCenterContact ? 4 : 5;
            if (contactPointCount < requiredContactPointCount)
            {
                return false;
            }
            if (contactWeightTotal > 0.0001f)
                supportFeetY = weightedSupportY / contactWeightTotal;
            return true;
        }

        /// <summary>
        /// Returns horizontal speed and direction. Actual velocity is used above 0.04. Otherwise a
        /// stick magnitude above 0.025 gives movementSpeed scaled by the clamped stick magnitude
        /// along the movement direction. Failing both, it returns zero speed and a zero direction.
        /// </summary>
        private float GetGroundPlanarMotion(out Vector3 direction)
        {
            Vector3 velocityDirection = currentMoveVelocity;
            velocityDirection.y = 0f;
            float velocityMagnitude = velocityDirection.magnitude;
            if (velocityMagnitude > 0.04f)
            {
                direction = velocityDirection / velocityMagnitude;
                return velocityMagnitude;
            }
            float inputMagnitude = thumbstickInput.magnitude;
            if (inputMagnitude > 0.025f)
            {
                direction = GetPlanarMovementDirection();
                return movementSpeed * Mathf.Clamp01(inputMagnitude);
            }
            direction = Vector3.zero;
            return 0f;
        }

        private void StopGroundDetectorDownwardVelocity()
        {
            AdjustGroundDetectorCommonVerticalVelocity(false);
        }

        /// <summary>
        /// True only when noclip is on, no jump is active or requested, and feet vertical speed is
        /// at most 0.35. Ground must also be found under the feet, with the feet between 0.07 below
        /// and twice the tolerance above the resting height.
        /// </summary>
        private bool IsGroundedForNoClipJump()
        {
            if (!noclipEnabled || jumpActive || jumpRequested || BoneLib.Player.PhysicsRig == null) return false;
            if (Mathf.Abs(GetFeetVerticalVelocity()) > 0.35f) return false;
            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null || !groundMaskReady || calculatedGroundMask == 0) return false;

            Vector3 groundPoint;
            Vector3 groundNormal;
            if (!FindGroundAtPosition(feetTransform.position, GetPlanarLookDirection(), out groundPoint, out groundNormal))
                return false;

            // The body itself must be pinned to the supporting surface before another jump can fire.
            float supportedFeetY = groundPoint.y + footSupportDistance + groundClearance;
            float distanceAboveSupport = feetTransform.position.y - supportedFeetY;
            // For a head-to-feet distance of 1.7, the tolerance is max(0.0374, 0.035) = 0.0374, so
            // the allowed rise is 0.0748.
            float tolerance = Mathf.Max(headToFeetDistance * 0.022f, 0.035f);
            return distanceAboveSupport >= -0.07f && distanceAboveSupport <= tolerance * 2f;
        }

        /// <summary>
        /// Casts one ray from above the feet and returns the point on the hit's plane directly
        /// below the feet, plus its normal and collider.
        /// </summary>
        private bool FindGroundDirectlyUnderFeet(Vector3 feetPosition, out Vector3 groundPoint, out Vector3 groundNormal,
            out Collider supportCollider)
        {
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;
            supportCollider = null;
            if (BoneLib.Player.PhysicsRig == null || !groundMaskReady || calculatedGroundMask == 0)
                return false;

            // A head-to-feet distance of 1.7 gives a lift of max(0.544, 0.34) = 0.544. The ray
            // length covers the lift, the larger of rayDistance and recoveryRange + 0.45, the foot
            // support distance and 0.1.
            float highStartLift = Mathf.Max(headToFeetDistance * 0.32f, 0.34f);
            float highSearchDistance = highStartLift + Mathf.Max(rayDistance, recoveryRange + 0.45f) + footSupportDistance + 0.1f;
            RaycastHit verticalHit;
            // Physics.Raycast reports only the first hit. If that hit is too steep or belongs to
            // the player's rig, the method returns false rather than looking past it.
            if (!Physics.Raycast(feetPosition + Vector3.up * highStartLift, Vector3.down, out verticalHit,
                    highSearchDistance, calculatedGroundMask, QueryTriggerInteraction.Ignore)
                || verticalHit.collider == null || verticalHit.normal.y < minimumGroundDetectorNormalY
                || verticalHit.collider.transform.IsChildOf(BoneLib.Player.PhysicsRig.transform))
                return false;

            float planeNormalY = Mathf.Max(verticalHit.normal.y, minimumGroundDetectorNormalY);
            float rayX = feetPosition.x - verticalHit.point.x;
            float rayZ = feetPosition.z - verticalHit.point.z;
            float surfaceYAtRay = verticalHit.point.y
                - (verticalHit.normal.x * rayX + verticalHit.normal.z * rayZ) / planeNormalY;
            groundPoint = new Vector3(feetPosition.x, surfaceYAtRay, feetPosition.z);
            groundNormal = verticalHit.normal.normalized;
            supportCollider = verticalHit.collider;
            return true;
        }

        private void StopGroundDetectorVerticalVelocity()
        {
            AdjustGroundDetectorCommonVerticalVelocity(true);
        }

        /// <summary>
        /// Reads the feet rigidbody's vertical velocity and passes it as a vertical-only vector to
        /// AdjustRigCommonVelocity.
        /// </summary>
        private void AdjustGroundDetectorCommonVerticalVelocity(bool removeUpwardToo)
        {
            if (BoneLib.Player.PhysicsRig == null)
                return;
            Rigidbody feetRigidbody = GetFeetRigidbody();
            if (feetRigidbody == null)
                return;
            float currentY = feetRigidbody.velocity.y;
            // With removeUpwardToo, any speed above 0.001 in either direction is passed. Without
            // it, only downward speed below -0.001 is passed.
            if (removeUpwardToo)
            {
                if (Mathf.Abs(currentY) <= 0.001f) return;
            }
            else if (currentY >= -0.001f)
            {
                return;
            }
            AdjustRigCommonVelocity(new Vector3(0f, currentY, 0f));
        }
    }
}
