/*
 * Methods on the mod's player physics rig: a wall-pass teleport, a fixed-velocity jump, movement
 * presets, noclip toggle input, a capsule fit test, and helpers that disable or restore colliders.
 * ExecuteWallTransfer sphere-casts ahead at three heights and five yaw angles to pick a wall. It
 * then picks a target feet height from recent stable ground or live ground, and steps past the
 * wall looking for supported ground where CanPlayerFitAtPosition finds a clear capsule. When
 * noclip is off, TemporarilyDisablePlayerColliders records the rig and hand colliders it turns
 * off, and the finally block schedules RestoreTemporaryTransferColliders through
 * temporaryTransferRestorePending and temporaryTransferRestoreTime. A successful transfer resets
 * shared ground, jump and air-walk state so later movement code starts from the landing height.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        private void ExecuteWallTransfer()
        {
            // These early returns happen before the try block, so none of the finally cleanup runs
            // for them, and no colliders have been touched yet.
            if (!wallTransferEnabled || Player.PhysicsRig == null) return;
            if (Time.time < wallTransferCooldownUntil) return;

            // Captured once so the collider disable here and the restore scheduled in finally
            // follow the same branch, even if noclip is toggled while the transfer runs.
            bool wasNoClipEnabled = noclipEnabled;

            if (!wasNoClipEnabled)
            {
                CaptureControllerRigEnabledState(5f);
            }

            wallTransferActive = true;

            if (!wasNoClipEnabled)
            {
                // Only done when noclip was off. The finally block schedules the matching restore
                // under the same condition and only if a collider array was recorded.
                TemporarilyDisablePlayerColliders();
            }

            try
            {
                Transform feetTransform = GetFeetTransform();
                // Returning inside the try still runs finally, so the scheduled restore and the
                // flag resets happen on every exit from here on.
                if (feetTransform == null) return;

                ExpandWallTransferEnvelopeFromLiveHands(feetTransform.position);

                // The squared threshold 0.0001 is a stick magnitude of 0.01. Any real stick push
                // steers the transfer, otherwise the look direction is used.
                Vector3 transferDirection = thumbstickInput.sqrMagnitude > 0.0001f
                    ? GetPlanarMovementDirection()
                    : GetPlanarLookDirection();

                // The direction is flattened to the horizontal plane. If it collapses to near
                // zero, world forward is used so the later cross product and dot products stay
                // defined.
                transferDirection.y = 0f;
                if (transferDirection.sqrMagnitude < 0.0001f)
                {
                    transferDirection = Vector3.forward;
                }
                else
                {
                    transferDirection.Normalize();
                }

                RaycastHit chosenWallHit = new RaycastHit();
                bool foundWallHit = false;
                float bestWallScore = float.MaxValue;
                // Sphere-cast origins above the feet, each with a floor for short rigs. With
                // headToFeetDistance 1.8 they are 0.396, 0.774 and 1.188 m.
                float[] originHeights = new[]
                {
                    Mathf.Max(headToFeetDistance * 0.22f, 0.22f),
                    Mathf.Max(headToFeetDistance * 0.43f, 0.35f),
                    Mathf.Max(headToFeetDistance * 0.66f, 0.50f)
                };
                // Centre ray plus a fan of ±8° and ±16° around the transfer direction, so a wall
                // slightly off-axis can still be found.
                float[] yawOffsetsDegrees = new[] { 0f, -8f, 8f, -16f, 16f };
                // Horizontal unit vector perpendicular to the transfer direction, used to measure
                // how far a hit lies to the side of the path.
                Vector3 sideVec = Vector3.Cross(Vector3.up, transferDirection).normalized;

                for (int h = 0; h < originHeights.Length; h++)
                {
                    Vector3 sphereCastOrigin = feetTransform.position + Vector3.up * originHeights[h];

                    for (int y = 0; y < yawOffsetsDegrees.Length; y++)
                    {
                        Vector3 rayDir = Quaternion.AngleAxis(yawOffsetsDegrees[y], Vector3.up)
                            * transferDirection;

                        // Layer mask -1 tests every layer and triggers are ignored. The cast
                        // length is at least 0.5 m, even if wallDetectionDistance is set lower.
                        if (Physics.SphereCast(sphereCastOrigin, wallProbeRadius, rayDir, out RaycastHit hit,
                            Mathf.Max(wallDetectionDistance, 0.5f), -1,
                            QueryTriggerInteraction.Ignore))
                        {
                            if (hit.collider == null) continue;
                            // A normal with y above 0.65 is closer to a floor or gentle slope than
                            // a wall, so such hits are skipped.
                            if (hit.normal.y > 0.65f) continue;
                            if (!IsUsableWallHit(hit.collider)) continue;

                            Vector3 offset = hit.point - feetTransform.position;
                            float forwardDistance = Vector3.Dot(offset, transferDirection);
                            // Hits less than 5 cm ahead of the feet, or behind them, along the
                            // transfer direction are not walls to pass through.
                            if (forwardDistance <= 0.05f) continue;
                            float lateralDistance = Mathf.Abs(Vector3.Dot(offset, sideVec));
                            // Near 1 when the wall faces the player head-on. At 0.05 or below the
                            // surface is almost parallel to the path or faces away, and the hit is
                            // rejected.
                            float facing = Vector3.Dot(-hit.normal.normalized, transferDirection.normalized);
                            if (facing <= 0.05f) continue;

                            float faceMisalign = 1f - Mathf.Clamp01(facing);
                            // Lower is better, and sideways offset costs 1.5 times as much as
                            // distance. Example: forward 1.0, lateral 0.2, facing 0.9 gives 1.0 +
                            // 0.3 + 0.025 = 1.325.
                            float score = forwardDistance + lateralDistance * 1.5f
                                + faceMisalign * 0.25f;

                            if (score < bestWallScore)
                            {
                                bestWallScore = score;
                                chosenWallHit = hit;
                                foundWallHit = true;
                            }
                        }
                    }
                }

                if (!foundWallHit)
                {
                    MelonLogger.Msg(
                        "Wall Transfer: no usable wall detected within " +
                        wallDetectionDistance.ToString("0.0") +
                        "m.");
                    return;
                }

                // Default target height is the current feet height. It is kept only if neither the
                // ground branches nor the fallback below replaces it.
                float desiredFeetY = feetTransform.position.y;
                float currentVerticalVelocity = GetFeetVerticalVelocity();
                float timeSinceStableGround = Time.time - lastStableGroundTime;
                Vector3 horizontalDisplacementFromGround = feetTransform.position - lastStableGroundPosition;
                horizontalDisplacementFromGround.y = 0f;
                // Stable ground counts only if the player is still near where it was recorded.
                // With height 1.8 this is max(3.6, 3.5) = 3.6 m horizontally.
                float maximumStableGroundHorizontalDistance = Mathf.Max(headToFeetDistance * 2.0f, 3.5f);
                bool hasFreshStableGround =
                    hasStableGroundFeetY &&
                    timeSinceStableGround <= 5.0f &&
                    horizontalDisplacementFromGround.magnitude <= maximumStableGroundHorizontalDistance;
                // With height 1.8 this is max(0.288, 0.22) = 0.288 m. Feet farther than that from
                // the recorded ground height count as off the ground.
                float minimumUsefulStableLiftHeight = Mathf.Max(headToFeetDistance * 0.16f, 0.22f);
                bool beginningAscent =
                    Mathf.Abs(currentVerticalVelocity) > 0.45f ||
                    (hasFreshStableGround &&
                     Mathf.Abs(feetTransform.position.y - lastStableGroundFeetY) > minimumUsefulStableLiftHeight);
                bool usedWallTransferGround = false;

                // While jumping, falling or lifted off recent ground, the landing aims at the
                // recorded ground height rather than the mid-air feet height.
                if (beginningAscent && hasFreshStableGround)
                {
                    desiredFeetY = lastStableGroundFeetY;
                    usedWallTransferGround = true;
                }
                else if (FindWallTransferGround(feetTransform.position, out Vector3 liveGroundPoint, out Vector3 liveGroundNormal))
                {
                    float liveGroundFeetY = liveGroundPoint.y + footSupportDistance + groundClearance;
                    float maximumFallFromCurrent = Mathf.Max(headToFeetDistance * 3.5f, 3.0f);

                    // Live ground may sit at most a small tolerance above the feet (max(0.072,
                    // 0.08) = 0.08 m at height 1.8). It may be no more than max(6.3, 3.0) = 6.3 m
                    // below them.
                    if (liveGroundFeetY <= feetTransform.position.y + Mathf.Max(headToFeetDistance * 0.04f, 0.08f) &&
                        feetTransform.position.y - liveGroundFeetY <= maximumFallFromCurrent)
                    {
                        desiredFeetY = liveGroundFeetY;
                        usedWallTransferGround = true;
                    }
                }

                // If live ground was rejected or missing, fresh stable ground is still used as the
                // target.
                if (!usedWallTransferGround && hasFreshStableGround)
                {
                    desiredFeetY = lastStableGroundFeetY;
                    usedWallTransferGround = true;
                }

                // Because hits were kept only when facing exceeded 0.05, this dot is negative for
                // the chosen wall. Magnitudes under 0.10 are treated as too grazing.
                float wallFacingDot = Vector3.Dot(chosenWallHit.normal.normalized, transferDirection);
                if (Mathf.Abs(wallFacingDot) < 0.10f)
                {
                    MelonLogger.Msg("Wall Transfer: detected wall is too oblique to the requested direction.");
                    return;
                }

                // Distance along the transfer direction to the wall's plane, from a ray-plane
                // intersection. Example: feet 1 m in front of a wall facing them squarely gives -1
                // / -1 = 1 m.
                float facingForwardDistance = Vector3.Dot(chosenWallHit.point - feetTransform.position,
                    chosenWallHit.normal.normalized) / wallFacingDot;
                if (facingForwardDistance <= 0f)
                {
                    MelonLogger.Msg("Wall Transfer: detected wall is not ahead of the player.");
                    return;
                }

                // Scanning starts just past the wall plane, adding at least 3 cm of clearance.
                float minimumTargetDistance = facingForwardDistance
                    + Mathf.Max(wallClearance, 0.03f);
                // Despite its name, this value is added to the start distance below as the length
                // of the scan, so the scan always covers at least probe radius plus clearance plus
                // 0.25 m.
                float maximumTargetDistance = Mathf.Max(
                    wallScanDistance,
                    wallProbeRadius + wallClearance + 0.25f);
                // The step is kept between 8 and 20 cm so the scan neither skips thin floors nor
                // runs too many probes.
                float scanStep = Mathf.Clamp(wallScanStep, 0.08f, 0.20f);
                float maximumScanDistance = minimumTargetDistance + maximumTargetDistance;
                float probeHeightStep = Mathf.Max(headToFeetDistance * 0.22f, 0.20f);
                // Vertical offsets for ground probes at each candidate point, upward first and
                // then downward. At height 1.8 the step is 0.396 m, so probes reach about 9.5 m
                // above and below the target height.
                float[] probeHeightOffsets = {
                    0f,
                    probeHeightStep,
                    probeHeightStep * 2f,
                    probeHeightStep * 3f,
                    probeHeightStep * 4f,
                    probeHeightStep * 6f,
                    probeHeightStep * 8f,
                    probeHeightStep * 12f,
                    probeHeightStep * 16f,
                    probeHeightStep * 24f,
                    -probeHeightStep,
                    -probeHeightStep * 2f,
                    -probeHeightStep * 4f,
                    -probeHeightStep * 6f,
                    -probeHeightStep * 9f,
                    -probeHeightStep * 12f,
                    -probeHeightStep * 18f,
                    -probeHeightStep * 24f
                };

                bool foundLanding = false;
                Vector3 chosenLandingFeet = Vector3.zero;
                float chosenObstacleDistance = -1f;
                // Window measured from the first supported candidate, within which a landing is
                // accepted. With body radius 0.35 the maximum is clamp(0.56, 0.85, 1.60) = 0.85 m
                // and the minimum is max(0.21, 0.14) = 0.21 m.
                float maximumObstacleDistance = Mathf.Clamp(wallTransferBodyRadius * 1.6f, 0.85f, 1.60f);
                float minimumObstacleDistance = Mathf.Max(wallTransferBodyRadius * 0.60f, 0.14f);

                // The loop accumulates float steps, so the last candidate may fall a fraction of a
                // step short of maximumScanDistance.
                for (float candidateDistance = minimumTargetDistance; candidateDistance <= maximumScanDistance; candidateDistance += scanStep)
                {
                    // Each candidate starts at the target height, and the probes below search up
                    // and down from there for real ground.
                    Vector3 candidateFeet = new Vector3(
                        feetTransform.position.x + transferDirection.x * candidateDistance,
                        desiredFeetY,
                        feetTransform.position.z + transferDirection.z * candidateDistance);

                    bool foundCandidateGround = false;
                    Vector3 candidateGroundNormal = Vector3.up;
                    Vector3 chosenCandidateFeet = Vector3.zero;
                    float bestCandidateScore = float.MaxValue;

                    for (int g = 0; g < probeHeightOffsets.Length; g++)
                    {
                        Vector3 probePosition = candidateFeet + Vector3.up * probeHeightOffsets[g];

                        if (!FindWallTransferGround(probePosition, out Vector3 groundPoint, out Vector3 groundNormal))
                        {
                            continue;
                        }

                        // Ground steeper than the allowed normal cannot support the player, so
                        // that probe is ignored.
                        if (groundNormal.y < minimumGroundNormalY) continue;

                        // Feet are placed above the hit by the measured foot support distance,
                        // ground clearance and a small extra lift of at least 2 cm.
                        float fittedFeetY = groundPoint.y + footSupportDistance + groundClearance
                            + Mathf.Max(headToFeetDistance * 0.015f, 0.02f);
                        Vector3 fittedCandidateFeet = new Vector3(candidateFeet.x, fittedFeetY, candidateFeet.z);

                        // A probe only counts if the full capsule is clear at the fitted height.
                        if (!CanPlayerFitAtPosition(fittedCandidateFeet)) continue;

                        float verticalGapFromTarget = Mathf.Abs(fittedFeetY - desiredFeetY);
                        float sourceProbeHeightError = Mathf.Abs(probePosition.y - groundPoint.y);
                        // Landing heights close to the target height win. The distance between
                        // probe and ground is only a light tie-breaker at 5 percent weight. With
                        // strict less-than, the earlier offset wins on equal scores.
                        float candidateScore = verticalGapFromTarget
                            + sourceProbeHeightError * 0.05f;

                        if (candidateScore < bestCandidateScore)
                        {
                            bestCandidateScore = candidateScore;
                            candidateGroundNormal = groundNormal;
                            chosenCandidateFeet = fittedCandidateFeet;
                            foundCandidateGround = true;
                        }
                    }

                    if (!foundCandidateGround || candidateGroundNormal.y < minimumGroundNormalY)
                    {
                        continue;
                    }

                    // The first distance that has supported, clear ground becomes the reference
                    // point and is not itself used as a landing.
                    if (chosenObstacleDistance < 0f)
                    {
                        chosenObstacleDistance = candidateDistance;
                        continue;
                    }
                    else
                    {
                        // Example with the window above: a reference at 1.20 m accepts candidates
                        // from 1.41 m to 2.05 m, and a first match beyond 2.05 m ends the scan
                        // with no landing.
                        float distanceAfterObstacle = candidateDistance - chosenObstacleDistance;

                        if (distanceAfterObstacle > maximumObstacleDistance)
                        {
                            break;
                        }

                        if (distanceAfterObstacle >= minimumObstacleDistance &&
                            CanPlayerFitAtPosition(chosenCandidateFeet))
                        {
                            chosenLandingFeet = chosenCandidateFeet;
                            foundLanding = true;
                            break;
                        }
                    }
                }

                if (!foundLanding)
                {
                    MelonLogger.Msg("Wall Transfer: no full-capsule-clear landing beyond the obstacle.");
                    return;
                }

                // This is a second capsule check on the chosen landing before anything is moved.
                if (!IsWallTransferDestinationEmpty(chosenLandingFeet, transferDirection))
                {
                    MelonLogger.Msg("Wall Transfer: final landing validation failed.");
                    return;
                }

                Vector3 startingFeet = feetTransform.position;
                // The whole rig is moved by one delta from the starting feet to the landing, which
                // keeps the offsets between its parts.
                Vector3 targetDelta = chosenLandingFeet - startingFeet;
                float desiredHorizontalDistance = new Vector2(targetDelta.x, targetDelta.z).magnitude;
                ApplyWallTransferRigDelta(targetDelta);
                // Physics queries read the physics scene, so transforms are synced before the
                // capsule test below checks the moved rig.
                Physics.SyncTransforms();

                // If the moved rig still overlaps something, it is nudged forward in 5 cm steps.
                // With body radius 0.35 the cap is clamp(0.1925, 0.20, 0.75) = 0.20 m, which is
                // four steps.
                float maximumCorrectionDistance = Mathf.Clamp(
                    wallTransferBodyRadius * 0.55f,
                    0.20f,
                    0.75f);
                float subsequentCorrectionDistance = 0f;

                while (!CanPlayerFitAtPosition(feetTransform.position) &&
                       subsequentCorrectionDistance < maximumCorrectionDistance)
                {
                    // The last step is shortened so the total never goes past the cap.
                    float stepDistance = Mathf.Min(0.05f, maximumCorrectionDistance - subsequentCorrectionDistance);
                    ApplyWallTransferRigDelta(transferDirection * stepDistance);

                    subsequentCorrectionDistance += stepDistance;
                    Physics.SyncTransforms();
                }

                // If the rig still does not fit, it is moved back to the starting feet, which
                // undoes both the transfer and any correction steps.
                if (!CanPlayerFitAtPosition(feetTransform.position))
                {
                    ApplyWallTransferRigDelta(startingFeet - feetTransform.position);
                    Physics.SyncTransforms();
                    MelonLogger.Warning("Wall Transfer cancelled: final avatar clearance could not be verified.");
                    return;
                }

                // Correction steps were taken along the transfer direction, so they are added to
                // the reported horizontal travel.
                desiredHorizontalDistance += subsequentCorrectionDistance;

                // Physics velocity is cleared before the movement, jump and air-walk state are
                // reset, so no leftover speed carries into the new spot.
                StopRigMomentumForTransfer();
                currentMoveVelocity = Vector3.zero;
                // Movement input is held for six physics steps or 0.12 s, whichever is longer. At
                // a 0.02 s fixed step both are 0.12 s.
                wallTransferMovementHoldUntil = Time.time + Mathf.Max(Time.fixedDeltaTime * 6f, 0.12f);
                hasSmoothedGround = false;
                customGrounded = false;
                // Air walk is told to hold at the landing height, so the player does not drop when
                // the landing is above the original ground.
                hasAirWalkHoldHeight = true;
                jumpActive = false;
                airWalkHoldFeetY = chosenLandingFeet.y;
                airWalkSmoothedTargetY = chosenLandingFeet.y;
                airWalkTargetVelocity = 0f;
                airWalkWasAscending = false;
                // The landing becomes the new stable ground, so a transfer made right afterwards
                // can aim at this height.
                RecordStableGround(chosenLandingFeet.y);
                // A 0.35 s cooldown makes the check at the top reject any new transfer that
                // arrives too soon.
                wallTransferCooldownUntil = Time.time + 0.35f;
                MelonLogger.Msg("Wall Transfer complete. Horizontal travel: " +
                    desiredHorizontalDistance.ToString("0.0") +
                    "m; height change: " +
                    targetDelta.y.ToString("+0.0;-0.0;0.0") +
                    "m.");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Wall Transfer error: " + ex.Message);
            }
            finally
            {
                // Colliders are restored a little later, after at least 1.5 physics steps or 0.025
                // s, instead of right away. Only the pending flag and time are set here.
                if (!wasNoClipEnabled && temporaryTransferColliders != null)
                {
                    temporaryTransferRestorePending = true;
                    temporaryTransferRestoreTime = Time.time +
                        Mathf.Max(Time.fixedDeltaTime * 1.5f, 0.025f);
                }
                wallTransferActive = false;
                // Both flags are cleared on every exit from the try block, whether it returned,
                // finished or threw.
                wallTransferRequested = false;
            }
        }

        /// <summary>
        /// Rejects colliders belonging to the local rig or to any object with a PhysicsRig above
        /// it, so a body is never picked as the wall. If a check throws, the collider is treated as
        /// usable.
        /// </summary>
        private bool IsUsableWallHit(Collider collider)
        {
            if (collider == null) return false;

            try
            {
                if (Player.PhysicsRig != null && collider.transform.IsChildOf(Player.PhysicsRig.transform))
                {
                    return false;
                }

                if (collider.GetComponentInParent<Il2CppSLZ.Marrow.PhysicsRig>() != null)
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Disables every enabled, non-trigger collider under the rig and both hands and records
        /// them. Colliders that were already off are not recorded, so the restore never turns on
        /// something this call did not turn off.
        /// </summary>
        private void TemporarilyDisablePlayerColliders()
        {
            if (Player.PhysicsRig == null) return;

            try
            {
                // The body envelope is measured before any collider is disabled.
                MeasureWallTransferBodyEnvelope();

                // Do not stack unrelated toggles. If a previous temporary-disable is still
                // present, restore it before recording a new baseline.
                if (temporaryTransferColliders != null)
                {
                    RestoreTemporaryTransferColliders();
                }

                List<Collider> disabled = new List<Collider>();

                Collider[] rigColliders = Player.PhysicsRig.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < rigColliders.Length; i++)
                {
                    Collider collider = rigColliders[i];

                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }

                    collider.enabled = false;
                    disabled.Add(collider);
                }

                // Hand colliders are added separately. Contains drops any collider already
                // recorded from the rig list.
                AddTemporaryHandColliders(Player.LeftHand, disabled);
                AddTemporaryHandColliders(Player.RightHand, disabled);

                temporaryTransferColliders = disabled.ToArray();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Temporary collider disable error: " + ex.Message);
            }
        }

        /// <summary>
        /// Either turns the recorded colliders back on or, if noclip is now on, hands them to the
        /// noclip list so noclip's own restore handles them. The record and pending flag are
        /// cleared either way, even if a collider threw.
        /// </summary>
        private void RestoreTemporaryTransferColliders()
        {
            if (temporaryTransferColliders == null)
            {
                temporaryTransferRestorePending = false;
                return;
            }

            try
            {
                for (int i = 0; i < temporaryTransferColliders.Length; i++)
                {
                    Collider collider = temporaryTransferColliders[i];
                    // Colliders that were destroyed or turned on again by other code are left
                    // alone.
                    if (collider == null || collider.enabled) continue;

                    if (noclipEnabled)
                    {
                        if (!noclipDisabledColliders.Contains(collider))
                        {
                            noclipDisabledColliders.Add(collider);
                        }
                    }
                    else
                    {
                        collider.enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Temporary collider restore error: " + ex.Message);
            }

            temporaryTransferColliders = null;
            temporaryTransferRestorePending = false;
            // Transforms are synced so physics queries see the restored collider state straight
            // away.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Runs only when the rig exists and the player counts as grounded. Every dynamic rig body
        /// gets the same upward speed, of at least 3.5 m/s, while its horizontal velocity is kept.
        /// </summary>
        private void PerformFixedJump()
        {
            if (Player.PhysicsRig == null)
            {
                return;
            }

            if (!IsGroundedForNoClipJump())
            {
                return;
            }

            try
            {
                float jumpSpeed = Mathf.Max(jumpVelocity, 3.5f);
                int appliedJumpBodies = 0;

                foreach (Rigidbody body in GetCachedRigRigidbodies())
                {
                    if (body == null || body.isKinematic) continue;

                    Vector3 bodyVelocity = body.velocity;

                    if (bodyVelocity.y < 0f)
                    {
                        bodyVelocity.y = 0f;
                    }

                    bodyVelocity.y = jumpSpeed;
                    body.velocity = bodyVelocity;
                    appliedJumpBodies++;
                }

                // If no body was changed, the ground and jump state are left as they were.
                if (appliedJumpBodies == 0)
                {
                    MelonLogger.Warning("Jump cancelled: no dynamic rig rigidbodies found.");
                    return;
                }

                customGrounded = false;
                hasSmoothedGround = false;
                // Ground correction speed is cleared so a ground-hold correction does not pull the
                // rising body back down.
                groundAppliedCorrectionSpeed = 0f;
                groundAppliedCorrectionSpeedVelocity = 0f;
                jumpActive = true;
                // The jump stays protected for a fixed time after takeoff, ending at
                // jumpProtectionUntil.
                jumpProtectionUntil = Time.time + JumpProtectionDuration;
                MelonLogger.Msg("JUMP - fixed velocity=" + jumpSpeed.ToString("F2") + "m/s");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Jump error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets movement tuning for presets 0 to 3. Jump velocity is 5.5 in all four. Any other
        /// number changes no values but still resets the velocity, saves the settings and logs.
        /// </summary>
        private void ApplyPreset(int preset)
        {
            switch (preset)
            {
                case 0:
                    movementSpeed = 3.9f;
                    movementAcceleration = 18f;
                    movementDeceleration = 42f;
                    directionChangeDeceleration = 48f;
                    airControl = 0.9f;
                    jumpVelocity = 5.5f;
                    airWalkAssistSpeed = 3.6f;
                    break;
                case 1:
                    movementSpeed = 5.25f;
                    movementAcceleration = 24f;
                    movementDeceleration = 48f;
                    directionChangeDeceleration = 55f;
                    airControl = 0.95f;
                    jumpVelocity = 5.5f;
                    airWalkAssistSpeed = 4f;
                    break;
                case 2:
                    movementSpeed = 2.75f;
                    movementAcceleration = 14f;
                    movementDeceleration = 38f;
                    directionChangeDeceleration = 44f;
                    airControl = 0.75f;
                    jumpVelocity = 5.5f;
                    airWalkAssistSpeed = 3f;
                    break;
                case 3:
                    movementSpeed = 3.75f;
                    movementAcceleration = 18f;
                    movementDeceleration = 45f;
                    directionChangeDeceleration = 50f;
                    airControl = 0.88f;
                    jumpVelocity = 5.5f;
                    airWalkAssistSpeed = 3.4f;
                    break;
            }
            currentMoveVelocity = Vector3.zero;
            SavePersistentSettings();
            MelonLogger.Msg("NoClip preset applied: " + preset);
        }

        /// <summary>
        /// Only the capsule fit at the feet position is tested; the direction argument is not read.
        /// </summary>
        private bool IsWallTransferDestinationEmpty(Vector3 feetPosition, Vector3 forwardDirection)
        {
            return CanPlayerFitAtPosition(feetPosition);
        }

        /// <summary>
        /// Only downward speed on the feet body is cleared; upward and horizontal speed are kept.
        /// </summary>
        private void StopDownwardVelocity()
        {
            Rigidbody feetRigidbody = GetFeetRigidbody();
            if (feetRigidbody == null) return;

            Vector3 currentVelocity = feetRigidbody.velocity;
            if (currentVelocity.y >= 0f) return;

            currentVelocity.y = 0f;
            feetRigidbody.velocity = currentVelocity;
        }

        /// <summary>
        /// Returns 0 when no dynamic feet body can be found, which reads as not moving vertically.
        /// </summary>
        private float GetFeetVerticalVelocity()
        {
            Rigidbody feetRigidbody = GetFeetRigidbody();
            return feetRigidbody != null ? feetRigidbody.velocity.y : 0f;
        }

        /// <summary>
        /// A press within the double-tap window of the previous press turns both NoClip and the
        /// ground detector on if either is off, and turns both off otherwise. A single press
        /// otherwise turns off whatever is on, or turns NoClip on if nothing is.
        /// </summary>
        private void HandleNoClipToggleInput()
        {
            if (Time.time - lastYPressTime <= YButtonDoubleTapWindow)
            {
                // A double tap's first press has already run the single-press branch. Example:
                // from both off, the first press turns NoClip on, and the second press inside the
                // window turns both on.
                if (!noclipEnabled || !groundDetectorEnabled)
                {
                    SetNoClipState(true);
                    SetGroundDetectorState(true);
                    MelonLogger.Msg("INPUT: NoClip + Ground Detector enabled.");
                }
                else
                {
                    SetGroundDetectorState(false);
                    SetNoClipState(false);
                    MelonLogger.Msg("INPUT: NoClip + Ground Detector disabled.");
                }

                // The time is moved far into the past so a third quick press starts a new tap
                // instead of pairing with the second.
                lastYPressTime = -10f;
                return;
            }

            if (noclipEnabled && groundDetectorEnabled)
            {
                SetGroundDetectorState(false);
                SetNoClipState(false);
            }
            else if (noclipEnabled)
            {
                SetNoClipState(false);
            }
            else if (groundDetectorEnabled)
            {
                SetGroundDetectorState(false);
            }
            else
            {
                SetNoClipState(true);
            }

            lastYPressTime = Time.time;
        }

        /// <summary>
        /// Overlap test with a capsule standing on the given feet position. It returns false when
        /// there is no rig, or when any collider IsWallTransferBlockingCollider accepts overlaps
        /// it.
        /// </summary>
        private bool CanPlayerFitAtPosition(Vector3 feetPosition)
        {
            if (Player.PhysicsRig == null) return false;

            // Radius and height take the larger of the two measurements, and the height is at
            // least 2.2 radii so the end spheres do not cross.
            float capsuleRadius = Mathf.Max(Mathf.Max(playerCapsuleRadius, wallTransferBodyRadius), 0.06f);
            float capsuleHeight = Mathf.Max(
                Mathf.Max(headToFeetDistance, wallTransferBodyHeight),
                capsuleRadius * 2.20f);

            float verticalMargin = Mathf.Max(headToFeetDistance * 0.025f, 0.025f);
            // The bottom sphere centre sits one radius plus a small margin above the feet, so
            // ground touching the soles does not count. Example: radius 0.3, height 1.8, margin
            // 0.045 gives a capsule from 0.045 to 1.8 m above the feet.
            Vector3 capsuleBottom = feetPosition + Vector3.up * (capsuleRadius + verticalMargin);
            Vector3 capsuleTop = feetPosition + Vector3.up * Mathf.Max(
                capsuleRadius + 0.02f,
                capsuleHeight - capsuleRadius);

            Il2CppReferenceArray<Collider> overlapResults = transferOverlapBuffer;
            int overlapCount = Physics.OverlapCapsuleNonAlloc(
                capsuleBottom,
                capsuleTop,
                capsuleRadius,
                overlapResults,
                -1,
                QueryTriggerInteraction.Ignore);

            // A full buffer may mean results were cut off, so the query is repeated with the
            // allocating overload, which returns every overlap.
            if (overlapCount >= transferOverlapBuffer.Length)
            {
                Collider[] largerOverlaps = Physics.OverlapCapsule(
                    capsuleBottom,
                    capsuleTop,
                    capsuleRadius,
                    -1,
                    QueryTriggerInteraction.Ignore);

                for (int i = 0; i < largerOverlaps.Length; i++)
                {
                    if (IsWallTransferBlockingCollider(largerOverlaps[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            for (int i = 0; i < overlapCount; i++)
            {
                if (IsWallTransferBlockingCollider(overlapResults[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the script's own movement velocity and then passes the feet body's horizontal
        /// velocity to AdjustRigCommonVelocity.
        /// </summary>
        private void TransferNoClipMomentum()
        {
            currentMoveVelocity = Vector3.zero;
            NeutralizeNoclipPlanarPhysics();
        }

        /// <summary>
        /// Prefers the dynamic body on the feet transform. Otherwise it uses the dynamic rig body
        /// whose centre of mass is closest to the feet, and returns null if none exists or a lookup
        /// throws.
        /// </summary>
        private Rigidbody GetFeetRigidbody()
        {
            try
            {
                Transform feetTransform = GetFeetTransform();
                if (feetTransform == null || Player.PhysicsRig == null) return null;

                Rigidbody feetRigidbody = feetTransform.GetComponent<Rigidbody>();
                if (feetRigidbody != null && !feetRigidbody.isKinematic)
                {
                    return feetRigidbody;
                }

                Rigidbody closest = null;
                float closestDistance = float.MaxValue;

                foreach (Rigidbody body in GetCachedRigRigidbodies())
                {
                    if (body == null || body.isKinematic) continue;

                    float distance = Vector3.Distance(body.worldCenterOfMass, feetTransform.position);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closest = body;
                    }
                }

                return closest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Caps the falling speed of every dynamic rig body. A negative limit counts as 0, which
        /// stops all downward motion. Example: with limit 4, a vertical speed of -6 becomes -4 and
        /// -3 is left as it is.
        /// </summary>
        private void LimitDownwardVelocity(float maximumDownwardSpeed)
        {
            if (Player.PhysicsRig == null) return;

            float lowestAllowedVelocity = -Mathf.Max(maximumDownwardSpeed, 0f);

            foreach (Rigidbody body in GetCachedRigRigidbodies())
            {
                if (body == null || body.isKinematic) continue;

                Vector3 bodyVelocity = body.velocity;
                if (bodyVelocity.y >= lowestAllowedVelocity) continue;

                bodyVelocity.y = lowestAllowedVelocity;
                body.velocity = bodyVelocity;
            }
        }

        /// <summary>
        /// Finds how far the feet transform sits above the lowest point of its colliders, and how
        /// wide they are. This sets footSupportDistance and footSupportRadius, which the ground
        /// fitting above uses.
        /// </summary>
        private void MeasureFootGeometry()
        {
            Transform feetTransform = GetFeetTransform();
            if (feetTransform == null) return;

            try
            {
                Collider[] feetColliders = feetTransform.GetComponents<Collider>();
                if (feetColliders == null || feetColliders.Length == 0)
                {
                    // If the feet transform has no colliders of its own, its children's colliders
                    // are used.
                    feetColliders = feetTransform.GetComponentsInChildren<Collider>(true);
                }

                bool foundGeometry = false;
                float lowestBoundsY = 0f;
                float maximumHorizontalExtent = 0f;

                for (int i = 0; i < feetColliders.Length; i++)
                {
                    Collider collider = feetColliders[i];
                    if (collider == null) continue;

                    Bounds bounds = collider.bounds;
                    // Colliders with near-zero bounds, for example disabled ones that report empty
                    // bounds, would distort the lowest point and are skipped.
                    if (bounds.size.sqrMagnitude < 0.000001f) continue;

                    if (!foundGeometry || bounds.min.y < lowestBoundsY)
                    {
                        lowestBoundsY = bounds.min.y;
                    }

                    maximumHorizontalExtent = Mathf.Max(
                        maximumHorizontalExtent,
                        bounds.extents.x,
                        bounds.extents.z);
                    foundGeometry = true;
                }

                if (foundGeometry)
                {
                    // Kept at least 1 mm so the feet are never placed exactly on the ground point.
                    footSupportDistance = Mathf.Max(feetTransform.position.y - lowestBoundsY, 0.001f);
                    footSupportRadius = Mathf.Max(
                        maximumHorizontalExtent,
                        headToFeetDistance * 0.025f);
                }
                else
                {
                    // Fallback from body height alone. At height 1.8 this gives 0.045 m support
                    // distance and 0.126 m radius.
                    footSupportDistance = Mathf.Max(headToFeetDistance * 0.025f, 0.002f);
                    footSupportRadius = Mathf.Max(headToFeetDistance * 0.07f, 0.035f);
                }
            }
            catch
            {
                footSupportDistance = Mathf.Max(headToFeetDistance * 0.025f, 0.002f);
                footSupportRadius = Mathf.Max(headToFeetDistance * 0.07f, 0.035f);
            }
        }

        /// <summary>
        /// Only enabled, solid colliders are turned off and recorded, so the noclip list holds only
        /// what noclip itself disabled. Duplicates are not added.
        /// </summary>
        private void DisableNoClipCollider(Collider collider)
        {
            if (collider == null || !collider.enabled) return;
            if (collider.isTrigger) return;

            collider.enabled = false;

            if (!noclipDisabledColliders.Contains(collider))
            {
                noclipDisabledColliders.Add(collider);
            }
        }

        /// <summary>
        /// Turns off every solid collider under the hand through DisableNoClipCollider, including
        /// colliders on inactive children.
        /// </summary>
        private void DisableHandColliders(Il2CppSLZ.Marrow.Hand hand)
        {
            if (hand == null) return;

            try
            {
                if (hand.transform == null) return;

                Collider[] colliders = hand.transform.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < colliders.Length; j++)
                {
                    DisableNoClipCollider(colliders[j]);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Hand collider disable error: " + ex.Message);
            }
        }

        private void NeutralizeNoclipPlanarPhysics()
        {
            if (Player.PhysicsRig == null) return;

            Rigidbody feetRigidbody = GetFeetRigidbody();
            if (feetRigidbody == null) return;

            Vector3 planarVelocity = feetRigidbody.velocity;
            planarVelocity.y = 0f;

            // Horizontal speeds under 1 mm/s are ignored, and AdjustRigCommonVelocity is not
            // called.
            if (planarVelocity.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            AdjustRigCommonVelocity(planarVelocity);
        }

        /// <summary>
        /// Does nothing if the state is unchanged. Turning on needs a ready, non-empty ground mask
        /// and a feet transform, otherwise air walk is saved as off and a notice explains why.
        /// </summary>
        private void SetAirWalkState(bool enabled)
        {
            if (airWalkEnabled == enabled) return;

            if (!enabled)
            {
                airWalkEnabled = false;
                SavePersistentSettings();
                ResetAirWalkHold();
                SetAirWalkNotice("AIR WALK: OFF", 3.5f);
                MelonLogger.Msg("AIR WALK: OFF");
                return;
            }

            // The mask and measurements are rebuilt before readiness is checked, so the check sees
            // current values.
            BuildGroundMask();
            UpdatePlayerMeasurements();

            Transform feetTransform = GetFeetTransform();

            if (feetTransform == null || !groundMaskReady || calculatedGroundMask == 0)
            {
                airWalkEnabled = false;
                SavePersistentSettings();
                ResetAirWalkHold();
                SetAirWalkNotice("AIR WALK: UNAVAILABLE - FEET / GROUND MASK NOT READY", 5f);
                MelonLogger.Warning("AIR WALK: activation unavailable; feet or ground mask are not ready.");
                return;
            }

            airWalkEnabled = true;
            SavePersistentSettings();
            ResetAirWalkHold();

            Vector3 activationFeetPosition = feetTransform.position;
            float activationVerticalVelocity = GetFeetVerticalVelocity();
            float activationGroundY;
            bool activationGroundFound = TryGetAirWalkGroundContact(activationFeetPosition, out activationGroundY);

            // The notice shown next depends on airWalkAssistActive, which is read right after this
            // initialisation.
            InitializeAirWalkRuntimeState(
                activationFeetPosition,
                activationVerticalVelocity,
                activationGroundFound);

            if (airWalkAssistActive)
            {
                SetAirWalkNotice("AIR WALK: ACTIVE - HOVER READY", 3.5f);
                MelonLogger.Msg("AIR WALK: ON - airborne hover active.");
            }
            else
            {
                SetAirWalkNotice("AIR WALK: ARMED - WAITING FOR TAKEOFF", 3.5f);
                MelonLogger.Msg("AIR WALK: ARMED - waiting for actual foot contact to end.");
            }
        }

        /// <summary>
        /// Casts a sphere down onto the ground mask from above the given point and reports walkable
        /// ground that is not part of the player's rig. The outputs are set to defaults first, so a
        /// false result still leaves them defined.
        /// </summary>
        private bool FindWallTransferGround(
            Vector3 candidateFeet,
            out Vector3 groundPoint,
            out Vector3 groundNormal)
        {
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;

            if (!groundMaskReady || calculatedGroundMask == 0)
            {
                return false;
            }

            // Start height is 2.5 head-to-feet lengths, clamped to 2.5 to 12 m; at 1.8 that is 4.5
            // m. Casting twice that far finds ground up to the same distance below the point.
            float startDistance = Mathf.Clamp(headToFeetDistance * 2.5f, 2.5f, 12f);

            if (!Physics.SphereCast(
                candidateFeet + Vector3.up * startDistance,
                Mathf.Max(probeRadius, 0.025f),
                Vector3.down,
                out RaycastHit groundHit,
                startDistance * 2f,
                calculatedGroundMask,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            if (groundHit.collider == null) return false;
            if (groundHit.normal.y < minimumGroundNormalY) return false;

            if (Player.PhysicsRig != null &&
                groundHit.collider.transform.IsChildOf(Player.PhysicsRig.transform))
            {
                return false;
            }

            groundPoint = groundHit.point;
            groundNormal = groundHit.normal;
            return true;
        }

        /// <summary>
        /// Removes horizontal and falling velocity and all spin from every dynamic rig body. Upward
        /// velocity is kept.
        /// </summary>
        private void StopRigMomentumForTransfer()
        {
            if (Player.PhysicsRig == null) return;

            try
            {
                Rigidbody[] bodies = Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody body = bodies[i];
                    if (body == null || body.isKinematic) continue;

                    Vector3 velocity = body.velocity;
                    velocity.x = 0f;
                    velocity.z = 0f;

                    if (velocity.y < 0f)
                    {
                        velocity.y = 0f;
                    }

                    body.velocity = velocity;
                    body.angularVelocity = Vector3.zero;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Wall Transfer momentum reset error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same filter as the rig pass: only enabled, solid colliders are disabled and added once
        /// each to the shared list. Exceptions stop this hand's pass without failing the caller.
        /// </summary>
        private void AddTemporaryHandColliders(
            Il2CppSLZ.Marrow.Hand hand,
            List<Collider> disabled)
        {
            if (hand == null) return;

            try
            {
                if (hand.transform == null) return;

                Collider[] colliders = hand.transform.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || !collider.enabled || collider.isTrigger) continue;

                    collider.enabled = false;
                    if (!disabled.Contains(collider)) disabled.Add(collider);
                }
            }
            catch { }
        }
    }
}
