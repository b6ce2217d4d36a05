/*
 * Registers a MelonLoader mod that lets the player walk through geometry by switching off the
 * physics rig's colliders and moving the rig directly. Per-frame OnUpdate reads both B buttons,
 * the thumbstick and a jump button and turns presses into latched flags. OnFixedUpdate consumes
 * those flags in a fixed order: collider restore timers, measurements, wall transfer, noclip
 * movement, jump, ground detector, air walk. The disabled-collider list is shared state:
 * EnableNoClip adds to it, and DisableNoClip, OnLevelUnloaded and unload re-enable and clear it.
 * Level load, unload and scene-handle changes reset the rest of the runtime state.
 */
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using BoneLib;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

[assembly: MelonInfo(typeof(NoClipMod.NoClipMod), "NoClip V4", "4.0.0", "NoClipMod")]

namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        /// <summary>
        /// Left B state from the previous Update, compared on the next frame so a held button fires
        /// the toggle only once.
        /// </summary>
        private bool yWasPressed = false;
        private float lastYPressTime = -10f;
        private bool noclipEnabled = false;
        private bool groundDetectorEnabled = false;

        /// <summary>
        /// Layer bitmask produced by BuildGroundMask; it is zeroed with groundMaskReady on level
        /// setup and unload until the next rebuild.
        /// </summary>
        private int calculatedGroundMask = 0;
        private Vector3 smoothedGroundPoint;
        private Vector3 smoothedGroundNormal = Vector3.up;
        private bool hasSmoothedGround;
        /// <summary>
        /// Active scene handle last seen; OnUpdate compares it every frame and reruns level setup
        /// when it differs.
        /// </summary>
        private int currentSceneHandle = -1;
        private bool groundMaskReady;
        /// <summary>
        /// Until maskRefreshUntil (5 s after level setup or EnableNoClip) the mask is rebuilt every
        /// 0.5 s. After that it is rebuilt every 2 s, and only while ground detector or air walk is
        /// on.
        /// </summary>
        private float nextMaskRefreshTime;
        private float maskRefreshUntil;
        /// <summary>
        /// Defaults to 1.7 until UpdatePlayerMeasurements reads a head-to-feet gap above 0.15.
        /// </summary>
        private float headToFeetDistance = 1.7f;
        private float footSupportDistance = 0.08f;
        private float footSupportRadius = 0.12f;
        private float playerCapsuleRadius = 0.18f;
        /// <summary>
        /// probeRadius, groundClearance, rayDistance, recoveryRange, correctionSpeed and
        /// playerCapsuleRadius are recomputed from body height on every UpdatePlayerMeasurements
        /// call, so these literals only hold before the first measurement.
        /// </summary>
        private float probeRadius = 0.035f;
        private float groundClearance = 0.005f;
        private float rayDistance = 2.5f;
        private float recoveryRange = 0.5f;
        private float correctionSpeed = 2f;
        private float groundPointSmooth = 5.5f;
        private float groundNormalSmooth = 5f;
        private float groundRecoveryGain = 0.72f;
        private const float minimumGroundNormalY = 0.45f;
        /// <summary>
        /// Parallel buffers indexed by probe slot, together with groundProbeColliders, allocated
        /// once here.
        /// </summary>
        private readonly Vector3[] groundProbeOffsets = new Vector3[17];
        private readonly Vector3[] groundProbePoints = new Vector3[17];
        private readonly Vector3[] groundProbeNormals = new Vector3[17];
        private readonly float[] groundProbeWeights = new float[17];
        /// <summary>
        /// jumpActive is not cleared before this time, even if the feet are already moving down.
        /// </summary>
        private float jumpProtectionUntil = -10f;
        private const float JumpProtectionDuration = 0.4f;
        private const float YButtonDoubleTapWindow = 0.35f;

        /// <summary>
        /// Set on a rising edge of the jump button in OnUpdate and cleared in OnFixedUpdate, so a
        /// press between physics steps is kept and several presses collapse into one.
        /// </summary>
        private bool jumpRequested = false;
        private bool customGrounded = false;
        private bool jumpButtonWasDown = false;

        /// <summary>
        /// Reflection handles for the jump button; OnLevelUnloaded nulls them and resets
        /// jumpBindingSearched so OnLevelLoaded searches again.
        /// </summary>
        private System.Reflection.FieldInfo?    aButtonDownField = null;
        private System.Reflection.PropertyInfo? aButtonDownProperty = null;

        /// <summary>
        /// Zeroed whenever hands are missing, no movement mode is on, or a wall transfer is
        /// running, so stale input cannot drive movement.
        /// </summary>
        private Vector2 thumbstickInput = Vector2.zero;
        /// <summary>
        /// A stick magnitude at or below 0.12 counts as no movement input in ApplyNoclipMovement.
        /// </summary>
        private const float StickDeadzone = 0.12f;

        /// <summary>
        /// Cleared in OnFixedUpdate once jumpProtectionUntil has passed and the feet fall faster
        /// than 0.05 m/s.
        /// </summary>
        private bool jumpActive = false;
        private bool jumpBindingSearched = false;

        private bool airWalkEnabled = false;
        private bool wallTransferEnabled = false;
        /// <summary>
        /// While false, OnUpdate calls TryCreateBoneMenu again every frame.
        /// </summary>
        private bool menuCreated = false;
        private bool rightBWasPressed = false;
        /// <summary>
        /// Latched on a right B rising edge and cleared in OnFixedUpdate only when the transfer
        /// actually runs.
        /// </summary>
        private bool wallTransferRequested = false;
        private bool wallTransferActive = false;

        /// <summary>
        /// Planar velocity that ApplyNoclipMovement integrates itself and applies as a per-step
        /// position delta; level setup and unload zero it.
        /// </summary>
        private Vector3 currentMoveVelocity = Vector3.zero;
        private Vector3 lastMoveDirection = Vector3.forward;
        private float movementSpeed = 3.9f;
        /// <summary>
        /// Acceleration rates are in m/s per second passed to MoveTowards; at a 0.02 s step, 18
        /// gives a change of 0.36 m/s per step.
        /// </summary>
        private float movementAcceleration = 18f;
        private float movementDeceleration = 42f;
        private float directionChangeDeceleration = 48f;
        private float movementStopThreshold = 0.015f;
        private float airControl = 0.9f;
        private float jumpVelocity = 5.5f;
        private float airWalkAssistSpeed = 4.5f;
        private float airWalkSearchStep = 0.4f;
        private float airWalkHoldFeetY;
        private bool hasAirWalkHoldHeight;
        private float wallDetectionDistance = 1.8f;
        private float wallScanDistance = 8f;
        private float wallScanStep = 0.15f;
        private float wallClearance = 0.12f;
        private float wallProbeRadius = 0.16f;
        private float wallTransferCooldownUntil;
        private readonly Collider[] transferOverlapBuffer = new Collider[512];
        private Collider[]? temporaryTransferColliders;
        private BoneLib.BoneMenu.Page? mainPage;

        /// <summary>
        /// Every collider switched off for noclip. Restore loops walk it in reverse, re-enable
        /// entries still disabled, then clear it.
        /// </summary>
        private System.Collections.Generic.List<Collider> noclipDisabledColliders = new System.Collections.Generic.List<Collider>();
        /// <summary>
        /// Zero means noclip is not applied to any rig; OnUpdate re-applies noclip whenever this
        /// differs from the live rig while noclip is on.
        /// </summary>
        private int lastRigInstanceId = 0;
        private float groundMissUntil = 0f;
        private readonly RaycastHit[] airWalkHitBuffer = new RaycastHit[64];

        /// <summary>
        /// When pending, OnFixedUpdate restores the temporary transfer colliders on the first step
        /// at or after temporaryTransferRestoreTime.
        /// </summary>
        private bool temporaryTransferRestorePending = false;
        private float temporaryTransferRestoreTime = 0f;

        private float airWalkSmoothedTargetY;
        private float airWalkTargetVelocity = 0f;
        private float airWalkTargetSmoothTime = 0.22f;

        private const float minimumAirWalkNormalY = 0.32f;
        private float airWalkLastOpenSurfaceScanTime = -1f;
        private readonly RaycastHit[] airWalkClearanceHitBuffer = new RaycastHit[32];

        private System.Type thumbstickControllerType;
        private System.Reflection.FieldInfo thumbstickAxisField;
        private System.Reflection.PropertyInfo thumbstickAxisProperty;
        private float wallTransferMovementHoldUntil = 0f;
        private float wallTransferBodyRadius = 0.28f;
        private float wallTransferBodyHeight = 1.6f;

        private float lastStableGroundFeetY = 0f;
        private float lastStableGroundTime = -10f;
        private bool hasStableGroundFeetY = false;
        private bool airWalkWasAscending = false;
        private Vector3 lastStableGroundPosition = Vector3.zero;

        private bool squareGroundMapEnabled = false;
        private bool squareGroundMapAlwaysOn = false;
        private float squareGroundMapSize = 3.5f;
        private float squareGroundMapSmoothing = 10f;
        private float squareGroundMapStaleTime = 0.25f;

        /// <summary>
        /// The four 25-slot square-map arrays are parallel buffers for a 5 by 5 grid (5 × 5 = 25).
        /// </summary>
        private const int SquareMapSideCount = 5;
        private readonly Vector3[] squareMapPoints = new Vector3[25];
        private readonly Vector3[] squareMapNormals = new Vector3[25];
        private readonly bool[] squareMapHasSample = new bool[25];
        private readonly float[] squareMapSampleTimes = new float[25];
        private bool squareMapReady = false;

        private Vector3 airWalkGuideReturnPoint;
        private bool airWalkGuideReturnActive;
        private float airWalkNoTargetSince = -1f;

        private const float minimumGroundDetectorNormalY = 0.34f;
        private float airWalkGuidePathWidth = 0.9f;
        private Vector3 airWalkGuideTargetPoint;
        private readonly Collider[] groundProbeColliders = new Collider[17];
        private bool groundHasPendingSupport;
        private float groundPendingSupportY;
        private int groundPendingSupportFrames;
        private bool groundHasSelectedSupport;
        private Collider groundSelectedSupportCollider;
        private float groundSelectedSupportY;
        private float groundNoHitSince = -1f;
        private Collider airWalkGuideCollider;
        private float airWalkGuideTargetFeetY;
        private float airWalkGuideInitialDistance;
        private int airWalkGroundContactFrames;

        private Collider airWalkBlockedTargetCollider;
        private Vector3 airWalkBlockedTargetPoint;
        private float airWalkBlockedTargetUntil = -1f;
        private readonly Vector3[] airWalkContactOffsets = new Vector3[5];

        private string airWalkNoticeText = "";
        private float airWalkNoticeUntil = -1f;
        private bool airWalkHudErrorLogged = false;
        private const float AirWalkActualContactTolerance = 0.018f;

        private bool airWalkAssistActive = false;
        private bool airWalkWaitingForTakeoff = false;
        private bool airWalkStateInitialized = false;
        private int airWalkTakeoffClearFrames = 0;

        private const float AirWalkContactRayStartHeight = 0.045f;
        private const float AirWalkContactRayLength = 0.085f;

        private readonly Vector3[] airWalkGroundContactOffsets = new Vector3[9];
        private readonly RaycastHit[] airWalkContactRayBuffer = new RaycastHit[32];
        private float airWalkBlockedTargetRadius = 0.9f;
        private Vector3 airWalkDepartureSurfacePoint;
        private Vector3 airWalkDepartureSurfaceNormal = Vector3.up;
        private Collider airWalkDepartureSurfaceCollider;
        private bool airWalkHasDepartureSurface = false;
        private Vector3 airWalkBlockedAtPosition;
        private float airWalkBlockedTargetFeetY = 0f;
        private float airWalkHorizontalGuideRange = 8f;
        private float airWalkVerticalGuideRange = 4f;
        private float airWalkGuideProgress;
        private Vector3 airWalkGuideLastPosition;
        private bool airWalkGuideProgressInitialized;
        private bool airWalkGroundRearmLatched;
        private float airWalkFreeDescentSpeed;
        private bool airWalkLookDownDescentEnabled = true;
        private float airWalkDescentAngle = 15f;
        private float airWalkGuideBlockedProgress;

        private MelonPreferences_Category settingsCategory;
        private MelonPreferences_Entry<bool> prefNoClipEnabled;
        private MelonPreferences_Entry<bool> prefGroundDetectorEnabled;
        private MelonPreferences_Entry<bool> prefAirWalkEnabled;
        private MelonPreferences_Entry<bool> prefWallTransferEnabled;
        private MelonPreferences_Entry<bool> prefSquareGroundMapEnabled;
        private MelonPreferences_Entry<bool> prefSquareGroundMapAlwaysOn;
        private MelonPreferences_Entry<bool> prefAirWalkLookDownDescentEnabled;
        private MelonPreferences_Entry<float> prefMovementSpeed;
        private MelonPreferences_Entry<float> prefMovementAcceleration;
        private MelonPreferences_Entry<float> prefMovementDeceleration;
        private MelonPreferences_Entry<float> prefDirectionChangeDeceleration;
        private MelonPreferences_Entry<float> prefAirControl;
        private MelonPreferences_Entry<float> prefJumpVelocity;
        private MelonPreferences_Entry<float> prefSquareGroundMapSize;
        private MelonPreferences_Entry<float> prefAirWalkAssistSpeed;
        private MelonPreferences_Entry<float> prefAirWalkHorizontalGuideRange;
        private MelonPreferences_Entry<float> prefAirWalkVerticalGuideRange;
        private MelonPreferences_Entry<float> prefAirWalkGuidePathWidth;
        private MelonPreferences_Entry<float> prefAirWalkDescentAngle;
        private MelonPreferences_Entry<float> prefWallDetectionDistance;
        private MelonPreferences_Entry<float> prefWallClearance;
        private MelonPreferences_Entry<float> prefWallScanDistance;
        private MelonPreferences_Entry<float> prefWallScanStep;

        private bool controllerRigStateCaptured = false;
        private bool controllerRigWasEnabled = false;
        private float controllerRigRecoveryUntil = -1f;
        private float controllerRigDisabledSince = -1f;
        private int controllerRigRecoverySceneHandle = -1;
        private int controllerRigRecoveryPhysicsRigId = 0;
        private int controllerRigRecoveryAttempts = 0;
        private const float PostNoClipRecoveryWindow = 120f;
        private const float ControllerRigDisabledGrace = 20f;
        private const int MaximumControllerRigRecoveryAttempts = 2;

        private float groundAppliedCorrectionSpeed = 0f;
        private float groundAppliedCorrectionSpeedVelocity = 0f;
        private const float ThumbstickInputSmoothTime = 0.025f;

        private float airWalkAppliedVerticalSpeed = 0f;
        private float airWalkAppliedVerticalSpeedVelocity = 0f;

        /// <summary>
        /// Cached rig rigidbodies keyed by rig instance id; BeginLevelSetup and OnLevelUnloaded
        /// invalidate the cache.
        /// </summary>
        private Rigidbody[] cachedRigRigidbodies;
        private int cachedRigRigidbodyInstanceId;

        /// <summary>
        /// Settings load before anything reads them. The scene handle is recorded before setup so
        /// OnUpdate's first frame does not see a scene change and rerun it. If menu creation leaves
        /// menuCreated false, OnUpdate keeps retrying.
        /// </summary>
        public override void OnInitializeMelon()
        {
            InitializePersistentSettings();
            MelonLogger.Msg("NoClip V4 - Stable Ground / Targeted Air Walk Guidance / Air Momentum");

            Hooking.OnLevelLoaded   += OnLevelLoaded;
            Hooking.OnLevelUnloaded += OnLevelUnloaded;
            currentSceneHandle = SceneManager.GetActiveScene().handle;
            BeginLevelSetup();
            TryCreateBoneMenu();
        }

        public override void OnUpdate()
        {
            // The whole frame is wrapped so an exception is logged and skips the rest of this
            // frame's input handling instead of escaping.
            try
            {
                if (!menuCreated)
                {
                    TryCreateBoneMenu();
                }

                // Mirrors OnLevelLoaded for scene switches seen here first; because both record
                // the handle, setup runs once per scene.
                int sceneHandle = SceneManager.GetActiveScene().handle;
                if (sceneHandle != currentSceneHandle)
                {
                    currentSceneHandle = sceneHandle;
                    BeginLevelSetup();
                    BuildGroundMask();
                    UpdatePlayerMeasurements();
                    // OnLevelUnloaded re-enables and forgets the old colliders but keeps
                    // noclipEnabled, so noclip is reapplied here to the new scene's rig.
                    if (noclipEnabled)
                    {
                        EnableNoClip();
                    }
                    MelonLogger.Msg("Scene changed - NoClip state refreshed.");
                }

                UpdateControllerRigRecovery();

                if (Player.PhysicsRig != null)
                {
                    int currentRigId = Player.PhysicsRig.GetInstanceID();
                    // DisableNoClip and OnLevelUnloaded reset lastRigInstanceId to 0, so with
                    // noclip still on this branch also fires on the first frame a rig exists after
                    // an unload.
                    if (noclipEnabled && currentRigId != lastRigInstanceId)
                    {
                        MelonLogger.Warning("Physics rig changed; applying NoClip to the new rig.");
                        UpdatePlayerMeasurements();
                        EnableNoClip();
                        ResetAirWalkHold();
                    }

                    bool groundSamplingActive = groundDetectorEnabled || airWalkEnabled;
                    // Worked example: after setup at t = 10, maskRefreshUntil is 15. Rebuilds
                    // happen at 10, 10.5, … up to 15, then every 2 s only while sampling is
                    // active.
                    if (Time.time >= nextMaskRefreshTime && (Time.time <= maskRefreshUntil || groundSamplingActive))
                    {
                        BuildGroundMask();
                        nextMaskRefreshTime = Time.time + (Time.time <= maskRefreshUntil ? 0.5f : 2f);
                    }
                }

                // Clearing the edge latches means a button still held when hands return is read as
                // a fresh press.
                if (!Player.HandsExist)
                {
                    thumbstickInput = Vector2.zero;
                    yWasPressed = false;
                    rightBWasPressed = false;
                    jumpButtonWasDown = false;
                    return;
                }

                bool leftBDown = false, rightBDown = false;
                // Each hand is read in its own try, so a failure on one controller does not drop
                // the other's input.
                try
                {
                    Hand lh = Player.LeftHand;
                    if (lh != null && lh.Controller != null) leftBDown = lh.Controller._bButtonDown;
                }
                catch (System.Exception ex) { MelonLogger.Warning("Left controller input error: " + ex.Message); }
                try
                {
                    Hand rh = Player.RightHand;
                    if (rh != null && rh.Controller != null) rightBDown = rh.Controller._bButtonDown;
                }
                catch (System.Exception ex) { MelonLogger.Warning("Right controller input error: " + ex.Message); }

                // Rising edge only: the toggle runs on the frame the left B goes down, not while
                // it is held.
                if (leftBDown && !yWasPressed)
                {
                    HandleNoClipToggleInput();
                }
                // A press while wall transfer is disabled is dropped, not queued for later.
                if (rightBDown && !rightBWasPressed && wallTransferEnabled)
                {
                    wallTransferRequested = true;
                }

                // Previous states are stored after both edge checks so the next frame compares
                // against this one.
                yWasPressed = leftBDown;
                rightBWasPressed = rightBDown;

                if ((noclipEnabled || airWalkEnabled || wallTransferEnabled) && !wallTransferActive)
                {
                    ReadThumbstick();
                }
                else
                {
                    thumbstickInput = Vector2.zero;
                }

                // The jump request survives until a physics step consumes it, so jumpButtonWasDown
                // only gates new presses.
                bool jumpDown = ReadJumpButton();
                if (jumpDown && !jumpButtonWasDown)
                {
                    jumpRequested = true;
                }
                jumpButtonWasDown = jumpDown;
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error("NoClip update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Steps run in a fixed order because later steps read what earlier ones update:
        /// measurements feed the transfer, movement and ground detector, and noclip movement runs
        /// before the jump and support passes.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (Player.PhysicsRig == null)
            {
                return;
            }

            try
            {
                // Restoring due transfer colliders comes first, before any probe in this step.
                if (temporaryTransferRestorePending && Time.time >= temporaryTransferRestoreTime)
                {
                    RestoreTemporaryTransferColliders();
                }

                // Measurements are refreshed every step because rayDistance grows with the current
                // fall speed.
                UpdatePlayerMeasurements();

                // If the cooldown is still running, the request stays latched and runs on the
                // first step after wallTransferCooldownUntil.
                if (wallTransferRequested && !wallTransferActive && Time.time >= wallTransferCooldownUntil)
                {
                    wallTransferRequested = false;
                    TrackStableGroundForWallTransfer();
                    ExecuteWallTransfer();
                }

                // During a transfer or its hold window every later step is skipped; jumpRequested
                // is left set and is consumed once the hold ends.
                if (wallTransferActive || Time.time < wallTransferMovementHoldUntil)
                {
                    return;
                }

                if (noclipEnabled)
                {
                    ApplyNoclipMovement();
                    NeutralizeNoclipPlanarPhysics();
                }

                // Executa o pulo aqui, no FixedUpdate, para respeitar o tempo do motor físico
                if (jumpRequested)
                {
                    // The request is cleared even when no jump happens, so a press while noclip is
                    // off or mid-jump is discarded.
                    jumpRequested = false;
                    if (noclipEnabled && !jumpActive)
                    {
                        PerformFixedJump();
                    }
                }

                if (jumpActive && Time.time >= jumpProtectionUntil && GetFeetVerticalVelocity() < -0.05f)
                {
                    jumpActive = false;
                }

                if (groundDetectorEnabled)
                {
                    // Passes false while air walk assist is active.
                    RunGroundDetector(!airWalkAssistActive);
                }
                else
                {
                    // With the detector off, nothing else in this step reports the player as
                    // grounded.
                    customGrounded = false;
                }

                if (airWalkEnabled)
                {
                    ApplyAirWalkAssist();
                }

                if (wallTransferEnabled)
                {
                    TrackStableGroundForWallTransfer();
                }
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error("NoClip fixed update error: " + ex.Message);
            }
        }

        /// <summary>
        /// Foot and body measurements are taken before any collider is switched off.
        /// UpdatePlayerMeasurements stops remeasuring feet while noclipEnabled is true, so these
        /// values carry through the noclip session.
        /// </summary>
        private void EnableNoClip()
        {
            if (Player.PhysicsRig == null) return;

            try
            {
                MeasureFootGeometry();
                MeasureWallTransferBodyEnvelope();
                // Passing true includes inactive child colliders too.
                Collider[] playerColliders = Player.PhysicsRig.GetComponentsInChildren<Collider>(true);
                // Entries can already be in the list when this runs again for a changed rig, so
                // the log counts only new ones. Example: 30 before and 45 after logs 15.
                int disabledBaseline = noclipDisabledColliders.Count;

                foreach (Collider collider in playerColliders)
                {
                    DisableNoClipCollider(collider);
                }

                DisableHandColliders(Player.LeftHand);
                DisableHandColliders(Player.RightHand);

                // Recording the rig id stops OnUpdate from reapplying noclip until the rig
                // actually changes.
                lastRigInstanceId = Player.PhysicsRig.GetInstanceID();
                BuildGroundMask();
                // Forces an immediate mask rebuild and a 5 s window of 0.5 s rebuilds.
                nextMaskRefreshTime = Time.time;
                maskRefreshUntil = Time.time + 5f;
                MelonLogger.Msg("NOCLIP ON - disabled " + (noclipDisabledColliders.Count - disabledBaseline) + " player collider(s), including hands.");
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error("Enable NoClip error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only colliders that still exist and are still disabled are re-enabled and counted.
        /// </summary>
        private void DisableNoClip()
        {
            int restored = 0;
            bool hadDisabledColliders = noclipDisabledColliders.Count > 0;

            try
            {
                for (int i = noclipDisabledColliders.Count - 1; i >= 0; i--)
                {
                    Collider collider = noclipDisabledColliders[i];
                    if (collider != null && !collider.enabled)
                    {
                        collider.enabled = true;
                        restored++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error("Restore player collider error: " + ex.Message);
            }
            finally
            {
                // The list is cleared and the rig id reset even if re-enabling threw partway.
                // Momentum is handed over only when colliders had been disabled, so a second call
                // does not transfer it again.
                noclipDisabledColliders.Clear();
                lastRigInstanceId = 0;
                if (hadDisabledColliders)
                {
                    TransferNoClipMomentum();
                }
            }

            MelonLogger.Msg("NOCLIP OFF - restored " + restored + " collider(s).");
        }

        /// <summary>
        /// Settings are saved before any flag is cleared. The pending flag is dropped before
        /// restoring transfer colliders so nothing schedules another restore. Noclip colliders and
        /// controller rig state are restored before the mode flags are zeroed.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            SavePersistentSettings();
            Hooking.OnLevelLoaded   -= OnLevelLoaded;
            Hooking.OnLevelUnloaded -= OnLevelUnloaded;
            temporaryTransferRestorePending = false;
            RestoreTemporaryTransferColliders();
            DisableNoClip();
            RestoreControllerRigEnabledState(false);
            noclipEnabled = false;
            groundDetectorEnabled = false;
            airWalkEnabled = false;
            wallTransferEnabled = false;
            customGrounded = false;
            wallTransferActive = false;
            menuCreated = false;
            MelonLogger.Msg("NoClip unloaded - player colliders restored.");
        }

        /// <summary>
        /// Repeats the OnUpdate scene-change sequence and also searches the jump binding and
        /// rebinds controller rig recovery. Recording the handle keeps OnUpdate from running setup
        /// again for this scene.
        /// </summary>
        private void OnLevelLoaded(LevelInfo info)
        {
            MelonLogger.Msg("=== NOCLIP LEVEL LOADED ===");
            currentSceneHandle = SceneManager.GetActiveScene().handle;
            BeginLevelSetup();
            BuildGroundMask();
            UpdatePlayerMeasurements();
            SearchJumpBinding();
            RebindControllerRigRecoveryAfterSceneChange();
            if (noclipEnabled)
            {
                EnableNoClip();
            }
        }

        /// <summary>
        /// Colliders are re-enabled directly instead of through DisableNoClip, so no momentum
        /// transfer runs and noclipEnabled stays on for the next level.
        /// </summary>
        private void OnLevelUnloaded()
        {
            InvalidateRigRigidbodyCache();
            groundMaskReady = false;
            calculatedGroundMask = 0;
            hasSmoothedGround = false;
            ResetGroundSupportStability();
            squareMapReady = false;
            System.Array.Clear(squareMapHasSample, 0, squareMapHasSample.Length);
            customGrounded = false;
            jumpRequested = false;
            jumpActive = false;
            jumpButtonWasDown = false;
            rightBWasPressed = false;
            thumbstickInput = Vector2.zero;
            aButtonDownField = null;
            aButtonDownProperty = null;
            jumpBindingSearched = false;
            wallTransferRequested = false;
            wallTransferActive = false;
            currentMoveVelocity = Vector3.zero;
            temporaryTransferRestorePending = false;
            RestoreTemporaryTransferColliders();
            PrepareControllerRigRecoveryForSceneChange();

            try
            {
                for (int i = noclipDisabledColliders.Count - 1; i >= 0; i--)
                {
                    Collider collider = noclipDisabledColliders[i];
                    if (collider != null && !collider.enabled) collider.enabled = true;
                }
                noclipDisabledColliders.Clear();
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("Level unload collider restore error: " + ex.Message);
            }
            lastRigInstanceId = 0;
            groundMissUntil = 0f;
            hasStableGroundFeetY = false;
            lastStableGroundFeetY = 0f;
            lastStableGroundTime = -10f;
            lastStableGroundPosition = Vector3.zero;
            ResetAirWalkHold();
            MelonLogger.Msg("NoClip: level unloaded; runtime state reset.");
        }

        /// <summary>
        /// Shared reset for startup and scene changes. It opens the 5 s fast mask-refresh window
        /// starting now and drops all smoothed, stable-ground and air-walk hold state.
        /// </summary>
        private void BeginLevelSetup()
        {
            InvalidateRigRigidbodyCache();
            groundMaskReady = false;
            calculatedGroundMask = 0;
            hasSmoothedGround = false;
            ResetGroundSupportStability();
            squareMapReady = false;
            System.Array.Clear(squareMapHasSample, 0, squareMapHasSample.Length);
            customGrounded = false;
            jumpRequested = false;
            jumpActive = false;
            jumpProtectionUntil = -10f;
            nextMaskRefreshTime = Time.time;
            maskRefreshUntil = Time.time + 5f;
            currentMoveVelocity = Vector3.zero;
            hasStableGroundFeetY = false;
            lastStableGroundFeetY = 0f;
            lastStableGroundTime = -10f;
            lastStableGroundPosition = Vector3.zero;
            ResetAirWalkHold();
        }

        /// <summary>
        /// Derives probe sizes from body height. Worked example with height 1.7 and
        /// footSupportRadius 0.12: probeRadius = clamp(0.0288, 0.012, 0.0765) = 0.0288,
        /// groundClearance = 0.0051, recoveryRange = 0.68, correctionSpeed = clamp(1.326, 0.95,
        /// 1.55) = 1.326, playerCapsuleRadius = clamp(max(0.1785, 0.198), 0.06, 0.374) = 0.198.
        /// </summary>
        private void UpdatePlayerMeasurements()
        {
            try
            {
                Transform feet = GetFeetTransform();
                if (feet == null) return;

                if (Player.Head != null)
                {
                    float measuredHeadToFeet = Mathf.Abs(Player.Head.position.y - feet.position.y);
                    // Readings of 0.15 or less are ignored, so a momentary collapse of head and
                    // feet keeps the previous height.
                    if (measuredHeadToFeet > 0.15f) headToFeetDistance = measuredHeadToFeet;
                }

                if (!noclipEnabled)
                {
                    MeasureFootGeometry();
                }

                float height = Mathf.Max(headToFeetDistance, 0.15f);
                probeRadius = Mathf.Clamp(footSupportRadius * 0.24f, 0.012f, height * 0.045f);
                groundClearance = Mathf.Max(height * 0.003f, 0.0015f);
                recoveryRange = Mathf.Max(height * 0.4f, 0.12f);
                correctionSpeed = Mathf.Clamp(height * 0.78f, 0.95f, 1.55f);

                // Track the actual rig velocity.
                float verticalSpeed = Mathf.Max(0f, -GetFeetVerticalVelocity());
                // Only downward speed adds lead. At 6 m/s falling with a 0.02 s step, lead = 36/36
                // + 6 × 0.02 × 2.5 = 1.3, so rayDistance = 2.125 + 1.3 = 3.425 for height 1.7.
                float motionLead = verticalSpeed * verticalSpeed / 36f + verticalSpeed * Time.fixedDeltaTime * 2.5f;
                rayDistance = Mathf.Max(height * 1.25f, 0.65f) + motionLead;

                float detectedRadius = Mathf.Max(height * 0.105f, footSupportRadius * 1.65f);
                float maxCapsuleRadius = Mathf.Max(height * 0.22f, 0.08f);
                playerCapsuleRadius = Mathf.Clamp(detectedRadius, 0.06f, maxCapsuleRadius);
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("Player measurement error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the rig or its feet are missing or access throws, and callers bail out
        /// on null.
        /// </summary>
        private Transform GetFeetTransform()
        {
            try
            {
                if (Player.PhysicsRig == null || Player.PhysicsRig.feet == null) return null;
                return Player.PhysicsRig.feet.transform;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ORs in every named layer that exists. If none exist, the mask falls back to all layers;
        /// Player and Water are removed in either case.
        /// </summary>
        private void BuildGroundMask()
        {
            // Named ground layers only:
            // Ground / Platform / Static / Default / Environment / Terrain / World / Map.
            // Player and Water are excluded.
            int mask = 0;
            int groundLayer = LayerMask.NameToLayer("Ground");
            int platformLayer = LayerMask.NameToLayer("Platform");
            int staticLayer = LayerMask.NameToLayer("Static");
            int defaultLayer = LayerMask.NameToLayer("Default");
            int environmentLayer = LayerMask.NameToLayer("Environment");
            int terrainLayer = LayerMask.NameToLayer("Terrain");
            int worldLayer = LayerMask.NameToLayer("World");
            int mapLayer = LayerMask.NameToLayer("Map");

            if (groundLayer != -1) mask |= (1 << groundLayer);
            if (platformLayer != -1) mask |= (1 << platformLayer);
            if (staticLayer != -1) mask |= (1 << staticLayer);
            if (defaultLayer != -1) mask |= (1 << defaultLayer);
            if (environmentLayer != -1) mask |= (1 << environmentLayer);
            if (terrainLayer != -1) mask |= (1 << terrainLayer);
            if (worldLayer != -1) mask |= (1 << worldLayer);
            if (mapLayer != -1) mask |= (1 << mapLayer);

            if (mask == 0)
            {
                // -1 sets all 32 bits, so the fallback includes every layer before the exclusions
                // below.
                mask = -1;
                MelonLogger.Warning("Named ground layers not found; using broad fallback mask.");
            }

            int playerLayer = LayerMask.NameToLayer("Player");
            int waterLayer = LayerMask.NameToLayer("Water");

            // Runs after the fallback as well, so even the all-layers mask never hits Player or
            // Water.
            if (playerLayer != -1) mask &= ~(1 << playerLayer);
            if (waterLayer != -1) mask &= ~(1 << waterLayer);

            MelonLogger.Msg("Ground mask refreshed with world, default and platform layers.");
            calculatedGroundMask = mask;
            groundMaskReady = mask != 0;
        }

        /// <summary>
        /// Produces a planar velocity with separate accelerate, brake and turn rates, keeps
        /// momentum when airborne without input, and moves the rig by position delta instead of
        /// through physics.
        /// </summary>
        private void ApplyNoclipMovement()
        {
            if (!noclipEnabled || Player.PhysicsRig == null || wallTransferActive) return;

            Vector3 planarDirection = GetPlanarMovementDirection();
            float stick = Mathf.Clamp01(thumbstickInput.magnitude);
            // Smoothstep easing of stick magnitude: 0.5 maps to 0.5, 0.3 maps to 0.216, so a light
            // push at 3.9 m/s gives about 0.84 m/s.
            float eased = stick * stick * (3f - 2f * stick);
            // The deadzone is tested on the raw magnitude, before easing.
            bool hasMovementInput = stick > StickDeadzone;

            Vector3 targetVelocity = planarDirection * movementSpeed * eased;
            // Only a real jump / upward motion counts as intentional takeoff.
            bool verticalChangeThisFrame = jumpActive || jumpRequested || GetFeetVerticalVelocity() > 0.18f;
            if (verticalChangeThisFrame)
            {
                // Air control has a floor of 0.35; at the default 0.9, full stick during a jump
                // targets 3.9 × 0.9 = 3.51 m/s.
                targetVelocity *= Mathf.Max(airControl, 0.35f);
            }

            // Without input, the rig coasts if a jump is pending or the ground-contact check
            // fails, instead of braking.
            bool airCommitActive = jumpRequested || !IsNoClipGroundContactForMomentum();

            float acceleration;
            if (hasMovementInput)
            {
                // Speeding up uses movementAcceleration and slowing toward a smaller target uses
                // movementDeceleration.
                acceleration = targetVelocity.sqrMagnitude > currentMoveVelocity.sqrMagnitude
                    ? movementAcceleration
                    : movementDeceleration;

                // A dot below 0.35 means the heading turns by more than about 69.5 degrees, so at
                // least the direction-change rate applies.
                if (targetVelocity.sqrMagnitude > 0.0001f &&
                    currentMoveVelocity.sqrMagnitude > 0.0001f &&
                    Vector3.Dot(currentMoveVelocity.normalized, targetVelocity.normalized) < 0.35f)
                {
                    acceleration = Mathf.Max(acceleration, directionChangeDeceleration);
                }
            }
            else if (airCommitActive)
            {
                // Acceleration 0 skips MoveTowards, so airborne momentum is carried unchanged.
                acceleration = 0f;
                targetVelocity = currentMoveVelocity;

                float feetVerticalSpeed = GetFeetVerticalVelocity();
                bool verticalJump = jumpActive || jumpRequested || feetVerticalSpeed > 0.18f;
                if (airWalkEnabled && !verticalJump)
                {
                    // Slowly decay the horizontal keep while AirWalk is on.
                    float keepDecay = Mathf.Exp(-0.65f * Time.fixedDeltaTime);
                    currentMoveVelocity *= keepDecay;
                    targetVelocity = currentMoveVelocity;
                }
            }
            else
            {
                // Grounded braking with no input: clamp(42 × 0.28, 4.5, 15) = 11.76 m/s², stopping
                // full 3.9 m/s in about 0.33 s.
                acceleration = Mathf.Clamp(movementDeceleration * 0.28f, 4.5f, 15f);
                targetVelocity = Vector3.zero;
            }

            if (acceleration > 0f)
            {
                currentMoveVelocity = Vector3.MoveTowards(
                    currentMoveVelocity,
                    targetVelocity,
                    acceleration * Time.fixedDeltaTime);
            }

            // Compared squared, so speeds under 0.015 m/s snap to zero and no delta is applied
            // this step.
            if (currentMoveVelocity.sqrMagnitude < movementStopThreshold * movementStopThreshold)
            {
                currentMoveVelocity = Vector3.zero;
                // Do not kill external carry forces that may still be lifting or moving the rig.
                return;
            }

            // lastMoveDirection is only updated while moving, so it keeps the last heading after a
            // stop.
            lastMoveDirection = currentMoveVelocity.normalized;
            // The rig moves by velocity × step; 3.9 m/s at 0.02 s is 0.078 m per step.
            ApplyRigDelta(currentMoveVelocity * Time.fixedDeltaTime);
        }
    }
}
