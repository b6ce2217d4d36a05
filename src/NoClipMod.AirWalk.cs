/*
 * Drives an air-walk assist as a state machine that advances one step per call and uses
 * Time.fixedDeltaTime as its step length. While the assist is off, the player counts as grounded
 * and armed. A jump, or two consecutive frames without support, switches the assist on. A run of
 * consecutive ground-contact frames switches it back off and re-arms it. While it is on, the feet
 * either hold a fixed height, descend freely, or follow a guide route from a return point to a
 * target surface, with a rate-limited progress value deciding the height along that route. All of
 * this state lives in fields of the partial class, and ResetAirWalkHold returns them to their
 * starting values so the next step re-initializes.
 */
using System;
using MelonLoader;
using UnityEngine;
using BoneLib;
namespace NoClipMod
{
    public partial class NoClipMod : MelonMod
    {
        private void ApplyAirWalkAssist()
        {
            // Returns before touching any state, so frame counters and guide data freeze while the
            // feature is off or the rig is missing.
            if (!airWalkEnabled || BoneLib.Player.PhysicsRig == null)
            {
                return;
            }

            // A mask value of 0 is treated the same as an unbuilt mask, so BuildGroundMask runs
            // again in that case.
            if (!groundMaskReady || calculatedGroundMask == 0)
            {
                BuildGroundMask();
            }

            Transform feet = GetFeetTransform();
            if (feet == null)
            {
                return;
            }

            Vector3 feetPosition = feet.position;
            // The 0.15 floor gives every size-scaled threshold below (the 0.32, 0.03 and 4x
            // factors) a minimum base.
            float headOffset = Mathf.Max(headToFeetDistance, 0.15f);
            float verticalVelocity = GetFeetVerticalVelocity();

            // Squared magnitude is compared with the squared deadzone, so no square root is
            // needed; a deadzone of 0.2 gives a threshold of 0.04.
            bool hasMovementInput = this.thumbstickInput.sqrMagnitude > (StickDeadzone * StickDeadzone);
            bool protectedJumpCharge = this.jumpActive && Time.time < this.jumpProtectionUntil;
            // The threshold scales with body size but never drops below 0.65 m/s. For example,
            // headOffset 2.5 gives 2.5 * 0.32 = 0.8 m/s.
            bool protectedAscent = verticalVelocity > Mathf.Max(0.65f, headOffset * 0.32f);

            float closeGroundFeetY;
            // closeGroundFeetY is read again only when a landing is confirmed without a
            // stable-landing hit.
            bool nearGround = TryGetAirWalkGroundContact(feetPosition, out closeGroundFeetY);
            if (nearGround)
            {
                RememberAirWalkDepartureSurface(feetPosition);
            }

            // Takeoff intent is true in two cases: jump is held while the feet are not sinking
            // faster than 0.1 m/s, or the feet are rising faster than 0.55 m/s whether or not jump
            // is held.
            bool hasTakeoffIntent = (this.jumpActive && verticalVelocity > -0.1f) || verticalVelocity > 0.55f;

            if (!airWalkStateInitialized)
            {
                InitializeAirWalkRuntimeState(feetPosition, verticalVelocity, nearGround);
            }

            bool airWalkPlayerGrounded = false;
            float airWalkPlayerGroundFeetY = feetPosition.y;
            // The extra stable-landing probe runs only while the assist is off and the ground
            // latch is set, that is, after a landing or a grounded contact.
            if (!airWalkAssistActive && airWalkGroundRearmLatched)
            {
                airWalkPlayerGrounded = TryGetAirWalkStableLandingSupport(feetPosition, out airWalkPlayerGroundFeetY);
            }

            bool stableAirWalkSupport = nearGround || airWalkPlayerGrounded;
            // Contact counts as grounded only when the feet rise slower than 0.65 m/s and no jump
            // protection, protected ascent or takeoff intent is present, so a jump from the ground
            // is never mistaken for standing.
            bool touchdownOrGroundedContact = stableAirWalkSupport && verticalVelocity < 0.65f && !protectedJumpCharge && !protectedAscent && !hasTakeoffIntent;

            // Inactive branch: either stays grounded and armed, or counts frames clear of support
            // until the assist may activate.
            if (!airWalkAssistActive)
            {
                if (touchdownOrGroundedContact)
                {
                    // Standing contact re-arms the assist and zeroes both frame counters, so every
                    // takeoff has to start its count again.
                    airWalkWaitingForTakeoff = true;
                    airWalkGroundRearmLatched = true;
                    airWalkTakeoffClearFrames = 0;
                    airWalkGroundContactFrames = 0;
                    if (nearGround || airWalkPlayerGrounded)
                    {
                        RememberAirWalkDepartureSurface(feetPosition);
                    }
                    // Vertical physics is neutralized only in noclip; otherwise normal physics
                    // keeps the player on the ground.
                    if (noclipEnabled)
                    {
                        NeutralizeAirWalkVerticalPhysics();
                    }
                    return;
                }

                if (hasTakeoffIntent)
                {
                    // Setting the counter straight to 2 passes the check below in this same call,
                    // so a jump activates the assist with no delay.
                    airWalkTakeoffClearFrames = 2;
                    airWalkGroundRearmLatched = false;
                }
                else if (!stableAirWalkSupport)
                {
                    // Without support and without intent, activation waits for a second
                    // consecutive frame: the counter goes 0 to 1 (return), then 1 to 2 (activate).
                    // Any supported frame resets it to 0.
                    airWalkTakeoffClearFrames++;
                    if (airWalkTakeoffClearFrames >= 2)
                    {
                        airWalkGroundRearmLatched = false;
                    }
                }
                else
                {
                    airWalkTakeoffClearFrames = 0;
                }

                if (airWalkTakeoffClearFrames < 2)
                {
                    if (noclipEnabled)
                    {
                        NeutralizeAirWalkVerticalPhysics();
                    }
                    return;
                }

                airWalkGroundRearmLatched = false;
                // Velocity and both protection flags are re-read after activation so the landing
                // and ascent checks below use post-activation values. The threshold formula is the
                // same one used above.
                ActivateAirWalkAssistAtCurrentPosition(feetPosition, verticalVelocity);
                verticalVelocity = GetFeetVerticalVelocity();
                protectedJumpCharge = this.jumpActive && Time.time < this.jumpProtectionUntil;
                protectedAscent = verticalVelocity > Mathf.Max(0.65f, headOffset * 0.32f);
            }
            float landingGap;
            // A rising player gives a downward speed of 0, which turns off the landing braking
            // below.
            float downwardSpeed = Mathf.Max(0f,-verticalVelocity);
            float landingSupportFeetY;
            bool hasGround = TryGetAirWalkLandingSupport(feetPosition, downwardSpeed, out landingSupportFeetY, out landingGap);
            // Any one of the three flags is enough to skip landing braking and penetration
            // correction while the player is still going up.
            bool stillAscending = protectedJumpCharge | protectedAscent | airWalkWasAscending;
            if (hasGround && !stillAscending)
            {
                // Braking applies only when falling faster than 0.1 m/s. Velocity is re-read
                // afterwards so the contact test below sees the limited speed.
                if (downwardSpeed > 0.1f)
                {
                    // landingGap is the feet's clearance above the support. The
                    // limit is the speed reached falling that distance at 18 m/s², less 0.055 m.
                    // For example, a clearance of 0.555 gives sqrt(36 * 0.5) ≈ 4.24 m/s, and the
                    // result is never below 0.12 m/s.
                    float activationDrop = Mathf.Max(landingGap - 0.055f, 0f);
                    float stableLandingSpeed = Mathf.Sqrt(2f * 18f * activationDrop);
                    stableLandingSpeed = Mathf.Max(stableLandingSpeed, 0.12f);
                    LimitAirWalkDownwardVelocity(stableLandingSpeed);
                    verticalVelocity = GetFeetVerticalVelocity();
                }
                // Feet more than 0.018 m below the support are lifted by the depth plus 0.008 m,
                // clamped to [0.008, AirWalkContactRayLength]. A gap of -0.05 gives a lift of
                // 0.058. The return skips landing counting for this frame.
                if (landingGap < -0.018f)
                {
                    float correction = Mathf.Clamp(-landingGap + 0.008f,0.008f,AirWalkContactRayLength);
                    ApplyRigDelta(Vector3.up*correction);
                    NeutralizeAirWalkVerticalPhysics();
                    return;
                }
            }
            bool freshLandingMoment = TryGetAirWalkStableLandingSupport(feetPosition,out float stableLandingFeetY);
            // Recomputed with the fresh probe in place of the earlier latched probe and with the
            // possibly braked velocity, so it may differ from the inactive-branch value.
            touchdownOrGroundedContact = (freshLandingMoment || nearGround) && verticalVelocity < 0.65f && !protectedJumpCharge && !protectedAscent && !hasTakeoffIntent;
            if (touchdownOrGroundedContact)
            {
                airWalkGroundContactFrames++;
                if (noclipEnabled)
                {
                    NeutralizeAirWalkVerticalPhysics();
                }
                else
                {
                    StopDownwardVelocity();
                }
                // A stable landing surface confirms after 2 frames; near-ground contact alone
                // needs 4.
                int requiredContactFrames = freshLandingMoment ? 2 : 4;
                if (airWalkGroundContactFrames >= requiredContactFrames)
                {
                    // Confirmed landing turns the assist off but leaves it armed. It seeds the
                    // hold height and smoothed target from the landing surface, zeroes all speeds,
                    // and clears the guide and the blocked-target data, so the next takeoff starts
                    // clean.
                    this.airWalkAssistActive = false;
                    this.airWalkWaitingForTakeoff = true;
                    this.airWalkTakeoffClearFrames = 0;
                    this.airWalkWasAscending = false;
                    this.airWalkGroundRearmLatched = true;
                    // Both candidate heights come from out parameters, so each one is assigned
                    // whichever branch is taken.
                    float landingFeetY = freshLandingMoment ? stableLandingFeetY : closeGroundFeetY;
                    this.airWalkHoldFeetY = landingFeetY;
                    this.airWalkSmoothedTargetY = landingFeetY;
                    this.airWalkTargetVelocity = 0f;
                    this.airWalkAppliedVerticalSpeed = 0f;
                    this.airWalkAppliedVerticalSpeedVelocity = 0f;
                    this.airWalkFreeDescentSpeed = 0f;
                    RememberAirWalkDepartureSurface(feetPosition);
                    this.airWalkBlockedTargetCollider = null;
                    this.airWalkBlockedTargetPoint = Vector3.zero;
                    this.airWalkBlockedAtPosition = Vector3.zero;
                    this.airWalkBlockedTargetFeetY = 0f;
                    this.airWalkBlockedTargetRadius = 0.9f;
                    this.airWalkBlockedTargetUntil = -1f;
                    ClearAirWalkGuide();
                    SetAirWalkNotice("AIR WALK: ON - GROUNDED / ARMED", 3.5f);
                    MelonLogger.Msg("AIR WALK: physical landing confirmed; ability remains ON and is re-armed for takeoff.");
                }
                return;
            }

            airWalkGroundContactFrames = 0;

            // An active guide is checked against its bounds every frame; the true argument marks
            // an involuntary cancel, unlike the false passed for descent requests.
            if (airWalkGuideReturnActive)
            {
                string guideBoundsReason;
                float guideBoundsHorizontal = Mathf.Max(this.airWalkHorizontalGuideRange,0.5f);
                if (!IsAirWalkGuideWithinBounds(feetPosition,guideBoundsHorizontal,out guideBoundsReason))
                {
                    CancelAirWalkGuideAtCurrentHeight(feetPosition,guideBoundsReason,true);
                }
            }

            // While jump protection or ascent holds, the height hold is skipped entirely and the
            // ascent is only recorded.
            if (protectedJumpCharge || protectedAscent)
            {
                this.airWalkWasAscending = true;
                return;
            }
            if (this.airWalkWasAscending)
            {
                // The ascent counts as over only once the feet sink faster than 0.08 m/s. The hold
                // height is then anchored where the ascent peaked, not at takeoff height.
                if (verticalVelocity > -0.08f)
                {
                    return;
                }
                this.airWalkWasAscending = false;
                this.airWalkHoldFeetY = feetPosition.y;
                this.airWalkSmoothedTargetY = feetPosition.y;
                this.airWalkTargetVelocity = 0f;
                this.hasAirWalkHoldHeight = true;
                MelonLogger.Msg("AIR WALK: hover height anchored at end of ascent.");
            }

            // The first airborne frame with no anchor holds the current feet height.
            if (!this.hasAirWalkHoldHeight)
            {
                this.airWalkHoldFeetY = feetPosition.y;
                this.hasAirWalkHoldHeight = true;
            }

            float horizontalGuideRange = Mathf.Max(this.airWalkHorizontalGuideRange, 0.5f);
            // Scales with body size with a floor of 0.055 m; a headOffset of 2.5 gives 0.075 m.
            float groundHoldCloseRadius = Mathf.Max(headOffset * 0.03f,0.055f);
            float descentIntentStrength = GetAirWalkDescentIntentStrength();
            bool explicitDescentIntent = descentIntentStrength > 0.001f;
            // A downward request while the guide target lies above the feet cancels the climb,
            // because it contradicts the player's intent.
            if (explicitDescentIntent && airWalkGuideReturnActive && airWalkGuideTargetFeetY > feetPosition.y + groundHoldCloseRadius)
            {
                CancelAirWalkGuideAtCurrentHeight(feetPosition,"look-down + forward descent request",false);
            }
            // Direction preference: stick direction, then current move velocity if its squared
            // magnitude exceeds 0.05 (about 0.22 m/s), then look direction. It is flattened, and
            // falls back to look direction if nothing planar remains.
            Vector3 forward = hasMovementInput ? GetPlanarMovementDirection() : currentMoveVelocity.sqrMagnitude > 0.05f ? currentMoveVelocity.normalized : GetPlanarLookDirection();
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = GetPlanarLookDirection();
            }
            else
            {
                forward.Normalize();
            }

            bool guideAcquisitionFound;
            // While guiding, the search is anchored at the route's return point rather than the
            // moving feet, so candidates stay tied to the same route.
            Vector3 guideSearchOrigin = airWalkGuideReturnActive ? airWalkGuideReturnPoint : feetPosition;
            guideAcquisitionFound = FindAirWalkGround(feetPosition,forward,guideSearchOrigin,horizontalGuideRange,explicitDescentIntent,out Vector3 guidePoint,out Vector3 guideNormal,out float guideFeetY,out Collider guideCollider);
            if (guideAcquisitionFound)
            {
                // Hits with no collider, or with a normal steeper than minimumAirWalkNormalY
                // allows, are discarded.
                if (guideCollider == null || guideNormal.y < minimumAirWalkNormalY)
                {
                    guideAcquisitionFound = false;
                }
            }
            if (!airWalkGuideReturnActive)
            {
                // A guide starts only when the candidate height differs from the feet by at least
                // groundHoldCloseRadius; smaller differences fall through to free descent.
                if (guideAcquisitionFound && Mathf.Abs(guideFeetY - feetPosition.y) >= groundHoldCloseRadius)
                {
                    airWalkFreeDescentSpeed = 0f;
                    airWalkGuideReturnPoint = feetPosition;
                    airWalkGuideTargetPoint = guidePoint;
                    airWalkGuideTargetFeetY = guideFeetY;
                    airWalkGuideCollider = guideCollider;
                    airWalkGuideReturnActive = true;
                    airWalkNoTargetSince = -1f;
                    // The initial distance is horizontal only, and it later scales progress per
                    // metre of travel.
                    airWalkGuideInitialDistance = new Vector3(guidePoint.x - feetPosition.x,0f,guidePoint.z - feetPosition.z).magnitude;
                    airWalkGuideProgress = 0f;
                    airWalkGuideBlockedProgress = 0f;
                    airWalkGuideLastPosition = feetPosition;
                    airWalkGuideProgressInitialized = true;
                    airWalkSmoothedTargetY = feetPosition.y;
                    airWalkTargetVelocity = 0f;
                    airWalkHoldFeetY = feetPosition.y;
                    MelonLogger.Msg("AIR WALK: guide acquired; target height="+guideFeetY.ToString("F2")+"m; horizontal distance="+airWalkGuideInitialDistance.ToString("F2")+"m.");
                }
                else
                {
                    ApplyAirWalkFreeDescent(feetPosition,descentIntentStrength,verticalVelocity,headOffset);
                    return;
                }
            }

            // arrivalRadius = min(range, max(travelDistance, width)). With range 3 and width 0.25,
            // travel 1.2 gives radius 1.2 (1.2 <= 2.399, kept), travel 5 gives radius 3 (5 <=
            // 5.999, kept), and travel 7 fails (7 > 5.999).
            float routeProjectionWidth = Mathf.Max(airWalkGuidePathWidth,0.25f);
            Vector3 travelDelta = airWalkGuideTargetPoint-airWalkGuideReturnPoint;
            travelDelta.y = 0f;
            float travelDistance = travelDelta.magnitude;
            float arrivalRadius = Mathf.Min(horizontalGuideRange,Mathf.Max(travelDistance,routeProjectionWidth));
            bool drivenToDestination = travelDistance <= arrivalRadius*2f-0.001f;
            Vector3 startOffset = feetPosition-airWalkGuideReturnPoint;
            startOffset.y = 0f;
            Vector3 targetOffset = feetPosition-airWalkGuideTargetPoint;
            targetOffset.y = 0f;
            // The player must be horizontally within arrivalRadius of both the start and the
            // target at the same time.
            bool nearStartPoint = startOffset.sqrMagnitude <= (arrivalRadius*arrivalRadius);
            bool nearTargetPoint = targetOffset.sqrMagnitude <= (arrivalRadius*arrivalRadius);

            // Vertical tolerance band around the guide route.
            float guideBandMargin = routeProjectionWidth;
            // The band reaches width above the higher end and below the lower end; a return y of
            // 10, target of 8 and width of 0.5 give [7.5, 10.5].
            float guideBandMin = Mathf.Min(airWalkGuideReturnPoint.y,airWalkGuideTargetFeetY)-guideBandMargin;
            float guideBandMax = Mathf.Max(airWalkGuideReturnPoint.y,airWalkGuideTargetFeetY)+guideBandMargin;
            bool insideVerticalBand = feetPosition.y>=guideBandMin&&feetPosition.y<=guideBandMax;

            if (!drivenToDestination||!nearStartPoint||!nearTargetPoint||!insideVerticalBand)
            {
                string guideRejectionMessage = "player left the guide bounds (start="+startOffset.magnitude.ToString("F2")+"m, target="+targetOffset.magnitude.ToString("F2")+"m, vertical band="+insideVerticalBand.ToString()+")";
                CancelAirWalkGuideAtCurrentHeight(feetPosition,guideRejectionMessage,true);

                // After leaving the bounds, the feet hold the current hold height with a speed
                // argument of 0.
                ApplyAirWalkHeightCorrection(feetPosition.y,this.airWalkHoldFeetY,verticalVelocity,headOffset,0f);
                return;
            }

            bool guideTargetStillPresent = IsAirWalkGuideTargetStillPresent();
            bool promotedGuideTarget = false;
            // A ceiling over a verified target cancels the guide and starts free descent with no
            // descent intent.
            if (guideTargetStillPresent&&!HasAirWalkTargetClearance(feetPosition,airWalkGuideTargetPoint,airWalkGuideTargetFeetY))
            {
                CancelAirWalkGuideAtCurrentHeight(feetPosition,"ceiling obstructs the selected guide route",true);
                ApplyAirWalkFreeDescent(feetPosition,0f,verticalVelocity,headOffset);
                return;
            }

            if (guideAcquisitionFound)
            {
                // If the selected guide collider no longer verifies, accept the same collider
                // when it is rediscovered close to the stored target.
                if (!guideTargetStillPresent&&airWalkGuideCollider!=null)
                {
                    Vector3 nearFloorDelta = guidePoint-airWalkGuideTargetPoint;
                    nearFloorDelta.y = 0f;
                    // Limits for rediscovery: same collider, within 0.8 m horizontally and 0.30 m
                    // vertically of the stored target.
                    if (guideCollider==airWalkGuideCollider&&nearFloorDelta.magnitude<=0.8f&&Mathf.Abs(guideFeetY-airWalkGuideTargetFeetY)<=0.30f)
                    {
                        guideTargetStillPresent = true;
                        airWalkNoTargetSince = -1f;
                    }
                }

                Vector3 sameTargetBoundsDelta = guidePoint-airWalkGuideReturnPoint;
                sameTargetBoundsDelta.y = 0f;
                float rediscoveredHorizontal = sameTargetBoundsDelta.magnitude;
                Vector3 rediscoveredFromPlayer = guidePoint-feetPosition;
                rediscoveredFromPlayer.y = 0f;
                float rediscoveredPlayerHorizontal = rediscoveredFromPlayer.magnitude;
                float rediscoveredTargetDelta = Vector3.Distance(new Vector3(guidePoint.x,0f,guidePoint.z),new Vector3(airWalkGuideTargetPoint.x,0f,airWalkGuideTargetPoint.z));
                float rediscoveredHeightDelta = Mathf.Abs(guideFeetY-airWalkGuideTargetFeetY);
                bool rediscoveredWithinSameBounds = rediscoveredHorizontal <= horizontalGuideRange&&rediscoveredPlayerHorizontal <= horizontalGuideRange;
                // Accept rediscovery only when the target has moved noticeably or a different
                // collider reports a surface some distance away from the stored target.
                bool rediscoveredSameTargetMoved = rediscoveredTargetDelta >= 0.8f || rediscoveredHeightDelta >= 0.16f;
                // A different collider counts only if its hit lies at least 0.35 m from the stored
                // target horizontally.
                bool rediscoveredDifferentOverlappingSurface = guideCollider!=null&&airWalkGuideCollider!=null&&guideCollider!=airWalkGuideCollider&&rediscoveredTargetDelta >= 0.35f;
                bool shouldPromoteGuideTarget = rediscoveredWithinSameBounds&&(rediscoveredSameTargetMoved||rediscoveredDifferentOverlappingSurface);
                bool storedTargetUnverified = !guideTargetStillPresent;
                // Promotion happens only while the stored target is unverified, so a verified
                // target is never replaced. The new point must also pass the same arrival-radius
                // rules, applied to the new point and the current player position.
                if (shouldPromoteGuideTarget&&storedTargetUnverified)
                {
                    Vector3 destinationBoundsDelta = guidePoint-airWalkGuideReturnPoint;
                    destinationBoundsDelta.y = 0f;
                    float destinationHorizontal = destinationBoundsDelta.magnitude;
                    bool destinationNearPlayer = rediscoveredFromPlayer.sqrMagnitude <= (arrivalRadius*arrivalRadius);
                    if (destinationHorizontal <= arrivalRadius*2f-0.001f && nearStartPoint && destinationNearPlayer)
                    {
                        airWalkGuideTargetPoint = guidePoint;
                        airWalkGuideTargetFeetY = guideFeetY;
                        airWalkGuideCollider = guideCollider;
                        airWalkNoTargetSince = -1f;
                        // The new initial distance is measured from the player, while the return
                        // point stays unchanged.
                        airWalkGuideInitialDistance = rediscoveredPlayerHorizontal;
                        airWalkGuideProgress = 0f;
                        airWalkGuideBlockedProgress = 0f;
                        airWalkGuideLastPosition = feetPosition;
                        airWalkGuideProgressInitialized = true;
                        airWalkSmoothedTargetY = feetPosition.y;
                        airWalkTargetVelocity = 0f;
                        promotedGuideTarget = true;
                        guideTargetStillPresent = true;
                    }
                }
            }

            if (!guideTargetStillPresent && !promotedGuideTarget)
            {
                // Descent intent ends the guide at once instead of waiting out the grace period
                // below.
                if (explicitDescentIntent)
                {
                    CancelAirWalkGuideAtCurrentHeight(feetPosition,"lower target unavailable; continuing free-air descent",false);
                    ApplyAirWalkFreeDescent(feetPosition,descentIntentStrength,verticalVelocity,headOffset);
                    return;
                }
                if (airWalkNoTargetSince<0f)
                {
                    airWalkNoTargetSince = Time.time;
                }
                // Short-circuit order makes each later check run only when the earlier ones pass.
                bool guideColliderStillActive = airWalkGuideCollider!=null&&airWalkGuideCollider.enabled&&airWalkGuideCollider.gameObject!=null&&airWalkGuideCollider.gameObject.activeInHierarchy;
                // Gives a missing target 0.7 s to reappear; the timer keeps the first missing time
                // until a verified frame sets it back to -1.
                bool guideMissingLongEnough = Time.time-airWalkNoTargetSince >= 0.7f;
                if (!guideColliderStillActive||guideMissingLongEnough)
                {
                    CancelAirWalkGuideAtCurrentHeight(feetPosition,"selected surface disappeared or became unsafe",true);
                    ApplyAirWalkFreeDescent(feetPosition,0f,verticalVelocity,headOffset);
                    return;
                }
            }
            else
            {
                airWalkNoTargetSince = -1f;
            }
            // The 0.05 floor keeps the progress fractions below from dividing by near-zero route
            // lengths.
            float planarProgressDistance = Mathf.Max(airWalkGuideInitialDistance,0.05f);
            Vector3 routeDirection = airWalkGuideTargetPoint - airWalkGuideReturnPoint;
            routeDirection.y = 0f;
            // A route with no horizontal length falls back to the direction toward the target,
            // then to the look direction.
            if (routeDirection.sqrMagnitude < 0.0001f)
            {
                Vector3 towardTarget = airWalkGuideTargetPoint - feetPosition;
                towardTarget.y = 0f;
                routeDirection = towardTarget.sqrMagnitude > 0.0001f
                    ? towardTarget.normalized
                    : GetPlanarLookDirection();
            }
            else
            {
                routeDirection.Normalize();
            }

            if (!airWalkGuideProgressInitialized)
            {
                airWalkGuideProgress = 0f;
                airWalkGuideBlockedProgress = 0f;
                airWalkGuideLastPosition = feetPosition;
                airWalkGuideProgressInitialized = true;
            }

            Vector3 frameTravelDelta = feetPosition-airWalkGuideLastPosition;
            frameTravelDelta.y = 0f;
            // Signed horizontal travel along the route since the previous step; negative means
            // moving back toward the start.
            float frameProgressDistance = Vector3.Dot(frameTravelDelta,routeDirection);
            float movementIntentSpeed = 0f;
            float movementHorizontalSpeed = 0f;
            float movementAlongForwardSpeed = 0f;

            if (hasMovementInput)
            {
                // Intent speed is signed along the route and scaled by stick magnitude clamped to
                // 1.
                movementIntentSpeed = Vector3.Dot(GetPlanarMovementDirection(),routeDirection)*this.movementSpeed*Mathf.Clamp01(thumbstickInput.magnitude);
                float intendedProgressDistance = movementIntentSpeed*Time.fixedDeltaTime;
                if (Mathf.Abs(intendedProgressDistance) > 0.0005f)
                {
                    // An intent opposite in sign to the accumulated value clears it before adding.
                    if (airWalkGuideBlockedProgress*movementIntentSpeed < -0.0001f)
                    {
                        airWalkGuideBlockedProgress = 0f;
                    }
                    // Adds the shortfall between intended and actual travel as a fraction of route
                    // length. Speed 3, full stick and a step of 0.02 give an intended 0.06; with
                    // 0.01 actually travelled on a 2 m route, it adds 0.025 per step, clamped to
                    // [-1, 1].
                    airWalkGuideBlockedProgress += (intendedProgressDistance-frameProgressDistance)/planarProgressDistance;
                    airWalkGuideBlockedProgress = Mathf.Clamp(airWalkGuideBlockedProgress,-1f,1f);
                }
                movementHorizontalSpeed = Mathf.Abs(movementIntentSpeed);
                movementAlongForwardSpeed = Mathf.Max(0f,movementIntentSpeed);
            }
            else if (Mathf.Abs(frameProgressDistance) > 0.0005f && Mathf.Abs(airWalkGuideBlockedProgress) > 0.0005f)
            {
                // Without input, movement against the accumulated sign clears it, and movement
                // with it drains it by the fraction travelled, stopping at 0.
                if (Mathf.Sign(frameProgressDistance)!=Mathf.Sign(airWalkGuideBlockedProgress))
                {
                    airWalkGuideBlockedProgress = 0f;
                }
                else
                {
                    float progressDrainStep = frameProgressDistance/planarProgressDistance;
                    if (Mathf.Abs(progressDrainStep)>=Mathf.Abs(airWalkGuideBlockedProgress))
                    {
                        airWalkGuideBlockedProgress = 0f;
                    }
                    else
                    {
                        airWalkGuideBlockedProgress -= progressDrainStep;
                    }
                }
            }

            // The route speed takes the largest of the input, controller and feet-rigidbody
            // projections, so whichever source reports faster travel drives the climb rate.
            Vector3 controllerPlanarVelocity = currentMoveVelocity;
            controllerPlanarVelocity.y = 0f;
            float controllerAlongForwardSpeed = Vector3.Dot(controllerPlanarVelocity,routeDirection);
            movementHorizontalSpeed = Mathf.Max(movementHorizontalSpeed,Mathf.Abs(controllerAlongForwardSpeed));
            movementAlongForwardSpeed = Mathf.Max(movementAlongForwardSpeed,controllerAlongForwardSpeed);

            Rigidbody feetRigidbodyForTravel = GetFeetRigidbody();
            if (feetRigidbodyForTravel!=null)
            {
                Vector3 rigidbodyPlanarVelocity = feetRigidbodyForTravel.velocity;
                rigidbodyPlanarVelocity.y = 0f;
                float rigidbodyAlongForwardSpeed = Vector3.Dot(rigidbodyPlanarVelocity,routeDirection);
                movementHorizontalSpeed = Mathf.Max(movementHorizontalSpeed,Mathf.Abs(rigidbodyAlongForwardSpeed));
                movementAlongForwardSpeed = Mathf.Max(movementAlongForwardSpeed,rigidbodyAlongForwardSpeed);
            }

            float verticalTravelDistance = Mathf.Abs(airWalkGuideTargetFeetY-airWalkGuideReturnPoint.y);
            float remainingVerticalDistance = Mathf.Abs(airWalkGuideTargetFeetY-feetPosition.y);
            float remainingHorizontalDistance = targetOffset.magnitude;
            // The effective forward speed is never taken below 0.35 m/s.
            float clearanceEffectiveMovementSpeed = Mathf.Max(movementAlongForwardSpeed,0.35f);
            // The margin stops the clearance calculation a little short of the target, and
            // remaining forward distance is never below 0.12 m.
            float clearanceForwardMargin = Mathf.Max(footSupportRadius*0.55f,0.1f);
            float remainingForwardDistance = Mathf.Max(remainingHorizontalDistance-clearanceForwardMargin,0.12f);
            float timeUntilClearanceReached = Mathf.Max(remainingForwardDistance/clearanceEffectiveMovementSpeed,Time.fixedDeltaTime*2f);
            // Example: 1.0 m left vertically and 2.1 m horizontally with a 0.1 margin give 2.0 m
            // at the 0.35 floor, about 5.71 s, so about 0.175 m/s.
            float clearanceRequiredVerticalSpeed = remainingVerticalDistance/timeUntilClearanceReached;
            // Proportional speed matches the route's slope to horizontal speed with a 10% margin;
            // a 2 m rise over 4 m at 1 m/s gives 0.55 m/s.
            float proportionalRequiredVerticalSpeed = verticalTravelDistance/Mathf.Max(planarProgressDistance,0.35f)*movementHorizontalSpeed*1.1f;
            // Floored at max(assist*0.6, 0.25) and capped at max(assist*2.5, headOffset*4). With
            // an assist speed of 1, the 0.175 example becomes 0.6.
            float commandedVerticalSpeed = Mathf.Max(Mathf.Max(airWalkAssistSpeed*0.6f,0.25f),Mathf.Max(clearanceRequiredVerticalSpeed,proportionalRequiredVerticalSpeed));
            float maximumAirWalkAuthority = Mathf.Max(airWalkAssistSpeed*2.5f,headOffset*4f);
            commandedVerticalSpeed = Mathf.Min(commandedVerticalSpeed,maximumAirWalkAuthority);

            // Final arrival shaping: slow the vertical speed as the player nears the guide target.
            float completionHeightRadius = Mathf.Max(footSupportDistance*1.2f,0.12f);
            float completionHorizontalRadius = Mathf.Max(clearanceForwardMargin*2f,0.3f);
            float heightNearnessRange = 1.0f - Mathf.Clamp01(remainingVerticalDistance/completionHeightRadius);
            float horizontalNearnessRange = 1.0f - Mathf.Clamp01(remainingHorizontalDistance/completionHorizontalRadius);
            // Nearness is the product of height and horizontal closeness, so both must be close;
            // halfway on each gives a blend of 0.25 toward the clamp speed.
            float completionNearness = heightNearnessRange*horizontalNearnessRange;
            float completionClampSpeed = Mathf.Max(0.3f,airWalkAssistSpeed*0.25f);
            commandedVerticalSpeed = Mathf.Lerp(commandedVerticalSpeed,Mathf.Min(commandedVerticalSpeed,completionClampSpeed),completionNearness);

            // Backward intent means travelling more than 0.002 m backward this step, or stick
            // intent below -0.05 m/s along the route.
            bool hasBackwardIntent = frameProgressDistance < -0.002f || (hasMovementInput&&movementIntentSpeed < -0.05f);
            float guideStartRadius = Mathf.Max(footSupportRadius*1.5f,0.18f);
            Vector3 offsetFromStart = feetPosition-airWalkGuideReturnPoint;
            offsetFromStart.y = 0f;
            // Travel or intent pointing back along the route, within guideStartRadius of the
            // start, clears blocked progress.
            if (hasBackwardIntent&&offsetFromStart.magnitude<=guideStartRadius)
            {
                airWalkGuideBlockedProgress = 0f;
            }
            // Signed progress can go below 0 or above 1; only the sum with blocked progress is
            // clamped.
            float routeSignedProgress = Vector3.Dot(feetPosition-airWalkGuideReturnPoint,routeDirection)/planarProgressDistance;
            float guideProgressTarget = Mathf.Clamp01(routeSignedProgress+airWalkGuideBlockedProgress);
            // Converts vertical speed into a progress fraction per step. Speed 0.6, a step of 0.02
            // and a 2 m rise give 0.006 per step, so height can never change faster than the
            // commanded speed.
            float guideProgressStep = commandedVerticalSpeed*Time.fixedDeltaTime/Mathf.Max(verticalTravelDistance,0.1f);
            airWalkGuideProgress = Mathf.MoveTowards(airWalkGuideProgress,guideProgressTarget,guideProgressStep);
            // Stored after use so the next step measures only its own travel.
            airWalkGuideLastPosition = feetPosition;

            // Vertical band from START point to HIT point.
            float routeTargetY = Mathf.Lerp(airWalkGuideReturnPoint.y,airWalkGuideTargetFeetY,airWalkGuideProgress);

            // The smoothing time is kept within [0.1, 0.4]. SmoothDamp is capped at the commanded
            // speed and carries its rate in airWalkTargetVelocity between steps.
            float minimumSmoothTime = Mathf.Clamp(airWalkTargetSmoothTime,0.1f,0.4f);
            airWalkSmoothedTargetY = Mathf.SmoothDamp(airWalkSmoothedTargetY,routeTargetY,ref airWalkTargetVelocity,minimumSmoothTime,commandedVerticalSpeed,Time.fixedDeltaTime);
            ApplyAirWalkHeightCorrection(feetPosition.y,this.airWalkSmoothedTargetY,verticalVelocity,headOffset,commandedVerticalSpeed);
        }

        /// <summary>
        /// Restores every air-walk field to its starting value. Clearing airWalkStateInitialized
        /// makes the next ApplyAirWalkAssist call run InitializeAirWalkRuntimeState before any
        /// other decision.
        /// </summary>
        private void ResetAirWalkHold()
        {
            airWalkLastOpenSurfaceScanTime = -1f;
            this.hasAirWalkHoldHeight = false;
            this.airWalkHoldFeetY = 0f;
            this.airWalkSmoothedTargetY = 0f;
            this.airWalkTargetVelocity = 0f;
            this.airWalkAppliedVerticalSpeed = 0f;
            this.airWalkAppliedVerticalSpeedVelocity = 0f;
            this.airWalkGuideReturnPoint = Vector3.zero;
            this.airWalkGuideTargetPoint = Vector3.zero;
            this.airWalkGuideCollider = null;
            this.airWalkGuideReturnActive = false;
            this.airWalkGuideTargetFeetY = 0f;
            this.airWalkGuideInitialDistance = 0f;
            this.airWalkGuideProgress = 0f;
            this.airWalkGuideBlockedProgress = 0f;
            this.airWalkGuideLastPosition = Vector3.zero;
            this.airWalkGuideProgressInitialized = false;
            this.airWalkWasAscending = false;
            this.airWalkGroundContactFrames = 0;
            this.airWalkGroundRearmLatched = false;
            this.airWalkFreeDescentSpeed = 0f;
            this.airWalkNoTargetSince = -1f;
            this.airWalkBlockedTargetCollider = null;
            this.airWalkBlockedTargetPoint = Vector3.zero;
            this.airWalkBlockedAtPosition = Vector3.zero;
            this.airWalkBlockedTargetFeetY = 0f;
            // 0.9 is the same blocked-target radius the landing path restores.
            this.airWalkBlockedTargetRadius = 0.9f;
            this.airWalkBlockedTargetUntil = -1f;
            this.airWalkDepartureSurfacePoint = Vector3.zero;
            // The departure normal is reset to up rather than zero, so it still has a valid
            // direction.
            this.airWalkDepartureSurfaceNormal = Vector3.up;
            this.airWalkDepartureSurfaceCollider = null;
            this.airWalkHasDepartureSurface = false;
            this.airWalkAssistActive = false;
            this.airWalkWaitingForTakeoff = false;
            this.airWalkStateInitialized = false;
            this.airWalkTakeoffClearFrames = 0;
        }
    }
}
