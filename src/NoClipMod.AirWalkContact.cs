using MelonLoader;
using BoneLib;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Prefers the support-height lookup. Otherwise it accepts the current surface only when
        /// the feet are within 0.045 of that plane's expected feet height.
        /// </summary>
        private bool TryGetAirWalkGroundContact(
            Vector3 feetPosition,
            out float supportFeetY)
        {
            if (TryGetAirWalkSupportHeight(feetPosition, out supportFeetY)) {
                return true;
            }

            // A failed first lookup may leave any value in the out parameter, so reset it to the
            // feet's own height before the fallback.
            supportFeetY = feetPosition.y;
            if (!TryGetAirWalkCurrentSurface(
                    feetPosition,
                    out Vector3 anchor,
                    out Vector3 normal,
                    out Collider _)) {
                return false;
            }

            // Fit the feet height onto the plane that is active right now and accept
            // it only when the feet are already resting on that plane.
            float safeNormalY = Mathf.Max(normal.y, minimumAirWalkNormalY);
            float toeX = feetPosition.x - anchor.x;
            float toeZ = feetPosition.z - anchor.z;
            // Height of the plane through anchor at the feet's x/z: y = anchor.y - (nx*dx + nz*dz)
            // / ny. For normal (0.28, 0.96, 0) and dx = 0.5, the plane lies about 0.146 below
            // anchor.y. The divisor is never smaller than minimumAirWalkNormalY.
            float footHeight = anchor.y - (normal.x * toeX + normal.z * toeZ) / safeNormalY;
            float expectedFeetY = footHeight + footSupportDistance + groundClearance;
            const float sameSurfaceTolerance = 0.045f;
            if (Mathf.Abs(feetPosition.y - expectedFeetY) > sameSurfaceTolerance) {
                return false;
            }

            supportFeetY = expectedFeetY;
            return true;
        }

        /// <summary>
        /// Casts five downward rays: the centre plus four offsets along and across the look
        /// direction. It keeps the walkable hit whose fitted feet height is closest. On failure the
        /// outputs are the zero point, the up normal and null.
        /// </summary>
        private bool TryGetAirWalkReferenceSurface(
            Vector3 feetPosition,
            float maximumBelowFeet,
            out Vector3 supportPoint,
            out Vector3 supportNormal,
            out Collider supportCollider)
        {
            supportPoint = Vector3.zero;
            supportNormal = Vector3.up;
            supportCollider = null;

            if (!groundMaskReady
                || calculatedGroundMask == 0
                || Player.PhysicsRig == null) {
                return false;
            }

            // For example, headToFeetDistance 1.8 gives 0.081; anything below about 1.78 clamps to
            // 0.08.
            float riseTolerance = Mathf.Clamp(headToFeetDistance * 0.045f, 0.08f, 0.12f);
            float rayStartHeight = Mathf.Max(footSupportDistance + 0.22f, 0.25f);
            // Covers the distance from the ray start above the feet down past the fall budget (at
            // least 0.15), plus the rise tolerance and a 0.08 margin.
            float rayLength = rayStartHeight + footSupportDistance +
                Mathf.Max(maximumBelowFeet, 0.15f) + riseTolerance + 0.08f;
            float contactSpread = Mathf.Clamp(
                Mathf.Max(footSupportRadius * 0.4f, 0.04f),
                0.04f,
                0.085f);
            Vector3 forward = GetPlanarLookDirection();
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // Indices 0 to 4 are written here, and the loop runs over the whole array. Any entries
            // past index 4 keep older values.
            airWalkContactOffsets[0] = Vector3.zero;
            airWalkContactOffsets[1] = forward * contactSpread;
            airWalkContactOffsets[2] = -forward * contactSpread;
            airWalkContactOffsets[3] = right * contactSpread;
            airWalkContactOffsets[4] = -right * contactSpread;

            float bestDistanceError = float.MaxValue;
            bool foundSurface = false;

            for (int i = 0; i < airWalkContactOffsets.Length; i++) {
                if (!Physics.Raycast(
                        feetPosition + airWalkContactOffsets[i] + Vector3.up * rayStartHeight,
                        Vector3.down,
                        out RaycastHit hit,
                        rayLength,
                        calculatedGroundMask,
                        QueryTriggerInteraction.Ignore)) {
                    continue;
                }

                // Skip faces steeper than the walkable limit and any collider under the player's
                // own physics rig.
                if (hit.collider == null
                    || hit.normal.y < minimumAirWalkNormalY
                    || hit.collider.transform.IsChildOf(Player.PhysicsRig.transform)) {
                    continue;
                }

                // Project the slightly offset ray back onto the fitted plane, rather
                // than trusting the hit's own height. This keeps stairs and shallow
                // walkable faces measured along their true slope instead of as steps.
                float safeNormalY = Mathf.Max(hit.normal.y, minimumAirWalkNormalY);
                float toeX = feetPosition.x - hit.point.x;
                float toeZ = feetPosition.z - hit.point.z;
                float footHeight = hit.point.y - (hit.normal.x * toeX + hit.normal.z * toeZ) / safeNormalY;
                float candidateFeetY = footHeight + footSupportDistance + groundClearance;
                float heightError = feetPosition.y - candidateFeetY;

                // Ignore surfaces too far above the feet and anything beyond the
                // requested fall budget.
                if (heightError < -riseTolerance || heightError > maximumBelowFeet) {
                    continue;
                }

                // The 0.04 weight on the ray offset breaks near-ties toward the centre ray. At a
                // spread of 0.085 it adds only 0.0034.
                float candidateDistance = Mathf.Abs(heightError) +
                    airWalkContactOffsets[i].magnitude * 0.04f;
                if (candidateDistance < bestDistanceError) {
                    bestDistanceError = candidateDistance;
                    supportPoint = hit.point;
                    supportNormal = hit.normal.normalized;
                    supportCollider = hit.collider;
                    foundSurface = true;
                }
            }

            return foundSurface;
        }

        /// <summary>
        /// Stores the support plane evaluated at the feet's x/z, not the raw contact, so later
        /// checks compare candidates against the plane itself. It falls back to a reference surface
        /// up to 0.24 below the feet.
        /// </summary>
        private void RememberAirWalkDepartureSurface(Vector3 feetPosition)
        {
            bool foundSurface = TryGetAirWalkCurrentSurface(
                feetPosition,
                out Vector3 anchor,
                out Vector3 normal,
                out Collider collider);
            if (!foundSurface) {
                foundSurface = TryGetAirWalkReferenceSurface(
                    feetPosition,
                    0.24f,
                    out anchor,
                    out normal,
                    out collider);
            }

            // Only the fallback lookup filters steep normals, so recheck here.
            if (!foundSurface || collider == null || normal.y < minimumAirWalkNormalY) {
                return;
            }

            float safeNormalY = Mathf.Max(normal.y, minimumAirWalkNormalY);
            float x = feetPosition.x - anchor.x;
            float z = feetPosition.z - anchor.z;
            float supportHeightAtPosition = anchor.y -
                (normal.x * x + normal.z * z) / safeNormalY;
            bool firstRemember = !airWalkHasDepartureSurface;
            airWalkDepartureSurfacePoint = new Vector3(
                feetPosition.x,
                supportHeightAtPosition,
                feetPosition.z);
            airWalkDepartureSurfaceNormal = normal.normalized;
            airWalkDepartureSurfaceCollider = collider;
            airWalkHasDepartureSurface = true;
            // Logs only when no departure surface was held before.
            if (firstRemember) {
                MelonLogger.Msg("AIR WALK: departed support plane recorded; its coplanar continuation will not be used as a guide target.");
            }
        }

        /// <summary>
        /// Treats the candidate as the departed surface when it aligns within 0.9 and sits within
        /// 0.045 of the recorded plane. The exception is when both faces are
        /// sloped (normal y below 0.985, about 10 degrees), the candidate is at least 0.1 m away
        /// horizontally, and it has moved vertically by at least the larger of
        /// 0.045 and 2.5% of headToFeetDistance. A candidate on another
        /// collider that fails the first test is never the departed surface.
        /// </summary>
        private bool IsAirWalkDepartureSurface(RaycastHit candidate)
        {
            if (!airWalkHasDepartureSurface ||
                candidate.collider == null ||
                candidate.normal.y < minimumAirWalkNormalY) {
                return false;
            }

            // Use the fitted departed plane, not the original contact point.
            Vector3 fromAnchor = candidate.point - airWalkDepartureSurfacePoint;
            float departureNormalY = Mathf.Max(airWalkDepartureSurfaceNormal.y, minimumAirWalkNormalY);
            float planeHeightAtCandidate = airWalkDepartureSurfacePoint.y -
                (airWalkDepartureSurfaceNormal.x * fromAnchor.x +
                 airWalkDepartureSurfaceNormal.z * fromAnchor.z) / departureNormalY;
            float departurePlaneError = Mathf.Abs(candidate.point.y - planeHeightAtCandidate);
            float normalAlignment = Vector3.Dot(
                candidate.normal.normalized,
                airWalkDepartureSurfaceNormal.normalized);

            // A candidate on the departed plane is the same surface unless it lies
            // on a slope, away from the anchor, and has clearly risen above it.
            if (normalAlignment >= 0.9f && departurePlaneError <= 0.045f) {
                Vector3 horizontal = new Vector3(fromAnchor.x, 0f, fromAnchor.z);
                bool slopedDeparture = airWalkDepartureSurfaceNormal.y < 0.985f;
                bool slopedTarget = candidate.normal.y < 0.985f;
                float minimumClearedHeight = Mathf.Max(
                    0.045f,
                    headToFeetDistance * 0.025f);
                bool clearedTarget = slopedDeparture &&
                    slopedTarget &&
                    horizontal.magnitude >= 0.1f &&
                    Mathf.Abs(candidate.point.y - airWalkDepartureSurfacePoint.y) >=
                        minimumClearedHeight;
                if (clearedTarget) {
                    return false;
                }
                return true;
            }

            if (candidate.collider != airWalkDepartureSurfaceCollider) {
                return false;
            }

            // On the same collider, a loosely aligned continuation still counts as
            // the departed plane while its fitted height stays close to it.
            return normalAlignment >= 0.78f &&
                departurePlaneError <= 0.045f;
        }

        /// <summary>
        /// Returns true whenever no guide return is active. The player must be horizontally within
        /// singleReturnDistance of both path ends and inside the vertical band. reason is always
        /// assigned; on success it keeps the default text.
        /// </summary>
        private bool IsAirWalkGuideWithinBounds(
            Vector3 playerPosition,
            float searchDistance,
            out string reason)
        {
            reason = "player left the guide bounds";
            if (!airWalkGuideReturnActive) {
                return true;
            }

            float lateralTolerance = Mathf.Max(airWalkGuidePathWidth, 0.25f);

            // Allow at most one search chunk of distance from both the start and the
            // target of the committed path.
            Vector3 spanVector = airWalkGuideTargetPoint - airWalkGuideReturnPoint;
            spanVector.y = 0f;
            float committedPathLength = spanVector.magnitude;
            float singleReturnDistance = Mathf.Min(
                searchDistance,
                Mathf.Max(committedPathLength, lateralTolerance));
            // A path longer than twice singleReturnDistance always fails. For example, a 1.2 m
            // path with searchDistance 0.5 gives singleReturnDistance 0.5, and 1.2 > 0.999. With
            // searchDistance 2 it gives 1.2, so the path passes.
            bool targetEarnedReturn = committedPathLength <= singleReturnDistance * 2f - 0.001f;

            Vector3 startOffset = playerPosition - airWalkGuideReturnPoint;
            startOffset.y = 0f;
            Vector3 targetOffset = playerPosition - airWalkGuideTargetPoint;
            targetOffset.y = 0f;
            bool nearStart = startOffset.sqrMagnitude <= singleReturnDistance * singleReturnDistance;
            bool nearTarget = targetOffset.sqrMagnitude <= singleReturnDistance * singleReturnDistance;

            float verticalMin = Mathf.Min(airWalkGuideReturnPoint.y, airWalkGuideTargetFeetY) - lateralTolerance;
            float verticalMax = Mathf.Max(airWalkGuideReturnPoint.y, airWalkGuideTargetFeetY) + lateralTolerance;
            bool insideVerticalBand = playerPosition.y >= verticalMin && playerPosition.y <= verticalMax;

            if (!targetEarnedReturn || !nearStart || !nearTarget || !insideVerticalBand) {
                reason = "player left the guide bounds" +
                    " (start=" + startOffset.magnitude.ToString("F2") + "m" +
                    ", target=" + targetOffset.magnitude.ToString("F2") + "m" +
                    ", vertical band=" + insideVerticalBand + ")";
                return false;
            }
            return true;
        }

        private bool HasAirWalkClearedDepartureArea(Vector3 feetPosition)
        {
            if (!airWalkHasDepartureSurface) {
                return true;
            }

            // footSupportRadius 0.2 gives 0.4, clamped to 0.35 to 0.55. The distance is 3D, so
            // height change counts too.
            float clearRadius = Mathf.Clamp(
                Mathf.Max(footSupportRadius * 2f, 0.35f),
                0.35f,
                0.55f);
            return Vector3.Distance(feetPosition, airWalkDepartureSurfacePoint) >= clearRadius;
        }

        /// <summary>
        /// Expired memory, or feet more than contactRadius from where the block was recorded,
        /// clears the stored block. This lets a fresh approach try the target again. A match needs
        /// the same collider, a feet height within 0.18, and a horizontal distance within
        /// airWalkBlockedTargetRadius.
        /// </summary>
        private bool IsAirWalkBlockedTarget(
            RaycastHit candidate,
            float candidateFeetY,
            Vector3 feetPosition)
        {
            if (airWalkBlockedTargetCollider == null) {
                return false;
            }

            // The rejection is temporary memory; forget it once it expires.
            if (Time.time >= airWalkBlockedTargetUntil) {
                airWalkBlockedTargetCollider = null;
                airWalkBlockedTargetPoint = Vector3.zero;
                airWalkBlockedAtPosition = Vector3.zero;
                airWalkBlockedTargetFeetY = 0f;
                airWalkBlockedTargetRadius = 0.9f;
                // -1 keeps the Time.time check expired until a new block is stored.
                airWalkBlockedTargetUntil = -1f;
                return false;
            }

            float contactDistance = Vector3.Distance(feetPosition, airWalkBlockedAtPosition);
            float contactRadius = Mathf.Clamp(Mathf.Max(footSupportRadius * 1.6f, 0.3f), 0.3f, 0.5f);
            if (contactDistance > contactRadius) {
                airWalkBlockedTargetCollider = null;
                airWalkBlockedTargetPoint = Vector3.zero;
                airWalkBlockedAtPosition = Vector3.zero;
                airWalkBlockedTargetFeetY = 0f;
                airWalkBlockedTargetRadius = 0.9f;
                airWalkBlockedTargetUntil = -1f;
                return false;
            }

            if (candidate.collider != airWalkBlockedTargetCollider ||
                Mathf.Abs(candidateFeetY - airWalkBlockedTargetFeetY) > 0.18f) {
                return false;
            }
            Vector3 offset = candidate.point - airWalkBlockedTargetPoint;
            offset.y = 0f;
            return offset.magnitude <= airWalkBlockedTargetRadius;
        }

        /// <summary>
        /// Only candidates on the current surface are rejected. A candidate is kept when both
        /// normals are sloped (y below 0.9995), they align within 0.94, and the height change
        /// reaches the larger of minimumHeightChange and 0.045.
        /// </summary>
        private bool ShouldRejectAirWalkCurrentSurfaceTarget(
            RaycastHit candidate,
            Vector3 currentSupportPoint,
            Vector3 currentSupportNormal,
            Collider currentSupportCollider,
            Vector3 feetPosition,
            float minimumHeightChange)
        {
            if (!IsAirWalkCurrentSurface(
                    candidate,
                    currentSupportPoint,
                    currentSupportNormal,
                    currentSupportCollider)) {
                return false;
            }

            // A candidate on the current surface is rejected unless it belongs to
            // the same sloped support and its height differs enough from the feet.
            bool sameSlopedSupport = false;
            if (currentSupportNormal.y < 0.9995f && candidate.normal.y < 0.9995f) {
                sameSlopedSupport =
                    Vector3.Dot(candidate.normal.normalized, currentSupportNormal.normalized) >= 0.94f;
            }

            // Uses the raw hit height, not a plane-fitted one.
            float heightChange = Mathf.Abs(
                candidate.point.y + footSupportDistance + groundClearance - feetPosition.y
            );
            float requiredChange = Mathf.Max(minimumHeightChange, 0.045f);
            return !sameSlopedSupport || heightChange < requiredChange;
        }

        private void ApplyAirWalkHeightCorrection(
            float currentFeetY,
            float targetFeetY,
            float verticalVelocity,
            float avatarHeight,
            float guidanceSpeedOverride = 0f)
        {
            float heightDelta = targetFeetY - currentFeetY;

            // Runs before the settle check, so physics vertical motion is cleared even when no
            // correction is applied.
            NeutralizeAirWalkVerticalPhysics();

            // avatarHeight 1.8 gives 0.0045, which is also the floor.
            float settleEpsilon = Mathf.Max(avatarHeight * 0.0025f, 0.0045f);
            if (Mathf.Abs(heightDelta) <= settleEpsilon) {
                // Zero the smoothed state so the next correction starts from rest.
                airWalkAppliedVerticalSpeed = 0f;
                airWalkAppliedVerticalSpeedVelocity = 0f;
                return;
            }

            float maximumUpwardSpeed;
            float desiredVerticalSpeed;
            float responseSeconds;
            float maximumResponse;
            if (guidanceSpeedOverride > 0f) {
                // Guided targets use a faster, committed carry.
                maximumUpwardSpeed = Mathf.Max(guidanceSpeedOverride, 0.25f);
                // Gain of 18 per second: a 0.1 m error asks for 1.8 m/s before clamping. The limit
                // applies in both directions.
                desiredVerticalSpeed = Mathf.Clamp(
                    heightDelta * 18f,
                    -maximumUpwardSpeed,
                    maximumUpwardSpeed);
                responseSeconds = 0.055f;
                maximumResponse = Mathf.Max(32f, maximumUpwardSpeed * 10f);
            } else {
                // avatarHeight 1.8 gives 2.07 m/s unless airWalkAssistSpeed is higher, clamped to
                // 1.8 to 5.
                maximumUpwardSpeed = Mathf.Clamp(
                    Mathf.Max(airWalkAssistSpeed, avatarHeight * 1.15f),
                    1.8f,
                    5.0f);
                desiredVerticalSpeed = Mathf.Clamp(
                    heightDelta * 4.0f,
                    -maximumUpwardSpeed,
                    maximumUpwardSpeed);
                responseSeconds = 0.075f;
                maximumResponse = 28f;
            }

            // Time-based smoothing means frame rate changes do not create a different
            // travel speed. Saving the internal value prevents ledge/target recovery
            // from replaying through a stale asymptote.
            float verticalSpeed = Mathf.SmoothDamp(
                airWalkAppliedVerticalSpeed,
                desiredVerticalSpeed,
                ref airWalkAppliedVerticalSpeedVelocity,
                responseSeconds,
                maximumResponse,
                Time.fixedDeltaTime);
            verticalSpeed = Mathf.Clamp(verticalSpeed, -maximumUpwardSpeed, maximumUpwardSpeed);
            airWalkAppliedVerticalSpeed = verticalSpeed;
            // For example, 2 m/s over a 0.02 s step moves 0.04 m.
            float maximumStepThisFrame = verticalSpeed * Time.fixedDeltaTime;

            // Smoothing alone can still advance too far in one physics step, especially
            // during a frame-rate slowdown, then push back down and oscillate. Cap the
            // actual displacement to the remaining error, not merely the target speed.
            if (Mathf.Abs(maximumStepThisFrame) > Mathf.Abs(heightDelta)) {
                maximumStepThisFrame = heightDelta;
                airWalkAppliedVerticalSpeed = 0f;
                airWalkAppliedVerticalSpeedVelocity = 0f;
            }

            // Skip negligible moves.
            if (Mathf.Abs(maximumStepThisFrame) > 0.00001f) {
                ApplyRigDelta(Vector3.up * maximumStepThisFrame);
            }
        }
    }
}
