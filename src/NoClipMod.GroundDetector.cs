/*
 * Reads the left thumbstick, keeps track of the ground under the player's feet and nudges the rig
 * vertically so it rests on that ground while no-clip is on. RunGroundDetector is the main path:
 * it merges a main probe, a probe straight under the feet and, when both miss, a grid of sphere
 * casts built by UpdateSquareGroundMap. It confirms height changes over several steps through the
 * pending and selected support fields, hands the result to SmoothGround, and then raises the rig,
 * lowers it at a controlled speed or caps how fast it falls. State such as smoothedGroundPoint,
 * customGrounded and the jump fields carries over between calls, and the rate math is scaled by
 * Time.fixedDeltaTime. The air-walk helpers cast a small ray pattern around the feet to find a
 * contact height, or reset the guide fields.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using System;
using System.Reflection;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Finds a Vector2 member on the left controller by reflection, scoring member names with
        /// GetThumbstickMemberScore. The chosen member is cached for the controller's runtime type.
        /// The value read from it is passed through a deadzone, limited to length 1, and then
        /// smoothed exponentially into thumbstickInput.
        /// </summary>
        private void ReadThumbstick()
        {
            // Stays zero when no member matched or the value read is not a Vector2, so in those
            // cases the smoothing below decays thumbstickInput toward zero.
            Vector2 rawInput = Vector2.zero;

            try
            {
                Hand leftHand = Player.LeftHand;
                // With no hand or no controller, the input is cleared at once and the smoothing
                // step is skipped.
                if (leftHand == null || leftHand.Controller == null)
                {
                    thumbstickInput = Vector2.zero;
                    return;
                }

                object controller = leftHand.Controller;
                Type controllerType = controller.GetType();

                // The member search runs again only when the controller's runtime type differs
                // from the cached one. Both cached members are cleared first, so a new type with
                // no matching member reads nothing rather than a member of the old type.
                if (thumbstickControllerType != controllerType)
                {
                    thumbstickControllerType = controllerType;
                    thumbstickAxisField = null;
                    thumbstickAxisProperty = null;

                    FieldInfo[] fields = controllerType.GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    );

                    // Starting at -1 with a strict greater-than means names that score -1 are
                    // never picked. On equal scores the earlier field wins, and a property has to
                    // score higher than the best field to replace it.
                    int bestScore = -1;
                    foreach (FieldInfo field in fields)
                    {
                        if (field.FieldType != typeof(Vector2))
                            continue;

                        string memberName = field.Name.ToLowerInvariant();
                        int score = GetThumbstickMemberScore(memberName);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            thumbstickAxisField = field;
                            thumbstickAxisProperty = null;
                        }
                    }

                    PropertyInfo[] properties = controllerType.GetProperties(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    );

                    foreach (PropertyInfo property in properties)
                    {
                        // Only readable, non-indexed Vector2 properties qualify.
                        // GetGetMethod(true) also accepts non-public getters.
                        if (property.PropertyType != typeof(Vector2)
                            || property.GetIndexParameters().Length != 0
                            || property.GetGetMethod(true) == null)
                            continue;

                        string memberName = property.Name.ToLowerInvariant();
                        int score = GetThumbstickMemberScore(memberName);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            thumbstickAxisField = null;
                            thumbstickAxisProperty = property;
                        }
                    }
                }

                object axisValue = null;
                if (thumbstickAxisField != null)
                    axisValue = thumbstickAxisField.GetValue(controller);
                else if (thumbstickAxisProperty != null)
                    axisValue = thumbstickAxisProperty.GetValue(controller, null);

                // A null result or a boxed value of another type fails this pattern, which leaves
                // rawInput at zero.
                if (axisValue is Vector2 axis)
                {
                    // Example: (0.9, 0.9) has a length of about 1.27 and is normalized to about
                    // (0.707, 0.707). Any vector shorter than StickDeadzone becomes zero.
                    if (axis.magnitude < StickDeadzone)
                        axis = Vector2.zero;
                    else if (axis.magnitude > 1f)
                        axis = axis.normalized;

                    rawInput = axis;
                }
            }
            catch (Exception ex)
            {
                // Input is zeroed at once, but the cached member is kept, so the same member is
                // tried again on the next call.
                MelonLogger.Warning("Thumbstick read error: " + ex.Message);
                thumbstickInput = Vector2.zero;
                return;
            }

            // The frame time is clamped to 0.05 s so one long frame cannot jump the smoothing too
            // far. With a lerp amount of 1 - exp(-dt / T), a frame lasting exactly one smooth time
            // T covers about 63% of the remaining gap.
            float smoothingDelta = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            float inputLerpAmount = 1f - Mathf.Exp(-smoothingDelta / ThumbstickInputSmoothTime);
            thumbstickInput = Vector2.Lerp(thumbstickInput, rawInput, inputLerpAmount);

            // An exponential approach never reaches zero exactly, so once the stick is released
            // and the smoothed value drops below 0.025 it snaps to zero.
            if (rawInput == Vector2.zero && thumbstickInput.magnitude < 0.025f)
                thumbstickInput = Vector2.zero;
        }

        /// <summary>
        /// Expects a lowercase name, which ReadThumbstick supplies. For example, "thumbstickaxis"
        /// scores 100, "thumbstick" 90, "primary2daxis" 80 (it lacks thumb and stick) and
        /// "primary2dvalue" 70. Any other name returns -1 and can never be chosen.
        /// </summary>
        private int GetThumbstickMemberScore(string memberName)
        {
            bool hasThumb = memberName.Contains("thumb");
            bool hasStick = memberName.Contains("stick");
            bool hasAxis = memberName.Contains("axis");

            if (hasThumb && hasStick && hasAxis)
                return 100;

            if (hasThumb && hasStick)
                return 90;

            if (memberName.Contains("primary2daxis"))
                return 80;

            if (memberName.Contains("primary2d"))
                return 70;

            return -1;
        }

        /// <summary>
        /// Stores the target feet height with the current feet X and Z and the time. With no feet
        /// transform nothing is written, so hasStableGroundFeetY is only set together with a
        /// recorded position.
        /// </summary>
        private void RecordStableGround(float targetFeetY)
        {
            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null)
                return;

            lastStableGroundFeetY = targetFeetY;
            lastStableGroundTime = Time.time;
            lastStableGroundPosition = new Vector3(
                feetTransform.position.x,
                targetFeetY,
                feetTransform.position.z
            );
            hasStableGroundFeetY = true;
        }

        /// <summary>
        /// Records stable ground for wall transfer only when transfer is enabled but not active,
        /// the feet move vertically no faster than 0.35, the surface found is walkable (normal.y at
        /// or above minimumGroundNormalY), and the feet already sit close to the support height.
        /// </summary>
        private void TrackStableGroundForWallTransfer()
        {
            if (!wallTransferEnabled || wallTransferActive || Player.PhysicsRig == null)
                return;

            if (Mathf.Abs(GetFeetVerticalVelocity()) > 0.35f)
                return;

            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null)
                return;

            Vector3 point;
            Vector3 normal;
            if (!FindWallTransferGround(feetTransform.position, out point, out normal))
                return;
            if (normal.y < minimumGroundNormalY)
                return;

            // The target feet height is the hit point plus foot support distance plus clearance,
            // the same formula used throughout this file.
            float targetFeetY = point.y + footSupportDistance + groundClearance;
            // The tolerance scales with body height. For example, a headToFeetDistance of 1.7
            // gives max(0.153, 0.13) = 0.153.
            float requiredHeightMatch = Mathf.Max(headToFeetDistance * 0.09f, 0.13f);
            if (Mathf.Abs(feetTransform.position.y - targetFeetY) <= requiredHeightMatch)
                RecordStableGround(targetFeetY);
        }

        /// <summary>
        /// Casts a grid of SquareMapSideCount by SquareMapSideCount downward sphere casts centered
        /// on the feet and turned to face the heading. Each cell keeps a smoothed point, a normal
        /// and a timestamp, and cells that go without a valid hit expire after
        /// squareGroundMapStaleTime. squareMapReady is set even when no cast hit anything.
        /// </summary>
        private void UpdateSquareGroundMap(Vector3 feetPosition)
        {
            if (!squareGroundMapEnabled || !groundDetectorEnabled || !groundMaskReady || calculatedGroundMask == 0)
                return;

            // The map size is clamped to 0.75–5 m. Spacing needs a side count above one. For
            // example, a size of 2 with 5 cells per side places cells 0.5 m apart, from -1 to +1
            // around the feet.
            float halfSize = Mathf.Clamp(squareGroundMapSize, 0.75f, 5f) * 0.5f;
            float spacing = (halfSize * 2f) / (SquareMapSideCount - 1);
            // Casts start above the feet and reach well below them. For example, with
            // headToFeetDistance 1.7 they start 1.445 m up and travel 1.445 + 4.25 = 5.695 m, so
            // they cover about 4.25 m below the feet, plus the sphere radius.
            float rayStart = Mathf.Max(headToFeetDistance * 0.85f, 1f);
            float rayDistance = rayStart + Mathf.Max(headToFeetDistance * 2.5f, 3f);
            float rayRadius = Mathf.Clamp(probeRadius * 1.8f, 0.025f, 0.09f);
            // The grid faces the move direction when its squared speed is above 0.05 (about 0.22
            // m/s), and otherwise faces the look direction. Cell indices are relative to the feet
            // and the heading, so a cell's previous sample was taken wherever that index pointed
            // on the last call.
            Vector3 forward = currentMoveVelocity.sqrMagnitude > 0.05f
                ? currentMoveVelocity.normalized
                : GetPlanarLookDirection();
            // Cross(up, forward) points to the right of forward in Unity's left-handed axes, so x
            // = 0 is the left edge of the grid.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;

            for (int z = 0; z < SquareMapSideCount; z++)
            {
                for (int x = 0; x < SquareMapSideCount; x++)
                {
                    // Row-major indexing: z runs along forward, x runs along side.
                    int index = z * SquareMapSideCount + x;
                    float sideOffset = -halfSize + x * spacing;
                    float forwardOffset = -halfSize + z * spacing;
                    Vector3 sampleOrigin = feetPosition + side * sideOffset + forward * forwardOffset
                        + Vector3.up * rayStart;

                    // A hit counts only if it has a collider and its normal is at least as steep
                    // upward as minimumGroundDetectorNormalY. Hits on the player's own physics rig
                    // are rejected just below.
                    if (Physics.SphereCast(
                        sampleOrigin,
                        rayRadius,
                        Vector3.down,
                        out RaycastHit hit,
                        rayDistance,
                        calculatedGroundMask,
                        QueryTriggerInteraction.Ignore
                    ) && hit.collider != null && hit.normal.y >= minimumGroundDetectorNormalY)
                    {
                        if (Player.PhysicsRig == null || !hit.collider.transform.IsChildOf(Player.PhysicsRig.transform))
                        {
                            Vector3 point = hit.point;
                            // A cell's first sample is stored raw. Later samples are blended with
                            // the cell's previous height.
                            if (squareMapHasSample[index])
                            {
                            float previousY = squareMapPoints[index].y;
                            float heightDifference = Mathf.Abs(point.y - previousY);
                            // Jumps larger than 0.12 m blend 78% toward the new height at
                            // once. Smaller changes use per-step exponential smoothing, so a real
                            // ledge shows up quickly while noise is damped.
                            float sampleBlend = heightDifference > 0.12f
                                ? 0.78f
                                : 1f - Mathf.Exp(-squareGroundMapSmoothing * Time.fixedDeltaTime);
                            point.y = Mathf.Lerp(
                                previousY,
                                point.y,
                                sampleBlend
                            );
                            }

                            squareMapPoints[index] = point;
                            squareMapNormals[index] = hit.normal;
                            squareMapHasSample[index] = true;
                            squareMapSampleTimes[index] = Time.time;
                            // Skips the stale check below, because this cell was just refreshed.
                            continue;
                        }
                    }

                    // A cell that missed this call keeps its old sample until the sample is older
                    // than squareGroundMapStaleTime, so a brief miss still offers support.
                    if (squareMapHasSample[index]
                        && Time.time - squareMapSampleTimes[index] > squareGroundMapStaleTime)
                    {
                        squareMapHasSample[index] = false;
                    }
                }
            }

            squareMapReady = true;
        }

        /// <summary>
        /// Scans the fresh cells for the best support under the feet. A cell must lie within
        /// max(2.5 × footSupportRadius, 0.3) m horizontally, have a walkable normal, and give a
        /// support height within max(0.7 × headToFeetDistance, 0.75) of the feet. The returned
        /// point sits at the feet's X and Z on the winning cell's fitted plane.
        /// </summary>
        private bool TryGetSquareGroundMapSupport(
            Vector3 feetPosition,
            Vector3 forwardDirection,
            out Vector3 point,
            out Vector3 normal
        )
        {
            point = Vector3.zero;
            normal = Vector3.up;
            if (!squareMapReady || !squareGroundMapEnabled || !groundDetectorEnabled)
                return false;

            // Lowest score wins. For example, a cell 0.2 m away with a 0.1 m height gap scores
            // 0.22, and beats a cell 0.25 m away with a 0.05 m gap, which scores 0.26.
            float bestScore = float.MaxValue;
            bool found = false;
            for (int i = 0; i < squareMapHasSample.Length; i++)
            {
                if (!squareMapHasSample[i])
                    continue;
                if (Time.time - squareMapSampleTimes[i] > squareGroundMapStaleTime)
                    continue;

                Vector3 candidatePoint = squareMapPoints[i];
                Vector3 planarOffset = new Vector3(
                    feetPosition.x - candidatePoint.x,
                    0f,
                    feetPosition.z - candidatePoint.z
                );
                float planarDistance = planarOffset.magnitude;
                float maximumPlanarDistance = Mathf.Max(footSupportRadius * 2.5f, 0.3f);
                if (planarDistance > maximumPlanarDistance)
                    continue;

                Vector3 candidateNormal = squareMapNormals[i];
                if (candidateNormal.y < minimumGroundDetectorNormalY)
                    continue;

                // Evaluate the fitted contact plane at the actual feet position.  This lets the
                // map report a slightly higher or lower surface beneath the same feet XZ, rather
                // than forcing all nearby surfaces onto one averaged point or flat plane.
                float fittedPointY = candidatePoint.y
                    - (candidateNormal.x * planarOffset.x + candidateNormal.z * planarOffset.z)
                    / Mathf.Max(candidateNormal.y, 0.01f);
                // Example of the plane fit above: a candidate at y = 1 with normal (0.1, 0.995,
                // 0), where the feet lie 0.5 m further along +x, gives planarOffset.x = 0.5 and a
                // fitted height of 1 - 0.05 / 0.995 ≈ 0.95. Dividing by at least 0.01 keeps
                // near-vertical normals finite.
                float requiredFeetY = fittedPointY + footSupportDistance + groundClearance;
                float supportHeightDifference = requiredFeetY - feetPosition.y;
                float maximumSupportHeightDifference = Mathf.Max(headToFeetDistance * 0.7f, 0.75f);
                if (Mathf.Abs(supportHeightDifference) > maximumSupportHeightDifference)
                    continue;

                float score = planarDistance + Mathf.Abs(supportHeightDifference) * 0.2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    point = new Vector3(feetPosition.x, fittedPointY, feetPosition.z);
                    normal = candidateNormal;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Runs one step of ground support. It finds ground, falls back to the square map, holds
        /// through short misses, and confirms height changes before following them. It then smooths
        /// the target and either corrects upward, rides down, caps the fall or does nothing. When
        /// applyVerticalCorrection is false it only updates customGrounded and stable ground.
        /// </summary>
        private void RunGroundDetector(bool applyVerticalCorrection = true)
        {
            // Disabled or not ready: the correction speed state is reset and the player is not
            // grounded. The smoothed ground and support selection are left as they are.
            if (!noclipEnabled || !groundDetectorEnabled || !groundMaskReady || calculatedGroundMask == 0)
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                customGrounded = false;
                return;
            }

            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null)
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                customGrounded = false;
                return;
            }

            float headToGroundDistance = Mathf.Max(headToFeetDistance, 0.15f);
            float feetVerticalVelocity = GetFeetVerticalVelocity();
            bool planarMoving = GetGroundPlanarMotion(out Vector3 planarVelocity) >= 0.18f;
            // Skips all correction while jump protection runs, while a jump is still rising, or
            // while the feet rise faster than 0.2 without a jump, so no correction acts against
            // upward motion.
            if (Time.time < jumpProtectionUntil
                || (jumpActive && feetVerticalVelocity > -0.05f)
                || (!jumpActive && feetVerticalVelocity > 0.2f))
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                customGrounded = false;
                return;
            }

            // A jump ends here, on the first call where the feet fall at 0.05 or faster.
            if (jumpActive && feetVerticalVelocity <= -0.05f)
            {
                jumpActive = false;
            }

            Vector3 rayForward = currentMoveVelocity.sqrMagnitude > 0.05f
                ? currentMoveVelocity.normalized
                : GetPlanarLookDirection();

            bool hasGround = FindGroundAtPosition(feetTransform.position, rayForward, out Vector3 groundPoint, out Vector3 groundNormal, out Collider directGroundCollider);

            // The probe straight under the feet takes over only when the feet already rest at its
            // support height (within max(0.035 × headToGroundDistance, 0.065)) and its surface is
            // almost flat. It replaces the main hit only when there was no main hit or the main
            // hit is on ground with normal.y of 0.88 or more. Normals at or above 0.995 snap to
            // exactly up, which passes the 0.9995 flat checks later on.
            float directSupportHeightTolerance = Mathf.Max(headToGroundDistance * 0.035f, 0.065f);
            if (FindGroundDirectlyUnderFeet(
                    feetTransform.position,
                    out Vector3 directSupportPoint,
                    out Vector3 directSupportNormal,
                    out Collider directSupportCollider
                )
                && Mathf.Abs(feetTransform.position.y - (directSupportPoint.y + footSupportDistance + groundClearance))
                    <= directSupportHeightTolerance
                && directSupportNormal.y >= 0.97f
            )
            {
                bool elevatesDetectedGround = hasGround && groundNormal.y >= 0.88f;
                if (!hasGround || elevatesDetectedGround)
                {
                    groundPoint = directSupportPoint;
                    groundNormal = directSupportNormal.y >= 0.995f
                        ? Vector3.up
                        : directSupportNormal;
                    directGroundCollider = directSupportCollider;
                    hasGround = true;
                }
            }

            bool groundSwitched = false;
            bool groundElevated = false;
            float pendingJumpPlatformHeight = 0f;
            float pendingJumpPlatformTolerance = 0f;
            // With Map Always On the map is also sampled in steps where the probes hit, so its
            // smoothed samples are current when a miss comes; a miss samples it below.
            if (hasGround && squareGroundMapEnabled && squareGroundMapAlwaysOn)
                UpdateSquareGroundMap(feetTransform.position);
            // The map knows no colliders, so the collider is cleared. That turns off the
            // same-collider and different-collider tests below for map-based support.
            if (!hasGround && squareGroundMapEnabled)
            {
                UpdateSquareGroundMap(feetTransform.position);
                hasGround = TryGetSquareGroundMapSupport(
                    feetTransform.position,
                    rayForward,
                    out groundPoint,
                    out groundNormal
                );
                directGroundCollider = null;
            }

            // No ground from any source. groundNoHitSince uses -1 to mean "currently hitting" and
            // is stamped on the first missed call.
            if (!hasGround)
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                if (groundNoHitSince < 0f)
                    groundNoHitSince = Time.time;

                float noHitDuration = Time.time - groundNoHitSince;
                // The grace is 0.28 s when moving, not falling faster than 1.25, and still near
                // the last smoothed ground (within max(0.18 × headToGroundDistance, 0.22)).
                // Otherwise it is 0.16 s.
                float missingGroundGrace = planarMoving
                    && feetVerticalVelocity >= -1.25f
                    && hasSmoothedGround
                    && Mathf.Abs(
                        feetTransform.position.y - (smoothedGroundPoint.y + footSupportDistance + groundClearance)
                    ) <= Mathf.Max(headToGroundDistance * 0.18f, 0.22f)
                        ? 0.28f
                        : 0.16f;

                // During the grace period all support state is kept. Grounded is judged against
                // the held smoothed ground, in a band from 0.07 below to 0.055 above. With no
                // smoothed ground, customGrounded keeps its previous value.
                if (noHitDuration <= missingGroundGrace)
                {
                    if (hasSmoothedGround)
                    {
                        float heldGroundFeetY = smoothedGroundPoint.y + footSupportDistance + groundClearance;
                        float heldGroundDelta = feetTransform.position.y - heldGroundFeetY;
                        customGrounded = heldGroundDelta >= -0.07f && heldGroundDelta <= 0.055f;
                    }
                    return;
                }

                // After the grace period the support history is cleared, so the next hit is
                // accepted fresh with nothing to compare against.
                customGrounded = false;
                hasSmoothedGround = false;
                groundHasPendingSupport = false;
                groundPendingSupportFrames = 0;
                groundSelectedSupportCollider = null;
                groundHasSelectedSupport = false;
                return;
            }
            groundNoHitSince = -1f;
            groundMissUntil = Time.time + 0.1f;

            // The vertical gap between this hit and the current smoothed ground. It is 0 when
            // there is no history, which makes groundStateChanged false on the first hit.
            float detectedGroundChange = hasSmoothedGround
                ? Mathf.Abs(groundPoint.y - smoothedGroundPoint.y)
                : 0f;
            // The freefall shortcut needs a fall faster than 1.25 and new ground lower by more
            // than max(0.16 × headToGroundDistance, 0.22). For example, with headToGroundDistance
            // 1.7 that is more than 0.272 m lower. The change is then zeroed, so the checks below
            // treat the new ground as continuous.
            if (hasSmoothedGround
                && feetVerticalVelocity < -1.25f
                && groundPoint.y < smoothedGroundPoint.y
                    - Mathf.Max(headToGroundDistance * 0.16f, 0.22f))
            {
                // A sustained drop is real freefall into a lower area, not a side-edge sample.
                // Accept the lower ground immediately so the player lands instead of hovering.
                smoothedGroundPoint = groundPoint;
                smoothedGroundNormal = groundNormal.normalized;
                groundHasPendingSupport = false;
                groundPendingSupportFrames = 0;
                if (directGroundCollider != null)
                    groundSelectedSupportCollider = directGroundCollider;
                groundSelectedSupportY = groundPoint.y;
                groundHasSelectedSupport = true;
                detectedGroundChange = 0f;
            }

            // How far the support may move and still count as continuous grows with the slope's
            // vertical rate. For example, a rate of 2 with dt 0.02 gives 0.1 + 0.08 = 0.18. A rate
            // of 0 gives 0.08, which the clamp raises to 0.16.
            float groundSlopeVerticalRate = GetGroundSlopeVerticalRate(groundNormal);
            float supportChangeLimit = Mathf.Clamp(
                Mathf.Abs(groundSlopeVerticalRate) * Time.fixedDeltaTime * 2.5f + 0.08f,
                0.16f,
                0.65f
            );
            bool sameDirectSupportCollider = directGroundCollider != null
                && groundSelectedSupportCollider != null
                && directGroundCollider == groundSelectedSupportCollider;
            // The dot product of the old and new normals. It is 1 when there is no history, so a
            // first hit counts as fully aligned.
            float observedNormalAlignment = hasSmoothedGround
                ? Vector3.Dot(smoothedGroundNormal.normalized, groundNormal.normalized)
                : 1f;
            bool surfaceNormalShifted = hasSmoothedGround
                && smoothedGroundNormal.y < 0.985f
                && observedNormalAlignment >= 0.88f;
            bool normalAlignmentAllowsHold = sameDirectSupportCollider
                ? observedNormalAlignment >= 0.82f
                : observedNormalAlignment >= 0.88f;
            // Slope hold applies while moving over tilted ground that changes height at more than
            // 0.05. The new normal must stay aligned with the held one: 0.82 is enough on the same
            // collider, otherwise 0.88.
            bool allowsMovingSlopeHold = planarMoving
                && (groundNormal.y < 0.995f || surfaceNormalShifted)
                && Mathf.Abs(groundSlopeVerticalRate) > 0.05f
                && normalAlignmentAllowsHold;
            // Because && binds tighter than ||, the third case is the pair (alignment ≥ 0.9 and
            // change ≤ max(2 × limit, 0.85)).
            bool shortContinuationStep = detectedGroundChange <= supportChangeLimit
                || (sameDirectSupportCollider && detectedGroundChange <= Mathf.Max(headToGroundDistance * 0.55f, 0.75f))
                || observedNormalAlignment >= 0.9f
                    && detectedGroundChange <= Mathf.Max(supportChangeLimit * 2f, 0.85f);
            bool planarSlopeGrounding = allowsMovingSlopeHold && shortContinuationStep;
            // A candidate already pending, together with more than 0.075 of change, lets the
            // height continue. The signed gap is saved (negative means lower) for the ride-down
            // speed later on.
            bool heightIsPending = groundHasPendingSupport && detectedGroundChange > 0.075f;
            bool heightCanContinue = groundElevated || heightIsPending;
            if (!groundElevated && heightIsPending)
            {
                pendingJumpPlatformHeight = groundPoint.y - smoothedGroundPoint.y;
                pendingJumpPlatformTolerance = Mathf.Max(footSupportRadius * 1.6f, 0.12f);
            }

            // A normal surface step needs a larger dead zone than flat-ground sensor noise. The
            // larger value remains smooth on flat floors while rejecting tiny errors on stairs.
            float maximumStateChange = heightCanContinue
                ? 0.035f
                : (groundNormal.y >= 0.9995f ? 0.025f : 0.075f);
            // A change counts only with a history, above the dead zone and outside slope hold. It
            // also needs either a height that can continue, near-flat ground, or a direct collider
            // different from the selected one.
            bool groundStateChanged = hasSmoothedGround
                && detectedGroundChange > maximumStateChange
                && !planarSlopeGrounding
                && (heightCanContinue
                    || groundNormal.y >= 0.88f
                    || (directGroundCollider != null
                        && groundSelectedSupportCollider != null
                        && directGroundCollider != groundSelectedSupportCollider));

            // A pending candidate that is still changing is accepted immediately. groundSwitched
            // then releases SmoothGround's hold and allows the platform ride-down below.
            if (groundStateChanged && heightCanContinue)
            {
                groundHasPendingSupport = false;
                groundPendingSupportFrames = 0;
                if (directGroundCollider != null)
                    groundSelectedSupportCollider = directGroundCollider;
                groundSelectedSupportY = groundPoint.y;
                groundHasSelectedSupport = true;
                groundSwitched = true;
            }
            else if (groundStateChanged)
            {
                // Confirm a different object for a few fixed frames before changing the target.
                // The required height gap scales from tiny flat-sensor noise up to full surface
                // separation, preventing sudden steps while still avoiding endless hovering.
                float requiredPendingChange = groundNormal.y >= 0.9995f
                    ? Mathf.Max(0.03f, footSupportRadius * 0.2f)
                    : Mathf.Max(0.075f, footSupportRadius * 0.55f);
                // Counting restarts when the candidate's height moves more than the required
                // amount. Example: on flat ground 2 calls at about the same height are needed. The
                // first call holds the old support, and the second call accepts the new one.
                if (!groundHasPendingSupport
                    || Mathf.Abs(groundPendingSupportY - groundPoint.y) > requiredPendingChange)
                {
                    groundPendingSupportY = groundPoint.y;
                    groundPendingSupportFrames = 1;
                    groundHasPendingSupport = true;
                }
                else
                {
                    groundPendingSupportFrames++;
                }

                int requiredPendingFrames = groundNormal.y >= 0.9995f ? 2 : 3;
                if (groundPendingSupportFrames < requiredPendingFrames)
                {
                    // Hold the last converged support until the candidate becomes stable.
                    groundPoint = smoothedGroundPoint;
                    groundNormal = smoothedGroundNormal;
                    groundElevated = false;
                }
                else
                {
                    groundHasPendingSupport = false;
                    groundPendingSupportFrames = 0;
                    if (directGroundCollider != null)
                        groundSelectedSupportCollider = directGroundCollider;
                    groundSelectedSupportY = groundPoint.y;
                    groundHasSelectedSupport = true;
                }
            }
            else
            {
                // No meaningful change: any pending candidate is dropped, and the selection
                // follows the current hit.
                groundHasPendingSupport = false;
                groundPendingSupportFrames = 0;
                if (directGroundCollider != null)
                    groundSelectedSupportCollider = directGroundCollider;
                groundSelectedSupportY = groundPoint.y;
                groundHasSelectedSupport = true;
            }

            bool releaseActiveGroundHold = groundElevated || groundSwitched;
            // The target below is read from smoothedGroundPoint after SmoothGround has been given
            // this call's point, normal and release flag.
            SmoothGround(groundPoint, groundNormal, releaseActiveGroundHold);

            float targetFeetY = smoothedGroundPoint.y + footSupportDistance + groundClearance;
            // Positive means the feet are above their target, negative means below.
            float currentGroundDelta = feetTransform.position.y - targetFeetY;
            float groundCorrectionTolerance = Mathf.Max(headToGroundDistance * 0.016f, 0.02f);
            // Still means stick length of 0.14 or less and planar motion under 0.18. Stillness
            // tightens contact tolerance and slows upward correction.
            bool planarFlatStability = thumbstickInput.magnitude <= 0.14f
                && GetGroundPlanarMotion(out Vector3 currentPlanarMotion) < 0.18f;

            // A held flat-ground state gets a little more upward tolerance. The controller still
            // jumps upward when it gains contact, but it will not hammer tiny correction changes
            // every physics update while standing on a stabilized floor.
            float upwardCorrectionTolerance = customGrounded && planarFlatStability
                ? Mathf.Max(groundCorrectionTolerance, 0.045f)
                : groundCorrectionTolerance;
            // In the held, still state the grounded band reaches 0.105 below the target instead of
            // 0.07.
            float downwardCorrectionTolerance = customGrounded && planarFlatStability ? -0.105f : -0.07f;
            float surfaceContactTolerance = planarFlatStability
                ? 0.002f
                : Mathf.Max(headToGroundDistance * 0.008f, 0.012f);

            float airborneDropGrace = Mathf.Max(headToGroundDistance * 0.36f, 0.4f);
            float downwardVelocity = Mathf.Max(0f, -feetVerticalVelocity);
            // v² / 36 is the distance needed to stop from speed v at 18 m/s² of deceleration. For
            // example, at 3 m/s it is 0.25, plus max(2 × 0.0272, 0.06) = 0.06 when
            // headToGroundDistance is 1.7, giving 0.31.
            float rawGroundTakeoffGrace = downwardVelocity * downwardVelocity / 36f
                + Mathf.Max(groundCorrectionTolerance * 2f, 0.06f);
            // Stable ground is recorded whenever the feet are within max(0.055 ×
            // headToGroundDistance, 0.085) of the target, which is 0.0935 for 1.7. This happens
            // even when no correction is applied.
            if (Mathf.Abs(currentGroundDelta) <= Mathf.Max(
                    headToGroundDistance * 0.055f,
                    0.085f
                ))
            {
                RecordStableGround(targetFeetY);
            }

            // Evaluation only: grounded is judged, and the rig is not moved.
            if (!applyVerticalCorrection)
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                customGrounded = currentGroundDelta >= downwardCorrectionTolerance
                    && currentGroundDelta <= upwardCorrectionTolerance;
                return;
            }

            // Feet above the band: either ride down toward lower continuing ground, or treat the
            // player as airborne and cap the fall speed.
            if (currentGroundDelta > upwardCorrectionTolerance)
            {
                // Riding down needs steady walking (no jump, vertical speed from -0.75 to 0.25).
                // It also needs either a descending slope hold, or a switch onto a pending
                // platform that is lower by more than 0.05.
                bool hasContinuousPlatformContinuation = planarMoving
                    && !jumpActive
                    && Time.time >= jumpProtectionUntil
                    && feetVerticalVelocity >= -0.75f
                    && feetVerticalVelocity <= 0.25f
                    && (
                        planarSlopeGrounding && groundSlopeVerticalRate < -0.05f
                        || (releaseActiveGroundHold && pendingJumpPlatformHeight < -0.05f)
                    );
                // Riding starts only when the feet are at most max(0.24 × headToGroundDistance,
                // 0.32) above the target, which is 0.408 for 1.7. Larger gaps fall through to the
                // airborne branch.
                bool reachedPlatformContinuationMidpoint = currentGroundDelta
                    <= Mathf.Max(
                        headToGroundDistance * 0.24f,
                        0.32f
                    );

                if (hasContinuousPlatformContinuation && reachedPlatformContinuationMidpoint)
                {
                    float ridePlanarSpeed = GetGroundPlanarMotion(out Vector3 ridePlatformMotionDirection);
                    float rideDescentSpeed = 0f;
                    if (planarSlopeGrounding && groundSlopeVerticalRate < -0.05f)
                    {
                        rideDescentSpeed = Mathf.Clamp(-groundSlopeVerticalRate, 0.35f, 14f);
                    }
                    else if (releaseActiveGroundHold && pendingJumpPlatformHeight < -0.05f)
                    {
                        // Example: a platform 0.3 lower, a planar speed of 1.5 and a tolerance
                        // raised to 0.3 give 0.3 × 1.5 / 0.3 = 1.5, which is clamped to 0.45.
                        rideDescentSpeed = Mathf.Clamp(
                            Mathf.Abs(pendingJumpPlatformHeight) * ridePlanarSpeed
                                / Mathf.Max(pendingJumpPlatformTolerance, 0.3f),
                            0f,
                            0.45f
                        );
                    }

                    // The drop never goes past the target plus tolerance. For example, 0.45 × 0.02
                    // gives 0.009 per step when the remaining gap is larger.
                    float rideDropDistance = Mathf.Min(
                        rideDescentSpeed * Time.fixedDeltaTime,
                        Mathf.Max(currentGroundDelta - groundCorrectionTolerance, 0f)
                    );
                    if (rideDropDistance > 0.0001f)
                        ApplyRigDelta(Vector3.down * rideDropDistance);

                    float rawGroundDeltaAfterRide = currentGroundDelta - rideDropDistance;
                    // Grounded uses a wider upper bound here, max(upward tolerance, 2 ×
                    // tolerance), so a ride that is still finishing counts as contact.
                    customGrounded = rawGroundDeltaAfterRide >= downwardCorrectionTolerance
                        && rawGroundDeltaAfterRide <= Mathf.Max(
                            upwardCorrectionTolerance,
                            groundCorrectionTolerance * 2f
                        );
                    if (customGrounded)
                    {
                        float riddenGroundFeetY = smoothedGroundPoint.y
                            + footSupportDistance
                            + groundClearance;
                        RecordStableGround(riddenGroundFeetY);
                    }

                    // Downward velocity above 0.03 goes to StopGroundDetectorDownwardVelocity, as
                    // on the other supported exits.
                    if (feetVerticalVelocity < -0.03f)
                        StopGroundDetectorDownwardVelocity();
                    return;
                }

                customGrounded = false;

                // Only within reach of the ground (the larger of the drop grace and the stopping
                // distance) is the fall capped. A higher fall is left untouched.
                if (feetVerticalVelocity < -0.05f && currentGroundDelta <= Mathf.Max(
                        airborneDropGrace,
                        rawGroundTakeoffGrace
                    ))
                {
                    float controlledDownwardDelta = Mathf.Max(
                        currentGroundDelta - groundCorrectionTolerance * 1.5f,
                        0f
                    );
                    // The inverse of the stopping-distance formula. For example, 0.25 m of room
                    // gives sqrt(9) = 3 m/s, so at 18 m/s² the rig can stop about 1.5 tolerances
                    // above the target.
                    float maximumFallSpeed = Mathf.Sqrt(36f * controlledDownwardDelta);
                    LimitDownwardVelocity(maximumFallSpeed);
                }
                return;
            }

            customGrounded = currentGroundDelta >= downwardCorrectionTolerance
                && currentGroundDelta <= upwardCorrectionTolerance;

            // Tiny upward differences are treated as sensor noise. This prevents small jitter
            // from becoming visible bobbing while still allowing theater rows/risers to step up.
            if (currentGroundDelta >= -surfaceContactTolerance)
            {
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;

                // Climbing a slope while slightly below the target (when not still): lift by the
                // smaller of the gap plus 0.002 and 1.15 × rate × dt + 0.001. For example, with
                // rate 1, dt 0.02 and a 0.01 gap, the lift is min(0.012, 0.024) = 0.012.
                if (!planarFlatStability
                    && planarSlopeGrounding
                    && groundSlopeVerticalRate > 0.05f
                    && currentGroundDelta < -0.001f)
                {
                    float slopeSpeedContinuation = groundSlopeVerticalRate * Time.fixedDeltaTime;
                    float maximumContinuationRise = Mathf.Min(
                        Mathf.Max(-currentGroundDelta + 0.002f, 0f),
                        slopeSpeedContinuation * 1.15f + 0.001f
                    );
                    if (maximumContinuationRise > 0.0001f)
                    {
                        ApplyRigDelta(Vector3.up * maximumContinuationRise);
                        currentGroundDelta += maximumContinuationRise;
                    }
                }

                if (feetVerticalVelocity < -0.03f)
                    StopGroundDetectorDownwardVelocity();
                return;
            }

            // Feet below the contact tolerance get an upward correction. When still, it is 30% of
            // the gap, capped at 0.0025 per step. For example, a 0.05 gap gives 0.015, which is
            // cut to 2.5 mm. When moving, the cap is 0.018 and the gain is 0.55–0.9. The cap is
            // also limited by correctionSpeed × dt.
            float rawGroundCorrection = -currentGroundDelta;
            float targetCorrectionTolerance = planarFlatStability
                ? 0.0025f
                : 0.018f;
            float maximumCorrectionDistance = Mathf.Min(
                correctionSpeed * Time.fixedDeltaTime,
                targetCorrectionTolerance
            );
            float observedGroundCorrection = planarFlatStability
                ? rawGroundCorrection * 0.3f
                : rawGroundCorrection * Mathf.Clamp(groundRecoveryGain, 0.55f, 0.9f);
            // Uphill slope hold: the correction keeps pace with the slope's rise plus a small
            // lead. For example, with rate 1 and dt 0.02, it is 0.02 + min(0.3 × gap, 0.007).
            if (!planarFlatStability && planarSlopeGrounding && groundSlopeVerticalRate > 0.05f)
            {
                float slopeFloorSpeed = groundSlopeVerticalRate * Time.fixedDeltaTime;
                float slopeLeadCorrection = Mathf.Min(
                    rawGroundCorrection * 0.3f,
                    Mathf.Max(slopeFloorSpeed * 0.35f, 0.003f)
                );
                maximumCorrectionDistance = Mathf.Max(
                    maximumCorrectionDistance,
                    slopeFloorSpeed + slopeLeadCorrection
                );
                observedGroundCorrection = slopeFloorSpeed + slopeLeadCorrection;
            }
            observedGroundCorrection = Mathf.Min(observedGroundCorrection, maximumCorrectionDistance);

            // SmoothDamp is used only for small gaps (up to 0.055) on near-flat ground while
            // moving, with no slope hold and no released hold.
            bool useSmoothedCorrection = !planarFlatStability
                && !planarSlopeGrounding
                && !releaseActiveGroundHold
                && groundNormal.y >= 0.97f
                && rawGroundCorrection <= 0.055f;

            if (useSmoothedCorrection && observedGroundCorrection > 0.00001f)
            {
                // SmoothDamp derives speed from this request, removing constant-acceleration
                // lag without adding a separate overlap or launching from a held threshold.
                float fixedDeltaTime = Mathf.Max(Time.fixedDeltaTime, 0.001f);
                // The minimum fixed dt of 0.001 keeps this division finite. SmoothDamp uses a
                // 0.045 s smooth time and a top speed of 36. The amount applied is then limited to
                // the raw gap so it cannot overshoot.
                float requestedCorrectionSpeed = observedGroundCorrection / fixedDeltaTime;
                groundAppliedCorrectionSpeed = Mathf.SmoothDamp(
                    groundAppliedCorrectionSpeed,
                    requestedCorrectionSpeed,
                    ref groundAppliedCorrectionSpeedVelocity,
                    0.045f,
                    36f,
                    fixedDeltaTime
                );
                observedGroundCorrection = Mathf.Min(
                    groundAppliedCorrectionSpeed * fixedDeltaTime,
                    rawGroundCorrection
                );
            }
            else
            {
                // Resetting here makes the next smoothed correction start from rest.
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
            }

            if (observedGroundCorrection > 0.00001f)
                ApplyRigDelta(Vector3.up * observedGroundCorrection);

            // Downward velocity is stopped after a correction unless the player is still and
            // falling no faster than 0.02.
            if (!planarFlatStability || feetVerticalVelocity < -0.02f)
                StopGroundDetectorDownwardVelocity();
        }

        /// <summary>
        /// Passes the feet rigidbody's current vertical velocity, as a purely vertical vector, to
        /// AdjustRigCommonVelocity. Speeds of 0.0001 or less skip the call. Errors are logged, not
        /// thrown.
        /// </summary>
        private void NeutralizeAirWalkVerticalPhysics()
        {
            if (Player.PhysicsRig == null)
                return;

            try
            {
                Rigidbody feetRigidbody = GetFeetRigidbody();
                if (feetRigidbody == null)
                    return;

                float verticalVelocity = feetRigidbody.velocity.y;
                if (Mathf.Abs(verticalVelocity) <= 0.0001f)
                    return;

                AdjustRigCommonVelocity(new Vector3(0f, verticalVelocity, 0f));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Air Walk vertical hold error: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether momentum logic should treat the player as touching ground. Without a
        /// feet transform or ground mask it falls back to customGrounded. An established contact
        /// during steady walking is kept without probing. Rising feet are rejected. Otherwise one
        /// main probe must find ground within max(0.11 × headToFeetDistance, 0.14) of the feet.
        /// </summary>
        private bool IsNoClipGroundContactForMomentum()
        {
            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null || !groundMaskReady || calculatedGroundMask == 0)
                return customGrounded;

            float feetVerticalVelocity = GetFeetVerticalVelocity();
            if (groundDetectorEnabled
                && customGrounded
                && !jumpActive
                && Time.time >= jumpProtectionUntil
                && feetVerticalVelocity >= -0.75f
                && feetVerticalVelocity <= 0.25f)
            {
                // This pose-driven mode can invalidate the spherecast support height while
                // moving around the verified platform edge.  Preserve the established contact
                // as long as the body is operating inside the iterative support limits.
                return true;
            }

            if (feetVerticalVelocity > 0.18f
                || (jumpActive && feetVerticalVelocity > -0.05f))
                return false;

            // The move-direction threshold here is 0.01 squared speed, lower than the 0.05 used by
            // the detector and the map.
            Vector3 rayForward = currentMoveVelocity.sqrMagnitude > 0.01f
                ? currentMoveVelocity.normalized
                : GetPlanarLookDirection();

            if (!FindGroundAtPosition(
                    feetTransform.position,
                    rayForward,
                    out Vector3 groundPoint,
                    out Vector3 groundNormal
                ))
            {
                return false;
            }

            float targetFeetY = groundPoint.y + footSupportDistance + groundClearance;
            float maximumSupportDistance = Mathf.Max(headToFeetDistance * 0.11f, 0.14f);
            return Mathf.Abs(feetTransform.position.y - targetFeetY) <= maximumSupportDistance
                && feetVerticalVelocity <= 0.25f;
        }

        /// <summary>
        /// Casts downward rays at the center and at eight points around the feet. Each hit is
        /// fitted to its plane at the feet's X and Z. Per ray, the hit closest to the sole height
        /// is kept if it lies within AirWalkActualContactTolerance. The result is a weighted
        /// average in which the center counts 2.5 times. On failure, supportFeetY stays at the feet
        /// height.
        /// </summary>
        private bool TryGetAirWalkSupportHeight(Vector3 feetPosition, out float supportFeetY)
        {
            supportFeetY = feetPosition.y;
            if (!groundMaskReady || calculatedGroundMask == 0 || Player.PhysicsRig == null)
                return false;

            // Rays are measured from the sole, the feet minus footSupportDistance (never
            // negative). footSupportDistance is added back to each support height.
            Vector3 footOrigin = feetPosition - Vector3.up * Mathf.Max(footSupportDistance, 0f);
            Vector3 forward = GetPlanarLookDirection();
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            int sampleCount = 0;
            // The offsets are rewritten on each call into a reused array. The diagonals are
            // normalized, so all eight outer samples sit at the same radius. For example, a
            // footSupportRadius of 0.1 gives a spacing of max(0.055, 0.03) = 0.055.
            airWalkGroundContactOffsets[sampleCount++] = Vector3.zero;
            float auxiliaryProbeRadius = Mathf.Clamp(
                Mathf.Max(footSupportRadius * 0.55f, 0.03f),
                0.03f,
                0.085f
            );
            float auxiliaryForwardSpacing = auxiliaryProbeRadius;
            float auxiliarySideSpacing = auxiliaryProbeRadius;
            airWalkGroundContactOffsets[sampleCount++] = forward * auxiliaryForwardSpacing;
            airWalkGroundContactOffsets[sampleCount++] = -forward * auxiliaryForwardSpacing;
            airWalkGroundContactOffsets[sampleCount++] = right * auxiliarySideSpacing;
            airWalkGroundContactOffsets[sampleCount++] = -right * auxiliarySideSpacing;
            airWalkGroundContactOffsets[sampleCount++] =
                ((forward + right).normalized) * auxiliaryForwardSpacing;
            airWalkGroundContactOffsets[sampleCount++] =
                ((forward - right).normalized) * auxiliaryForwardSpacing;
            airWalkGroundContactOffsets[sampleCount++] =
                ((-forward + right).normalized) * auxiliaryForwardSpacing;
            airWalkGroundContactOffsets[sampleCount++] =
                ((-forward - right).normalized) * auxiliaryForwardSpacing;

            int contactCount = 0;
            bool centerContactFound = false;
            float accumulatedSupportY = 0f;
            float accumulationWeight = 0f;
            float nearestSupportDifference = float.MaxValue;
            float nearestSupportY = feetPosition.y;

            for (int sampleIndex = 0; sampleIndex < airWalkGroundContactOffsets.Length; sampleIndex++)
            {
                // Hits are written into a reused buffer, and any beyond its capacity are dropped.
                // RaycastNonAlloc does not sort hits, so the inner loop compares every hit by
                // height gap.
                int rayHitCount = Physics.RaycastNonAlloc(
                    footOrigin
                        + airWalkGroundContactOffsets[sampleIndex]
                        + Vector3.up * AirWalkContactRayStartHeight,
                    Vector3.down,
                    airWalkContactRayBuffer,
                    AirWalkContactRayLength,
                    calculatedGroundMask,
                    QueryTriggerInteraction.Ignore
                );

                if (rayHitCount <= 0)
                    continue;

                bool sampleHasSupport = false;
                float sampleBestHeightDifference = float.MaxValue;
                float sampleBestSupportY = feetPosition.y;
                for (int hitIndex = 0; hitIndex < rayHitCount; hitIndex++)
                {
                    RaycastHit hit = airWalkContactRayBuffer[hitIndex];
                    if (hit.collider == null)
                        continue;
                    if (Player.PhysicsRig != null && hit.collider.transform.IsChildOf(Player.PhysicsRig.transform))
                        continue;
                    if (hit.normal.y < minimumGroundDetectorNormalY)
                        continue;
                    float supportNormalY = Mathf.Max(hit.normal.y, minimumGroundDetectorNormalY);
                    float planarOffsetX = feetPosition.x - hit.point.x;
                    float planarOffsetZ = feetPosition.z - hit.point.z;
                    float surfaceHeightAtFeet = hit.point.y
                        - (hit.normal.x * planarOffsetX + hit.normal.z * planarOffsetZ) / supportNormalY;
                    float heightDifference = Mathf.Abs(footOrigin.y - surfaceHeightAtFeet);
                    if (heightDifference > AirWalkActualContactTolerance
                        || heightDifference >= sampleBestHeightDifference)
                    {
                        continue;
                    }

                    sampleHasSupport = true;
                    sampleBestHeightDifference = heightDifference;
                    sampleBestSupportY = surfaceHeightAtFeet + footSupportDistance;
                }

                if (!sampleHasSupport)
                    continue;

                contactCount++;
                if (sampleIndex == 0)
                    centerContactFound = true;

                // Example: the center at 1.00 (weight 2.5) and two side samples at 1.02 give (2.5
                // + 2.04) / 4.5 ≈ 1.009.
                float sampleWeight = sampleIndex == 0 ? 2.5f : 1f;
                accumulatedSupportY += sampleBestSupportY * sampleWeight;
                accumulationWeight += sampleWeight;
                if (sampleBestHeightDifference < nearestSupportDifference)
                {
                    nearestSupportDifference = sampleBestHeightDifference;
                    nearestSupportY = sampleBestSupportY;
                }
            }

            // A single off-center contact is not enough. Support needs the center ray or at least
            // two contacts.
            if (!centerContactFound && contactCount < 2)
                return false;

            supportFeetY = accumulationWeight > 0.0001f
                ? accumulatedSupportY / accumulationWeight
                : nearestSupportY;
            return nearestSupportDifference <= AirWalkActualContactTolerance;
        }

        /// <summary>
        /// Resets every air-walk guide field to zero, null or false. airWalkNoTargetSince goes to
        /// -1, the same value this file uses as an unset timestamp for groundNoHitSince.
        /// </summary>
        private void ClearAirWalkGuide()
        {
            airWalkGuideReturnPoint = Vector3.zero;
            airWalkGuideTargetPoint = Vector3.zero;
            airWalkGuideCollider = null;
            airWalkGuideReturnActive = false;
            airWalkGuideTargetFeetY = 0f;
            airWalkGuideInitialDistance = 0f;
            airWalkGuideProgress = 0f;
            airWalkGuideBlockedProgress = 0f;
            airWalkGuideLastPosition = Vector3.zero;
            airWalkGuideProgressInitialized = false;
            airWalkTargetVelocity = 0f;
            airWalkNoTargetSince = -1f;
        }
    }
}
