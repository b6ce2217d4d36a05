/*
 * Keeps the mod's settings in a MelonPreferences category and copies them into working fields with
 * lower bounds on load, and writes them back on save. It also smooths the ground contact point and
 * normal once per physics step, and checks with upward sphere casts whether the player has room to
 * air-walk to a target. It records the controller rig's enabled state and re-enables the rig later
 * within a time window that survives scene changes. CaptureControllerRigEnabledState has to run
 * before the restore, scene-change and update methods do anything. For wall transfer it measures a
 * padded body envelope and moves the physics rig root by a delta while keeping its rigidbodies in
 * step.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace NoClipMod
{


    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Creates the category and its entries, then copies each entry's value into a working
        /// field with a lower bound or clamp. A hand-edited preferences file therefore cannot give
        /// zero or negative speeds or ranges. Any exception is logged. In that case the working
        /// fields keep whatever they held before, and pref entries after the failing one stay
        /// unset.
        /// </summary>
        private void InitializePersistentSettings()
        {
            try
            {
                // SavePersistentSettings treats a null category as "never loaded" and skips
                // saving, so this assignment is what enables saving.
                settingsCategory = MelonPreferences.CreateCategory("NoClipV4", "NoClip V4 Settings");

                prefNoClipEnabled = settingsCategory.CreateEntry(
                    "NoClipEnabled",
                    false);

                prefGroundDetectorEnabled = settingsCategory.CreateEntry(
                    "GroundDetectorEnabled",
                    false);

                prefAirWalkEnabled = settingsCategory.CreateEntry(
                    "AirWalkEnabled",
                    false);

                prefWallTransferEnabled = settingsCategory.CreateEntry(
                    "WallTransferEnabled",
                    false);

                prefMovementSpeed = settingsCategory.CreateEntry(
                    "MovementSpeed",
                    3.9f);

                prefMovementAcceleration = settingsCategory.CreateEntry(
                    "MovementAcceleration",
                    18f);

                prefMovementDeceleration = settingsCategory.CreateEntry(
                    "MovementDeceleration",
                    42f);

                prefDirectionChangeDeceleration = settingsCategory.CreateEntry(
                    "DirectionChangeDeceleration",
                    48f);

                prefAirControl = settingsCategory.CreateEntry(
                    "AirControl",
                    0.9f);

                prefJumpVelocity = settingsCategory.CreateEntry(
                    "JumpVelocity",
                    5.5f);

                prefSquareGroundMapEnabled = settingsCategory.CreateEntry(
                    "SquareGroundMapEnabled",
                    false);

                prefSquareGroundMapAlwaysOn = settingsCategory.CreateEntry(
                    "SquareGroundMapAlwaysOn",
                    false);

                prefSquareGroundMapSize = settingsCategory.CreateEntry(
                    "SquareGroundMapSize",
                    3.5f);

                prefAirWalkAssistSpeed = settingsCategory.CreateEntry(
                    "AirWalkAssistSpeed",
                    4.5f);

                prefAirWalkHorizontalGuideRange = settingsCategory.CreateEntry(
                    "AirWalkHorizontalGuideRange",
                    8f);

                prefAirWalkVerticalGuideRange = settingsCategory.CreateEntry(
                    "AirWalkVerticalGuideRange",
                    4f);

                prefAirWalkGuidePathWidth = settingsCategory.CreateEntry(
                    "AirWalkGuidePathWidth",
                    0.9f);

                prefAirWalkLookDownDescentEnabled = settingsCategory.CreateEntry(
                    "AirWalkLookDownDescentEnabled",
                    true);

                prefAirWalkDescentAngle = settingsCategory.CreateEntry(
                    "AirWalkDescentAngle",
                    15f);

                prefWallDetectionDistance = settingsCategory.CreateEntry(
                    "WallDetectionDistance",
                    1.8f);

                prefWallClearance = settingsCategory.CreateEntry(
                    "WallClearance",
                    0.12f);

                prefWallScanDistance = settingsCategory.CreateEntry(
                    "WallScanDistance",
                    8f);

                prefWallScanStep = settingsCategory.CreateEntry(
                    "WallScanStep",
                    0.15f);

                // The four feature toggles are copied as stored, with no check.
                noclipEnabled = prefNoClipEnabled.Value;
                groundDetectorEnabled = prefGroundDetectorEnabled.Value;
                airWalkEnabled = prefAirWalkEnabled.Value;
                wallTransferEnabled = prefWallTransferEnabled.Value;

                // Floors only; for example a stored MovementSpeed of 0 becomes 1 and a negative
                // AirControl becomes 0. The clamped value reaches the file only when
                // SavePersistentSettings next runs.
                movementSpeed = Mathf.Max(prefMovementSpeed.Value, 1f);
                movementAcceleration = Mathf.Max(prefMovementAcceleration.Value, 2f);
                movementDeceleration = Mathf.Max(prefMovementDeceleration.Value, 5f);
                directionChangeDeceleration = Mathf.Max(prefDirectionChangeDeceleration.Value, 5f);
                airControl = Mathf.Max(prefAirControl.Value, 0f);
                jumpVelocity = Mathf.Max(prefJumpVelocity.Value, 3.5f);

                squareGroundMapEnabled =
                    prefSquareGroundMapEnabled.Value;

                squareGroundMapAlwaysOn =
                    prefSquareGroundMapAlwaysOn.Value;

                // The map size is bounded on both sides, so 12 becomes 10 and 1 becomes 1.5.
                squareGroundMapSize = Mathf.Clamp(
                    prefSquareGroundMapSize.Value,
                    1.5f,
                    10f);

                airWalkAssistSpeed = Mathf.Max(
                    prefAirWalkAssistSpeed.Value,
                    0.5f);

                airWalkHorizontalGuideRange = Mathf.Max(
                    prefAirWalkHorizontalGuideRange.Value,
                    0.5f);

                airWalkVerticalGuideRange = Mathf.Max(
                    prefAirWalkVerticalGuideRange.Value,
                    0.25f);

                airWalkGuidePathWidth = Mathf.Max(
                    prefAirWalkGuidePathWidth.Value,
                    0.25f);

                airWalkLookDownDescentEnabled = prefAirWalkLookDownDescentEnabled.Value;
                // The angle snaps to a multiple of 5 and is then clamped to 5..90. For example 17
                // gives 3.4, which rounds to 3, so the angle is 15. A stored 0 becomes 5 and 120
                // becomes 90. Mathf.Round sends exact halves to the even number, so 12.5 gives
                // 2.5, which rounds to 2, giving 10.
                airWalkDescentAngle = Mathf.Clamp(Mathf.Round(prefAirWalkDescentAngle.Value / 5f) * 5f, 5f, 90f);
                wallDetectionDistance = Mathf.Max(
                    prefWallDetectionDistance.Value,
                    0.5f);

                wallClearance = Mathf.Max(
                    prefWallClearance.Value,
                    0.03f);

                wallScanDistance = Mathf.Max(
                    prefWallScanDistance.Value,
                    1f);

                // The scan step is kept between 0.08 and 0.2, so a stored 0.5 is used as 0.2.
                wallScanStep = Mathf.Clamp(
                    prefWallScanStep.Value,
                    0.08f,
                    0.2f);

                MelonLogger.Msg(
                    "NoClip V4 persistent settings loaded.");
            }
            catch (System.Exception e)
            {
                MelonLogger.Error(
                    "NoClip V4 settings load error: " + e);
            }
        }

        /// <summary>
        /// Writes every working field back into its entry and then saves. Values read at load were
        /// already clamped there, so the file ends up holding the bounded values.
        /// </summary>
        private void SavePersistentSettings()
        {
            // Nothing has been created to write into until InitializePersistentSettings has set
            // the category.
            if (settingsCategory == null)
            {
                return;
            }

            try
            {
                prefNoClipEnabled.Value = noclipEnabled;
                prefGroundDetectorEnabled.Value = groundDetectorEnabled;
                prefAirWalkEnabled.Value = airWalkEnabled;
                prefWallTransferEnabled.Value = wallTransferEnabled;

                prefMovementSpeed.Value = movementSpeed;
                prefMovementAcceleration.Value = movementAcceleration;
                prefMovementDeceleration.Value = movementDeceleration;
                prefDirectionChangeDeceleration.Value = directionChangeDeceleration;
                prefAirControl.Value = airControl;
                prefJumpVelocity.Value = jumpVelocity;

                prefSquareGroundMapEnabled.Value =
                    squareGroundMapEnabled;

                prefSquareGroundMapAlwaysOn.Value =
                    squareGroundMapAlwaysOn;

                prefSquareGroundMapSize.Value =
                    squareGroundMapSize;

                prefAirWalkAssistSpeed.Value =
                    airWalkAssistSpeed;

                prefAirWalkHorizontalGuideRange.Value =
                    airWalkHorizontalGuideRange;

                prefAirWalkVerticalGuideRange.Value =
                    airWalkVerticalGuideRange;

                prefAirWalkGuidePathWidth.Value =
                    airWalkGuidePathWidth;

                prefAirWalkLookDownDescentEnabled.Value = airWalkLookDownDescentEnabled;
                prefAirWalkDescentAngle.Value = airWalkDescentAngle;
                prefWallDetectionDistance.Value =
                    wallDetectionDistance;

                prefWallClearance.Value =
                    wallClearance;

                prefWallScanDistance.Value =
                    wallScanDistance;

                prefWallScanStep.Value =
                    wallScanStep;

                // Writes the stored preferences to disk after all entries hold their current
                // values. An exception from any step is logged and not rethrown.
                MelonPreferences.Save();
            }
            catch (System.Exception e)
            {
                MelonLogger.Error(
                    "NoClip V4 settings save error: " + e);
            }
        }


        /// <summary>
        /// Eases smoothedGroundPoint and smoothedGroundNormal toward a new ground hit. The first
        /// call only seeds both values. Later calls decide whether the player is standing still or
        /// moving over a slope and may pin small height changes on flat ground. They can also lock
        /// onto the current ground, then move the smoothed height toward the target at a capped
        /// speed and slerp the normal. A predictiveStep call is never treated as standing still and
        /// gets a higher minimum vertical speed.
        /// </summary>
        private void SmoothGround(Vector3 point, Vector3 normal, bool predictiveStep = false)
        {
            if (!hasSmoothedGround)
            {
                smoothedGroundPoint = point;
                smoothedGroundNormal = normal;
                hasSmoothedGround = true;
                return;
            }

            Vector3 planarVelocity;
            float planarPlayerMotion = GetGroundPlanarMotion(out planarVelocity);
            // Stick deflection up to 0.14 counts as idle.
            bool stickIdle = thumbstickInput.magnitude <= 0.14f;
            // A stationary landing needs planar motion under 0.18, an idle stick and a
            // non-predictive call. It turns on the ground lock and the slow vertical and normal
            // rates below.
            bool stationaryLanding = planarPlayerMotion < 0.18f && stickIdle && !predictiveStep;
            float activeSlopeVerticalRate = GetGroundSlopeVerticalRate(normal);
            // This is the dot product of unit normals. The 0.9 threshold used next allows roughly
            // 26 degrees of change between the smoothed and new normal.
            float normalDot = hasSmoothedGround
                ? Vector3.Dot(smoothedGroundNormal.normalized, normal.normalized)
                : 1f;
            bool groundNormalStable = !hasSmoothedGround || normalDot >= 0.9f;

            // A moving slope transition needs motion above 0.12, a normal tilted by more than
            // about 1.8 degrees and a slope vertical rate above 0.045. It also needs a stable
            // normal, and when it holds, flat-ground height pinning is skipped so the height can
            // follow the slope.
            bool movingSlopeTransition =
                planarPlayerMotion > 0.12f
                && normal.y < 0.9995f
                && Mathf.Abs(activeSlopeVerticalRate) > 0.045f
                && groundNormalStable;

            // Never more than 0.075 and never less than 0.045, so the
            // still-ground blend only covers a few centimetres.
            float stillGroundSurfaceTolerance =
                Mathf.Clamp(Mathf.Max(
                        0.045f,
                        footSupportRadius * 0.55f
                    ),
                    0.045f,
                    0.075f);

            // Pinning applies only while moving on near-flat ground, where normal.y is at least
            // 0.97, about 14 degrees or less of tilt.
            if (!stationaryLanding
                && !predictiveStep
                && !movingSlopeTransition
                && normal.y >= 0.97f)
            {
                float heightChange = Mathf.Abs(point.y - smoothedGroundPoint.y);

                // Height changes of 1 cm or less are dropped entirely. Larger ones up to the
                // tolerance are blended, and anything beyond the tolerance passes through
                // unchanged.
                if (heightChange <= 0.01f)
                {
                    point.y = smoothedGroundPoint.y;
                }
                else if (heightChange <= stillGroundSurfaceTolerance)
                {
                    // This is a frame-rate-independent blend at rate 8 per second. With a fixed
                    // step of 0.02 it is 1 - e^-0.16, about 0.148, so a 5 cm step moves the target
                    // height by about 0.74 cm.
                    float lockBlend = 1f
                        - Mathf.Exp(
                            -8f * Time.fixedDeltaTime
                        );

                    point.y = Mathf.Lerp(
                        smoothedGroundPoint.y,
                        point.y,
                        lockBlend
                    );
                }
            }

            // Without a feet transform the distance becomes float.MaxValue, which can never fall
            // inside the lock window.
            Transform feet = GetFeetTransform();

            // This is the feet height expected when resting on the current smoothed ground.
            float groundedFeetY =
                smoothedGroundPoint.y
                + footSupportDistance
                + groundClearance;

            float distanceFromGround =
                feet
                    ? feet.position.y - groundedFeetY
                    : float.MaxValue;

            // The lock window is 18% of body height with a floor of 0.28. For example, a 1.8
            // head-to-feet distance gives 0.324.
            float lockWindow = Mathf.Max(
                headToFeetDistance * 0.18f,
                0.28f
            );

            // The ground lock needs a stationary landing, no active jump, an expired jump
            // protection time and feet within the window. This keeps the ground from drifting
            // under a player who is standing still.
            bool lockedToCurrentGround =
                stationaryLanding
                && !jumpActive
                && Time.time >= jumpProtectionUntil
                && Mathf.Abs(distanceFromGround) <= lockWindow;

            if (lockedToCurrentGround)
            {
                // The target becomes the current smoothed value, and the zero speeds below keep it
                // there.
                point.y = smoothedGroundPoint.y;
                normal = smoothedGroundNormal;
            }

            // When locked the speed is 0, and when stationary but not locked it is 0.35 per
            // second. Otherwise it is max(groundPointSmooth * 0.8, motion * 1.1) clamped to
            // 1.8..4.4. For example, groundPointSmooth 3 and motion 2 give max(2.4, 2.2), which is
            // 2.4.
            float maxVerticalSpeed =
                stationaryLanding
                    ? (lockedToCurrentGround
                        ? 0f
                        : 0.35f)
                    : Mathf.Clamp(
                        Mathf.Max(
                            groundPointSmooth * 0.8f,
                            planarPlayerMotion * 1.1f
                        ),
                        1.8f,
                        4.4f
                    );

            // A predictive step is never slower than 1.8 per second. On ground steeper than about
            // 14 degrees the cap rises to 1.1 times the slope's vertical rate, at most 14, so the
            // height can keep up with the slope.
            if (predictiveStep)
            {
                maxVerticalSpeed = Mathf.Max(maxVerticalSpeed, 1.8f);
            }
            else if (normal.y < 0.97f && !stationaryLanding)
            {
                float slopeVertical = Mathf.Abs(
                    GetGroundSlopeVerticalRate(normal)
                );

                maxVerticalSpeed = Mathf.Max(
                    maxVerticalSpeed,
                    Mathf.Clamp(
                        slopeVertical * 1.1f,
                        0f,
                        14f
                    )
                );
            }

            // The normal follows at rate 0 when locked and 0.75 when stationary. Otherwise it uses
            // groundNormalSmooth clamped to 2..10.
            float normalSpeed =
                lockedToCurrentGround
                    ? 0f
                    : stationaryLanding
                        ? 0.75f
                    : Mathf.Clamp(
                        groundNormalSmooth,
                        2f,
                        10f
                    );

            // A zero rate gives a blend of 0, so the slerp below leaves the normal unchanged. A
            // rate of 5 at a 0.02 step gives 1 - e^-0.1, about 0.095.
            float normalBlend = normalSpeed <= 0f
                ? 0f
                : 1f - Mathf.Exp(
                    -normalSpeed * Time.fixedDeltaTime
                );

            // Height moves by at most maxVerticalSpeed times the step, for example 2.4 * 0.02 =
            // 0.048 per step.
            float newY = Mathf.MoveTowards(
                smoothedGroundPoint.y,
                point.y,
                maxVerticalSpeed * Time.fixedDeltaTime
            );

            // Only the height is smoothed; x and z are taken straight from the new point.
            smoothedGroundPoint = new Vector3(
                point.x,
                newY,
                point.z
            );

            smoothedGroundNormal = Vector3.Slerp(
                smoothedGroundNormal,
                normal,
                normalBlend
            ).normalized;
        }


        /// <summary>
        /// Answers whether the player can rise to targetFeetY without hitting a ceiling. It sweeps
        /// a sphere upward from head height over the rise needed and fails on the first
        /// downward-facing surface that does not belong to a player rig. A rise of 2 cm or less
        /// needs no cast.
        /// </summary>
        private bool HasAirWalkUpwardClearance(
            Vector3 feetPosition,
            float targetFeetY)
        {
            float riseNeeded = targetFeetY - feetPosition.y;

            if (riseNeeded <= 0.02f)
            {
                return true;
            }

            float bodyHeight = Mathf.Max(
                headToFeetDistance,
                0.15f
            );

            // The probe radius is 55% of the capsule radius, kept between 0.045 and 0.12.
            float clearanceRadius = Mathf.Clamp(
                playerCapsuleRadius * 0.55f,
                0.045f,
                0.12f
            );

            // The sphere starts one radius below head height, but never lower than one radius
            // above the feet. For example, a body height of 1.7 and a radius of 0.1 start it at
            // 1.6 above the feet.
            Vector3 start =
                feetPosition
                + Vector3.up * Mathf.Max(
                    clearanceRadius,
                    bodyHeight - clearanceRadius
                );

            // The cast checks all layers and ignores triggers, and its length equals the rise
            // needed. The result buffer is shared with HasAirWalkGuideHeadroom, and hits beyond
            // the buffer's length are not reported.
            int hitCount = Physics.SphereCastNonAlloc(
                start,
                clearanceRadius,
                Vector3.up,
                airWalkClearanceHitBuffer,
                riseNeeded,
                ~0,
                QueryTriggerInteraction.Ignore
            );

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = airWalkClearanceHitBuffer[i];
                Collider collider = hit.collider;

                if (collider == null)
                {
                    continue;
                }

                // Colliders of the local player's rig, or under any PhysicsRig component, are
                // skipped so the player's own body never blocks the rise.
                if (BoneLib.Player.PhysicsRig != null
                    && collider.transform.IsChildOf(
                        BoneLib.Player.PhysicsRig.transform
                    ))
                {
                    continue;
                }

                if (collider.GetComponentInParent<
                        Il2CppSLZ.Marrow.PhysicsRig>() != null)
                {
                    continue;
                }

                // Only surfaces whose normal points more than about 20 degrees below horizontal
                // block the rise. Hits on walls and floors are ignored.
                if (hit.normal.y < -0.35f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Records once whether the controller rig is enabled, and does nothing again until
        /// ClearControllerRigRecoveryState runs. A negative recoveryWindow, the default, gives a
        /// window that never expires. The scene handle and physics rig id are stored so
        /// UpdateControllerRigRecovery can tell when the rig was replaced.
        /// </summary>
        private void CaptureControllerRigEnabledState(float recoveryWindow = -1f)
        {
            if (controllerRigStateCaptured)
            {
                return;
            }

            // With no rig, nothing is captured, so the restore and update methods stay idle.
            if (BoneLib.Player.ControllerRig == null)
            {
                return;
            }

            controllerRigWasEnabled =
                BoneLib.Player.ControllerRig.enabled;
            controllerRigStateCaptured = true;
            controllerRigRecoveryUntil = recoveryWindow < 0f
                ? float.PositiveInfinity
                : Time.time + recoveryWindow;
            controllerRigDisabledSince = -1f;
            controllerRigRecoverySceneHandle =
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // An id of 0 stands for "no physics rig known" throughout the recovery methods.
            controllerRigRecoveryPhysicsRigId =
                BoneLib.Player.PhysicsRig != null
                    ? BoneLib.Player.PhysicsRig.GetInstanceID()
                    : 0;
            controllerRigRecoveryAttempts = 0;
        }

        /// <summary>
        /// Turns the rig back on if it was enabled at capture and is off now. With
        /// keepRecoveryWindow, the captured state stays alive for PostNoClipRecoveryWindow more
        /// seconds so UpdateControllerRigRecovery can keep watching. Otherwise all recovery state
        /// is cleared.
        /// </summary>
        private void RestoreControllerRigEnabledState(
            bool keepRecoveryWindow = false)
        {
            if (!controllerRigStateCaptured)
            {
                return;
            }

            // If the rig was enabled at capture but is missing now, the method returns without
            // clearing, so the captured state waits for a later call.
            if (controllerRigWasEnabled
                && BoneLib.Player.ControllerRig == null)
            {
                return;
            }

            try
            {
                if (controllerRigWasEnabled
                    && BoneLib.Player.ControllerRig != null
                    && !BoneLib.Player.ControllerRig.enabled)
                {
                    BoneLib.Player.ControllerRig.enabled = true;
                }
            }
            catch (System.Exception e)
            {
                // Only the message is logged. Execution continues into the window and clear
                // handling below.
                MelonLogger.Warning(
                    "Controller rig recovery error: "
                    + e.Message
                );
            }

            if (keepRecoveryWindow && controllerRigWasEnabled)
            {
                controllerRigRecoveryUntil =
                    Time.time + PostNoClipRecoveryWindow;
                controllerRigDisabledSince = -1f;
                controllerRigRecoverySceneHandle =
                    UnityEngine.SceneManagement.SceneManager
                        .GetActiveScene()
                        .handle;
                controllerRigRecoveryPhysicsRigId =
                    BoneLib.Player.PhysicsRig != null
                        ? BoneLib.Player.PhysicsRig.GetInstanceID()
                        : 0;
                controllerRigRecoveryAttempts = 0;
                return;
            }

            // This is reached when no window is kept or when the rig was disabled at capture,
            // because there is nothing to recover then.
            ClearControllerRigRecoveryState();
        }

        /// <summary>
        /// Call before a scene change. It drops state that has nothing to recover. Otherwise it
        /// extends the window and resets the timer and attempt counter.
        /// </summary>
        private void PrepareControllerRigRecoveryForSceneChange()
        {
            if (!controllerRigStateCaptured
                || !controllerRigWasEnabled)
            {
                ClearControllerRigRecoveryState();
                return;
            }

            controllerRigRecoveryUntil =
                Time.time + PostNoClipRecoveryWindow;
            controllerRigDisabledSince = -1f;
            // During a scene transition the old active-scene handle often stays
            // unchanged while Unity destroys and rebuilds the player rig. Clear
            // the captured identifiers so the next valid rig is accepted.
            controllerRigRecoverySceneHandle = -1;
            controllerRigRecoveryPhysicsRigId = 0;
            controllerRigRecoveryAttempts = 0;
        }

        /// <summary>
        /// Call after a scene change. It stamps the new scene handle and rig id and restarts the
        /// window so recovery watches the rebuilt rig. It has no effect unless the rig was captured
        /// as enabled.
        /// </summary>
        private void RebindControllerRigRecoveryAfterSceneChange()
        {
            if (!controllerRigStateCaptured
                || !controllerRigWasEnabled)
            {
                return;
            }

            controllerRigRecoveryUntil =
                Time.time + PostNoClipRecoveryWindow;
            controllerRigDisabledSince = -1f;
            controllerRigRecoverySceneHandle =
                UnityEngine.SceneManagement.SceneManager
                    .GetActiveScene()
                    .handle;
            controllerRigRecoveryPhysicsRigId =
                BoneLib.Player.PhysicsRig != null
                    ? BoneLib.Player.PhysicsRig.GetInstanceID()
                    : 0;
            controllerRigRecoveryAttempts = 0;
        }

        // Re-enables the ControllerRig if it stays disabled for longer than the
        // grace period after NoClip or Wall Transfer ends, within a bounded
        // recovery window and a limited number of attempts.
        private void UpdateControllerRigRecovery()
        {
            if (!controllerRigStateCaptured)
            {
                return;
            }

            // State ends once the window passes or when the rig was disabled at capture. A window
            // of PositiveInfinity never expires.
            if (!controllerRigWasEnabled
                || Time.time > controllerRigRecoveryUntil)
            {
                ClearControllerRigRecoveryState();
                return;
            }

            int activeScene =
                UnityEngine.SceneManagement.SceneManager
                    .GetActiveScene()
                    .handle;
            int activePhysicsRig =
                BoneLib.Player.PhysicsRig != null
                    ? BoneLib.Player.PhysicsRig.GetInstanceID()
                    : 0;

            // The rig counts as replaced when the scene handle differs, or when both ids are known
            // and differ. After PrepareControllerRigRecoveryForSceneChange sets the handle to -1,
            // the next call always takes this path and adopts the current scene and rig.
            bool rigReplaced =
                activeScene != controllerRigRecoverySceneHandle
                || (
                    controllerRigRecoveryPhysicsRigId != 0
                    && activePhysicsRig != 0
                    && activePhysicsRig != controllerRigRecoveryPhysicsRigId
                );

            if (rigReplaced)
            {
                controllerRigRecoverySceneHandle = activeScene;
                controllerRigRecoveryPhysicsRigId = activePhysicsRig;
                controllerRigDisabledSince = -1f;
                controllerRigRecoveryAttempts = 0;
                // Some scene transitions do not supply the current rig during
                // OnSceneWasInitialized. Defer rig-instance validation until a
                // rig actually exists, while keeping the recovery window anchored
                // to the real rig instance.
                return;
            }

            // A rig appearing after an unknown id is adopted, and the method returns without
            // acting on this call.
            if (controllerRigRecoveryPhysicsRigId == 0
                && activePhysicsRig != 0)
            {
                controllerRigRecoveryPhysicsRigId = activePhysicsRig;
                controllerRigDisabledSince = -1f;
                return;
            }

            // No recovery while NoClip or wall transfer is active or no rig exists. The disabled
            // timer is left as it is here.
            if (noclipEnabled
                || wallTransferActive
                || BoneLib.Player.ControllerRig == null)
            {
                return;
            }

            // Any call that finds the rig enabled resets the timer, so only a continuous disabled
            // stretch counts toward the grace period.
            if (BoneLib.Player.ControllerRig.enabled)
            {
                controllerRigDisabledSince = -1f;
                return;
            }

            // The first call that sees the rig disabled only starts the timer, so re-enabling
            // needs a later call.
            if (controllerRigDisabledSince < 0f)
            {
                controllerRigDisabledSince = Time.time;
                return;
            }

            if (Time.time - controllerRigDisabledSince
                < ControllerRigDisabledGrace)
            {
                return;
            }

            // Once the attempt limit is reached, this returns on every call until the window
            // expires and clears the state.
            if (controllerRigRecoveryAttempts >= MaximumControllerRigRecoveryAttempts)
            {
                return;
            }

            try
            {
                // The counter rises only when enabling does not throw, and the timer resets so
                // another disabled stretch must outlast the grace period again.
                BoneLib.Player.ControllerRig.enabled = true;
                controllerRigRecoveryAttempts++;
                controllerRigDisabledSince = -1f;
                MelonLogger.Warning(
                    "Recovered ControllerRig locomotion after it remained disabled for "
                    + ControllerRigDisabledGrace.ToString("0")
                    + " seconds following NoClip/trigger traversal."
                );
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning(
                    "Controller rig delayed recovery error: "
                    + e.Message
                );
            }
        }

        /// <summary>
        /// Sets every recovery field back to the uncaptured values: false, -1 for times and scene
        /// handle, and 0 for rig id and attempts. After this, CaptureControllerRigEnabledState can
        /// record a fresh state.
        /// </summary>
        private void ClearControllerRigRecoveryState()
        {
            controllerRigStateCaptured = false;
            controllerRigWasEnabled = false;
            controllerRigRecoveryUntil = -1f;
            controllerRigDisabledSince = -1f;
            controllerRigRecoverySceneHandle = -1;
            controllerRigRecoveryPhysicsRigId = 0;
            controllerRigRecoveryAttempts = 0;
        }
        
        /// <summary>
        /// A lower score wins. On a tie the current best is kept, and with no current best any
        /// candidate is accepted.
        /// </summary>
        private bool IsAirWalkCandidatePreferred(
            float candidateScore,
            float currentBestScore,
            bool hasCurrentBest)
        {
            if (!hasCurrentBest || candidateScore < currentBestScore)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks for a ceiling along the straight path from the feet to the target at the target
        /// feet height. At each sample point it sweeps a short sphere up from head height and fails
        /// on any downward-facing surface that does not belong to a player rig.
        /// </summary>
        private bool HasAirWalkGuideHeadroom(
            Vector3 startFeet,
            Vector3 targetPoint,
            float targetFeetY)
        {
            float bodyHeight = Mathf.Max(
                headToFeetDistance,
                0.15f
            );

            // The radius here is 50% of the capsule radius, kept between 0.045 and 0.1, slightly
            // tighter than the upward check.
            float clearanceRadius = Mathf.Clamp(
                playerCapsuleRadius * 0.5f,
                0.045f,
                0.1f
            );

            // Each upward sweep is 1.5 radii long with a floor of 0.1.
            float sampleSpacing = Mathf.Max(
                clearanceRadius * 1.5f,
                0.1f
            );

            Vector3 guidedPoint = new Vector3(
                targetPoint.x,
                targetFeetY,
                targetPoint.z
            );

            // Samples are about 0.3 apart, with 1 to 24 steps. A 1.0 path gives ceil(3.33) = 4
            // steps, and a path longer than 7.2 is spread over 24 steps, so its samples lie
            // farther apart.
            int steps = Mathf.Clamp(
                Mathf.CeilToInt(
                    Vector3.Distance(startFeet, guidedPoint)
                    / 0.3f
                ),
                1,
                24
            );

            // The loop includes both ends, so steps + 1 positions are tested, from the start feet
            // to the guided point.
            for (int stepIndex = 0; stepIndex <= steps; stepIndex++)
            {
                float fraction = (float)stepIndex / steps;

                Vector3 center = Vector3.Lerp(
                    startFeet,
                    guidedPoint,
                    fraction
                )
                + Vector3.up
                    * Mathf.Max(
                        clearanceRadius,
                        bodyHeight - clearanceRadius
                    );

                int hitCount = Physics.SphereCastNonAlloc(
                    center,
                    clearanceRadius,
                    Vector3.up,
                    airWalkClearanceHitBuffer,
                    sampleSpacing,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );

                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = airWalkClearanceHitBuffer[i];
                    Collider collider = hit.collider;

                    if (collider == null)
                    {
                        continue;
                    }

                    if (BoneLib.Player.PhysicsRig != null
                        && collider.transform.IsChildOf(
                            BoneLib.Player.PhysicsRig.transform
                        ))
                    {
                        continue;
                    }

                    if (collider.GetComponentInParent<
                            Il2CppSLZ.Marrow.PhysicsRig>() != null)
                    {
                        continue;
                    }

                    // The ceiling rule and the rig exclusions above match
                    // HasAirWalkUpwardClearance.
                    if (hit.normal.y < -0.35f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The sweep from head height is run only when the target is more than 2 cm above the feet.
        /// The path headroom check always runs and decides the result.
        /// </summary>
        private bool HasAirWalkTargetClearance(
            Vector3 feetPosition,
            Vector3 targetPoint,
            float targetFeetY)
        {
            if (targetFeetY > feetPosition.y + 0.02f
                && !HasAirWalkUpwardClearance(
                    feetPosition,
                    targetFeetY
                ))
            {
                return false;
            }

            return HasAirWalkGuideHeadroom(
                feetPosition,
                targetPoint,
                targetFeetY
            );
        }

        /// <summary>
        /// Subtracts one shared velocity from every non-kinematic body returned by
        /// GetCachedRigRigidbodies. This keeps the bodies' motion relative to each other. A shared
        /// velocity with magnitude of 0.001 or less is ignored.
        /// </summary>
        private void AdjustRigCommonVelocity(Vector3 commonVelocity)
        {
            if (BoneLib.Player.PhysicsRig == null
                || commonVelocity.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            foreach (Rigidbody rb in GetCachedRigRigidbodies())
            {
                // Null and kinematic bodies are skipped.
                if (rb == null || rb.isKinematic)
                {
                    continue;
                }

                Vector3 velocity =
                    rb.velocity - commonVelocity;

                rb.velocity = velocity;
            }
        }

        /// <summary>
        /// Any solid collider outside the player rig counts as blocking. A null collider, a
        /// trigger, or the absence of a physics rig gives false. If a hierarchy check throws, the
        /// exception is swallowed and the collider is treated as blocking.
        /// </summary>
        private bool IsWallTransferBlockingCollider(Collider collider)
        {
            if (collider == null
                || BoneLib.Player.PhysicsRig == null
                || collider.isTrigger)
            {
                return false;
            }

            try
            {
                if (collider.transform.IsChildOf(
                        BoneLib.Player.PhysicsRig.transform))
                {
                    return false;
                }

                if (collider.GetComponentInParent<
                        Il2CppSLZ.Marrow.PhysicsRig>() != null)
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
        /// Measures how far the enabled, solid colliders of the rig and both hands reach
        /// horizontally and upward from the feet, then pads both by contactProbe. The radius is
        /// clamped between max(capsule, 0.06) and max(bodyHeight * 0.7, 0.65). The height is at
        /// least bodyHeight and at most bodyHeight * 1.2 + 0.12.
        /// </summary>
        private void MeasureWallTransferBodyEnvelope()
        {
            // With no feet or rig, the previous envelope values are kept.
            Transform feet = GetFeetTransform();

            if (feet == null || BoneLib.Player.PhysicsRig == null)
            {
                return;
            }

            try
            {
                float bodyHeight = Mathf.Max(headToFeetDistance, 0.15f);
                // The radius starts from the larger of the capsule radius and 12% of body height.
                // For example, 1.7 gives at least 0.204.
                float maxRadius = Mathf.Max(playerCapsuleRadius, bodyHeight * 0.12f);
                float maxHeight = bodyHeight;
                // Colliders under inactive objects are included. A collider found under both the
                // rig and a hand may appear twice, which changes nothing because only maxima are
                // taken.
                System.Collections.Generic.List<Collider> checkedColliders =
                    new System.Collections.Generic.List<Collider>();

                checkedColliders.AddRange(
                    BoneLib.Player.PhysicsRig.GetComponentsInChildren<Collider>(true));

                if (BoneLib.Player.LeftHand != null
                    && BoneLib.Player.LeftHand.transform != null)
                {
                    checkedColliders.AddRange(
                        BoneLib.Player.LeftHand.transform
                            .GetComponentsInChildren<Collider>(true));
                }

                if (BoneLib.Player.RightHand != null
                    && BoneLib.Player.RightHand.transform != null)
                {
                    checkedColliders.AddRange(
                        BoneLib.Player.RightHand.transform
                            .GetComponentsInChildren<Collider>(true));
                }


                for (int i = 0; i < checkedColliders.Count; i++)
                {
                    Collider entry = checkedColliders[i];

                    if (entry == null || !entry.enabled || entry.isTrigger)
                    {
                        continue;
                    }

                    Bounds bounds = entry.bounds;

                    // Colliders with zero-size bounds are skipped so they do not add a radius at
                    // the feet.
                    if (bounds.size.sqrMagnitude < 0.000001f)
                    {
                        continue;
                    }

                    // For each axis, the farther edge of the world-aligned bounds from the feet is
                    // used, and the two combine as a corner distance. For example, dx 0.3 and dz
                    // 0.4 give 0.5.
                    float dx = Mathf.Max(
                        Mathf.Abs(bounds.min.x - feet.position.x),
                        Mathf.Abs(bounds.max.x - feet.position.x));
                    float dz = Mathf.Max(
                        Mathf.Abs(bounds.min.z - feet.position.z),
                        Mathf.Abs(bounds.max.z - feet.position.z));

                    maxRadius = Mathf.Max(
                        maxRadius,
                        Mathf.Sqrt(dx * dx + dz * dz)
                    );
                    // The height is the top of each collider's bounds above the feet.
                    maxHeight = Mathf.Max(
                        maxHeight,
                        bounds.max.y - feet.position.y
                    );
                }

                // The padding is 4.5% of body height, kept between 0.055 and 0.085. For example,
                // 1.7 gives 0.0765.
                float contactProbe = Mathf.Clamp(
                    bodyHeight * 0.045f,
                    0.055f,
                    0.085f);
                float radiusCap = Mathf.Max(
                    bodyHeight * 0.7f,
                    0.65f
                );

                // For example, with body height 1.7 and a measured reach of 0.5, 0.5765 lies
                // between the floor and the cap of max(1.19, 0.65), so it is used unchanged.
                wallTransferBodyRadius = Mathf.Clamp(
                    maxRadius + contactProbe,
                    Mathf.Max(playerCapsuleRadius, 0.06f),
                    radiusCap
                );

                // For example, with body height 1.7 and a measured top of 1.9, min(1.9765, 2.16)
                // gives 1.9765.
                wallTransferBodyHeight = Mathf.Max(
                    bodyHeight,
                    Mathf.Min(
                        maxHeight + contactProbe,
                        bodyHeight * 1.2f + 0.12f
                    )
                );
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning(
                    "Wall Transfer body envelope measurement error: "
                    + e.Message
                );

                // If measuring throws, the radius becomes the capsule radius plus 0.08 with a
                // floor of 0.24, and the height falls back to body height.
                wallTransferBodyRadius = Mathf.Max(
                    playerCapsuleRadius + 0.08f,
                    0.24f
                );
                wallTransferBodyHeight = Mathf.Max(
                    headToFeetDistance,
                    0.15f
                );
            }
        }

        /// <summary>
        /// Moves the physics rig root by delta and then writes each child body's transform pose
        /// into its Rigidbody. This keeps the physics state matching the moved transforms. Deltas
        /// with magnitude of 0.0001 or less are ignored.
        /// </summary>
        private void ApplyWallTransferRigDelta(Vector3 delta)
        {
            if (BoneLib.Player.PhysicsRig == null
                || delta.sqrMagnitude <= 0.00000001f)
            {
                return;
            }

            bool rootMoved = false;
            try
            {
                BoneLib.Player.PhysicsRig.transform.position += delta;
                // Set right after the move so the fallback can tell whether the root has already
                // moved.
                rootMoved = true;
                // Pushes the root move into the physics scene before the child poses are copied.
                UnityEngine.Physics.SyncTransforms();

                Rigidbody[] bodies =
                    BoneLib.Player.PhysicsRig
                        .GetComponentsInChildren<Rigidbody>(true);

                foreach (Rigidbody body in bodies)
                {
                    if (body == null)
                    {
                        continue;
                    }

                    // Each body's physics position and rotation are set from its transform, which
                    // now includes the moved root.
                    body.position = body.transform.position;
                    body.rotation = body.transform.rotation;
                }

                UnityEngine.Physics.SyncTransforms();
            }
            catch (System.Exception e)
            {
                MelonLogger.Error(
                    "Wall Transfer rig synchronization error: "
                    + e.Message
                );

                // If the full sync throws before the root has moved, the delta is applied through
                // ApplyRigDelta instead; a root already moved is not moved twice.
                if (!rootMoved)
                {
                    ApplyRigDelta(delta);
                }
                // A final sync runs whether or not the fallback was used.
                UnityEngine.Physics.SyncTransforms();
            }
        }



    }
}
