/*
 * Gathers a jump request from Unity's input axes and keys, and from the right-hand VR controller
 * through reflection. It builds a BoneMenu page tree whose callbacks change movement,
 * ground-detector, air-walk and wall-transfer settings and save them. It also switches modes and
 * supplies small helpers for planar direction, rig displacement and ground lookup. ReadJumpButton
 * calls SearchJumpBinding once, which caches a field and a property found by name on the
 * controller's runtime type, and later reads reuse those members. TryCreateBoneMenu is guarded by
 * menuCreated, so it can be called repeatedly until the menu root exists. The toggles share flags
 * such as customGrounded, hasSmoothedGround and squareMapReady with the rest of the partial class
 * and reset them when a mode flips.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using BoneLib;
using BoneLib.BoneMenu;

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        private bool ReadJumpButton()
        {
            // The result is an OR over three independent sources, and each sits in its own try
            // block so that one failing input path does not stop the others from being read.
            bool requested = false;

            // Keep the keyboard test key available too.
            try
            {
                if (Input.GetButtonDown("Jump"))
                {
                    requested = true;
                }
            }
            catch { }

            try
            {
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    requested = true;
                }
            }
            catch { }

            try
            {
                // The search runs only once, and whatever members it found, possibly none, are
                // reused on every later call.
                if (!jumpBindingSearched)
                {
                    SearchJumpBinding();
                }

                Hand hand = BoneLib.Player.RightHand;

                // With no hand or controller, only the Unity input results gathered above decide
                // the outcome.
                if (hand == null || hand.Controller == null)
                {
                    return requested;
                }

                object controller = hand.Controller;

                if (aButtonDownField != null)
                {
                    // GetValue returns a boxed object, and only a boxed true sets the request;
                    // null, false or a non-bool value leaves it unchanged. The field and the
                    // property are both checked, and either one being true is enough.
                    object raw = aButtonDownField.GetValue(controller);

                    if (raw is bool b && b)
                    {
                        requested = true;
                    }
                }

                if (aButtonDownProperty != null)
                {
                    object raw = aButtonDownProperty.GetValue(controller);

                    if (raw is bool b && b)
                    {
                        requested = true;
                    }
                }
            }
            catch { }

            return requested;
        }

        private void SearchJumpBinding()
        {
            // The flag is set before anything can fail or return early, so a missing hand or a
            // reflection error never causes the lookup to repeat on later frames.
            jumpBindingSearched = true;

            try
            {
                Hand hand = BoneLib.Player.RightHand;

                if (hand == null || hand.Controller == null)
                {
                    return;
                }

                // The instance's runtime type is inspected, so members declared on a more derived
                // controller type are also found.
                Type t = ((object)hand.Controller).GetType();

                // Instance members are searched whether public or not. Two field spellings are
                // tried, then two property spellings, and any of the four lookups may stay null.
                aButtonDownField = t.GetField("_aButtonDown",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (aButtonDownField == null)
                {
                    aButtonDownField = t.GetField("aButtonDown",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                }

                aButtonDownProperty = t.GetProperty("_aButtonDown",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (aButtonDownProperty == null)
                {
                    aButtonDownProperty = t.GetProperty("AButtonDown",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                }

            }
            catch { }
        }

        private void TryCreateBoneMenu()
        {
            if (menuCreated)
            {
                return;
            }

            try
            {
                // Returning here leaves menuCreated false, so a later call retries once BoneMenu's
                // root page exists.
                if (Page.Root == null)
                {
                    return;
                }

                mainPage = Page.Root.CreatePage("NoClip V4", Color.cyan, 0, true);
                // NoClip is a function button rather than a bool, so each press flips the current
                // state through SetNoClipState, and the log reads the new value.
                mainPage.CreateFunction("NoClip", Color.cyan, () => {
                    SetNoClipState(!noclipEnabled);
                    MelonLogger.Msg("MENU: NoClip toggled " + (noclipEnabled ? "ON" : "OFF"));
                });
                mainPage.CreateBool("Ground Detector", Color.green, groundDetectorEnabled, (value) => {
                    SetGroundDetectorState(value);
                });
                mainPage.CreateBool("Air Walk", Color.yellow, airWalkEnabled, (value) => {
                    SetAirWalkState(value);
                });
                // Unlike the other two toggles, this one only stores and saves the flag, with no
                // other state reset.
                mainPage.CreateBool("Wall Transfer", Color.magenta, wallTransferEnabled, (value) => {
                    wallTransferEnabled = value;
                    SavePersistentSettings();
                });

                Page movementPage = mainPage.CreatePage("Movement", Color.white, 0, true);
                // The arguments after the start value are step, minimum and maximum. Each callback
                // re-applies the minimum with Mathf.Max, so the stored value never drops below it:
                // a value of 0.5 becomes 1.
                movementPage.CreateFloat("Move Speed", Color.white, movementSpeed, 0.25f, 1f, float.MaxValue, (value) => {
                    movementSpeed = Mathf.Max(value, 1f);
                    SavePersistentSettings();
                });
                movementPage.CreateFloat("Acceleration", Color.white, movementAcceleration, 0.5f, 2f, float.MaxValue, (value) => {
                    movementAcceleration = Mathf.Max(value, 2f);
                    SavePersistentSettings();
                });
                movementPage.CreateFloat("Deceleration", Color.white, movementDeceleration, 1f, 5f, float.MaxValue, (value) => {
                    movementDeceleration = Mathf.Max(value, 5f);
                    SavePersistentSettings();
                });
                movementPage.CreateFloat("Air Control", Color.white, airControl, 0.05f, 0f, float.MaxValue, (value) => {
                    airControl = Mathf.Max(value, 0f);
                    SavePersistentSettings();
                });
                movementPage.CreateFloat("Jump Height", Color.white, jumpVelocity, 0.25f, 3.5f, float.MaxValue, (value) => {
                    jumpVelocity = Mathf.Max(value, 3.5f);
                    SavePersistentSettings();
                });

                Page detectorPage = mainPage.CreatePage("Ground Detector", Color.green, 0, true);
                detectorPage.CreateFunction("Refresh Layer Mask", Color.white, () => {
                    RefreshGroundMaskNow();
                });
                // Clearing squareMapReady makes the map rebuild under the new setting instead of
                // reusing one built under the old setting.
                detectorPage.CreateBool("Square Ground Map", Color.green, squareGroundMapEnabled, (value) => {
                    squareGroundMapEnabled = value;
                    squareMapReady = false;
                    SavePersistentSettings();
                });
                detectorPage.CreateBool("Map Always On", Color.green, squareGroundMapAlwaysOn, (value) => {
                    squareGroundMapAlwaysOn = value;
                    SavePersistentSettings();
                });
                detectorPage.CreateFloat("Map Size", Color.white, squareGroundMapSize, 0.25f, 1.5f, 10f, (value) => {
                    // Size is held between 1.5 and 10, and changing it also marks the map as not
                    // ready.
                    squareGroundMapSize = Mathf.Clamp(value, 1.5f, 10f);
                    squareMapReady = false;
                    SavePersistentSettings();
                });

                Page airWalkPage = mainPage.CreatePage("Air Walk", Color.yellow, 0, true);
                airWalkPage.CreateFloat("Guide Speed (m/s)", Color.white, airWalkAssistSpeed, 0.25f, 0.5f, float.MaxValue, (value) => {
                    airWalkAssistSpeed = Mathf.Max(value, 0.5f);
                    SavePersistentSettings();
                });
                airWalkPage.CreateFloat("Horizontal Guide Range (m)", Color.white, airWalkHorizontalGuideRange, 0.5f, 0.5f, float.MaxValue, (value) => {
                    airWalkHorizontalGuideRange = Mathf.Max(value, 0.5f);
                    SavePersistentSettings();
                });
                airWalkPage.CreateFloat("Vertical Guide Range (+/- m)", Color.white, airWalkVerticalGuideRange, 0.25f, 0.25f, float.MaxValue, (value) => {
                    airWalkVerticalGuideRange = Mathf.Max(value, 0.25f);
                    SavePersistentSettings();
                });
                airWalkPage.CreateFloat("Guide Path Width (m)", Color.white, airWalkGuidePathWidth, 0.1f, 0.25f, float.MaxValue, (value) => {
                    airWalkGuidePathWidth = Mathf.Max(value, 0.25f);
                    SavePersistentSettings();
                });
                airWalkPage.CreateBool("Look-Down Descent", Color.yellow, airWalkLookDownDescentEnabled, (value) => {
                    airWalkLookDownDescentEnabled = value;
                    SavePersistentSettings();
                });
                airWalkPage.CreateFloat("Descent Angle (degrees)", Color.white, airWalkDescentAngle, 5f, 5f, 90f, (value) => {
                    // The angle snaps to a multiple of 5 before clamping. For example, 37 becomes
                    // 37/5 = 7.4, rounds to 7 and gives 35; 92 becomes 90; 2 rounds to 0 and is
                    // clamped up to 5.
                    airWalkDescentAngle = Mathf.Clamp(Mathf.Round(value / 5f) * 5f, 5f, 90f);
                    SavePersistentSettings();
                });

                Page transferPage = mainPage.CreatePage("Wall Transfer", Color.magenta, 0, true);
                transferPage.CreateFloat("Wall Detection", Color.white, wallDetectionDistance, 0.1f, 0.5f, float.MaxValue, (value) => {
                    wallDetectionDistance = Mathf.Max(value, 0.5f);
                    SavePersistentSettings();
                });
                transferPage.CreateFloat("Wall Clearance", Color.white, wallClearance, 0.02f, 0.03f, float.MaxValue, (value) => {
                    wallClearance = Mathf.Max(value, 0.03f);
                    SavePersistentSettings();
                });
                transferPage.CreateFloat("Search Distance", Color.white, wallScanDistance, 0.25f, 1f, float.MaxValue, (value) => {
                    wallScanDistance = Mathf.Max(value, 1f);
                    SavePersistentSettings();
                });
                transferPage.CreateFloat("Search Step", Color.white, wallScanStep, 0.05f, 0.08f, 0.2f, (value) => {
                    wallScanStep = Mathf.Clamp(value, 0.08f, 0.2f);
                    SavePersistentSettings();
                });
                transferPage.CreateFunction("Transfer Now", Color.magenta, () => {
                    // This only raises a request flag for code elsewhere to act on, and
                    // SetNoClipState clears the flag whenever noclip is switched.
                    wallTransferRequested = true;
                });

                Page presetsPage = mainPage.CreatePage("Presets", Color.cyan, 0, true);
                // Each button passes a fixed preset index from 0 to 3 to ApplyPreset.
                presetsPage.CreateFunction("Default", Color.white, () => { ApplyPreset(0); });
                presetsPage.CreateFunction("Fast", Color.white, () => { ApplyPreset(1); });
                presetsPage.CreateFunction("Precision", Color.white, () => { ApplyPreset(2); });
                presetsPage.CreateFunction("Stable Ground", Color.white, () => { ApplyPreset(3); });

                // If any call above throws, this line is skipped and the error is logged, so the
                // next call attempts creation again.
                menuCreated = true;
                MelonLogger.Msg("BoneLib NoClip V4 menu created.");
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("BoneLib menu creation error: " + e.Message);
            }
        }

        private void SetGroundDetectorState(bool enabled)
        {
            // Setting the same value is a no-op, with no save and no reset.
            if (groundDetectorEnabled == enabled)
            {
                return;
            }

            groundDetectorEnabled = enabled;
            SavePersistentSettings();
            ResetGroundSupportStability();
            hasSmoothedGround = false;
            squareMapReady = false;
            // Every per-cell sample flag is cleared so the map holds no samples from before the
            // switch.
            System.Array.Clear(squareMapHasSample, 0, squareMapHasSample.Length);
            customGrounded = false;

            if (enabled)
            {
                BuildGroundMask();
                // Mask refreshing is scheduled to start now and continue for five seconds. For
                // example, at Time.time 12 the window runs until 17.
                nextMaskRefreshTime = Time.time;
                maskRefreshUntil = Time.time + 5f;
                MelonLogger.Msg("GROUND DETECTOR: ON");
            }
            else
            {
                MelonLogger.Msg("GROUND DETECTOR: OFF");
            }
        }

        private void RefreshGroundMaskNow()
        {
            // This does the same mask rebuild and refresh scheduling as enabling the detector, but
            // it leaves the setting and the map samples untouched.
            BuildGroundMask();
            nextMaskRefreshTime = Time.time;
            maskRefreshUntil = Time.time + 5f;
            hasSmoothedGround = false;
            ResetGroundSupportStability();
        }

        private void SetNoClipState(bool enabled)
        {
            // A repeated value returns early, so the transient state below is reset only on a real
            // change.
            if (noclipEnabled == enabled)
            {
                return;
            }

            noclipEnabled = enabled;
            SavePersistentSettings();
            // Movement state is cleared in both directions so that no velocity, jump or pending
            // transfer carries over into the new mode.
            customGrounded = false;
            hasSmoothedGround = false;
            jumpActive = false;
            jumpRequested = false;
            wallTransferRequested = false;
            currentMoveVelocity = Vector3.zero;

            if (enabled)
            {
                // The controller rig state is captured before EnableNoClip runs, so it can be
                // restored when noclip is turned off.
                CaptureControllerRigEnabledState(-1f);
                UpdatePlayerMeasurements(); // Re-calculate based on actual height when activating
                EnableNoClip();
                MelonLogger.Msg("NOCLIP STATE: ON");
            }
            else
            {
                // Temporary transfer colliders are restored before DisableNoClip, and the rig's
                // enabled state is restored after it.
                if (temporaryTransferColliders != null)
                {
                    RestoreTemporaryTransferColliders();
                }

                DisableNoClip();
                RestoreControllerRigEnabledState(true);
                MelonLogger.Msg("NOCLIP STATE: OFF");
            }
        }

        private Vector3 GetPlanarLookDirection()
        {
            // The fallback order is head forward, then physics rig forward, then world forward.
            Vector3 look = Vector3.forward;
            try
            {
                if (BoneLib.Player.Head != null)
                {
                    look = BoneLib.Player.Head.forward;
                }
                else if (BoneLib.Player.PhysicsRig != null)
                {
                    look = BoneLib.Player.PhysicsRig.transform.forward;
                }
            }
            catch { }

            // Looking almost straight up or down flattens to a near-zero vector, with length under
            // 0.01. World forward is returned in that case instead of normalizing a vector too
            // short to give a reliable direction.
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                return Vector3.forward;
            }

            return look.normalized;
        }

        private Vector3 GetPlanarMovementDirection()
        {
            Vector3 forward = GetPlanarLookDirection();
            // The cross product of up with forward gives the right-hand axis. For forward (0,0,1)
            // it is (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // Stick y maps to forward and stick x to right. A stick at (0.5, 0.5) while facing +z
            // gives (0.5,0,0.5), which normalizes to about (0.707,0,0.707), so only the direction
            // survives and not the stick's magnitude.
            Vector3 move = forward * thumbstickInput.y + right * thumbstickInput.x;
            move.y = 0f;

            if (move.sqrMagnitude >= 0.000001f)
            {
                return move.normalized;
            }

            // When the stick returns to center, keep the last movement direction.
            if (lastMoveDirection.sqrMagnitude > 0.0001f)
            {
                return lastMoveDirection.normalized;
            }

            // This last fallback applies when the stick is centered and no earlier direction is
            // stored.
            return forward;
        }

        private void ApplyRigDelta(Vector3 delta)
        {
            // Deltas shorter than 0.0001 m are skipped, as is any call made without a physics rig.
            if (BoneLib.Player.PhysicsRig == null || delta.sqrMagnitude <= 0.00000001f)
            {
                return;
            }

            try
            {
                // The rig transform is displaced directly rather than through velocity, and an
                // exception here is logged rather than rethrown.
                BoneLib.Player.PhysicsRig.transform.position += delta;
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("Rig movement error: " + e.Message);
            }
        }

        private bool FindGroundAtPosition(Vector3 feetPosition, Vector3 forwardDirection, out Vector3 groundPoint, out Vector3 groundNormal)
        {
            Collider validHit;
            // This overload runs the full lookup and discards the hit collider for callers that
            // only need the point and normal.
            return FindGroundAtPosition(feetPosition, forwardDirection, out groundPoint, out groundNormal, out validHit);
        }
    }
}
