/*
 * Checks the edge branches behind the main jobs with the same scripted Session steps. These cover
 * left-b when only the ground detector runs, sideways stick, wall transfer's toggle and cooldown,
 * Air Walk started in the air, look-down descent, and the cap on forcing the controller rig back
 * on.
 */
using Xunit;

namespace NoClipMod.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Left_b_with_only_the_ground_detector_on_turns_the_detector_off_and_not_noclip_on()
        {
            using Session s = new Session();
            // The ground detector is enabled alone from the menu. Left-b then only turns it off,
            // and all four colliders stay enabled.
            s.Run("menu NoClip V4/Ground Detector", "press left-b", "wait 0.1");

            Assert.Contains("GROUND DETECTOR: OFF", s.Log);
            Assert.DoesNotContain("NOCLIP ON", s.Log);
            Assert.Equal(4, s.EnabledRigColliders);
        }

        [Fact]
        public void Stick_to_the_side_moves_the_noclip_player_to_the_right_of_the_look_direction()
        {
            using Session s = new Session();
            s.DoubleTap();
            // At a look of 90 (facing +x), stick 1 0 moves the player toward -z, its right, and
            // leaves x unchanged.
            s.Run("look 90", "stick 1 0", "wait 1");

            Assert.True(s.Feet.z < -2f, "feet at " + s.Feet);
            Assert.InRange(s.Feet.x, -0.01f, 0.01f);
        }

        [Fact]
        public void Wall_transfer_needs_its_toggle_and_leaves_noclip_colliders_off()
        {
            using Session s = new Session();
            // Without its toggle, right-b does nothing and logs no Wall Transfer line.
            s.Run("stick 0 1", "wait 2", "stick 0 0", "press right-b", "wait 0.5");
            Assert.DoesNotContain("Wall Transfer", s.Log);

            s.Run("menu NoClip V4/Wall Transfer");
            s.DoubleTap();
            // The transfer also works during noclip and leaves all colliders disabled.
            s.Run("press right-b", "wait 0.5");
            Assert.Contains("Wall Transfer complete.", s.Log);
            Assert.True(s.Feet.z > 3.3f, "feet at " + s.Feet);
            Assert.Equal(0, s.EnabledRigColliders);
        }

        [Fact]
        public void Wall_transfer_pressed_during_its_cooldown_runs_once_the_cooldown_ends()
        {
            using Session s = new Session();
            s.Run("menu NoClip V4/Wall Transfer", "stick 0 1", "wait 2", "stick 0 0", "press right-b", "wait 0.05");
            Assert.Equal(1, s.Count("Wall Transfer complete."));

            // A press 0.05 s after the first transfer falls inside the cooldown and is held back.
            // It runs 0.3 s later, taking the player back below z = 3.
            s.Run("look 180", "press right-b", "wait 0.1");
            Assert.Equal(1, s.Count("Wall Transfer complete."));
            s.Run("wait 0.3");
            Assert.Equal(2, s.Count("Wall Transfer complete."));
            Assert.True(s.Feet.z < 3f, "feet at " + s.Feet);
        }

        [Fact]
        public void Air_walk_turned_on_in_the_air_hovers_at_once()
        {
            using Session s = new Session();
            s.DoubleTap();
            // Enabling Air Walk 0.3 s after a jump starts the hover at once, with no arming step.
            s.Run("press right-a", "wait 0.3", "menu NoClip V4/Air Walk", "wait 2");

            Assert.Contains("AIR WALK: ON - airborne hover active.", s.Log);
            Assert.StartsWith("AIR WALK: ACTIVE", s.Game.Hud);
            Assert.True(s.Feet.y > 1f, "feet at " + s.Feet);
        }

        [Fact]
        public void Air_walk_sinks_only_while_looking_down_with_the_stick_forward_and_look_down_descent_on()
        {
            // The guide ranges keep the floor and the platform out of reach, so only the
            // look-down descent can lower the hover.
            using Session s = new Session("[NoClipV4]\nAirWalkEnabled = true\nAirWalkHorizontalGuideRange = 0.5\nAirWalkVerticalGuideRange = 0.25\n");
            s.DoubleTap();
            s.Run("press right-a", "wait 1.5");
            float hover = s.Feet.y;
            Assert.Equal("AIR WALK: ACTIVE  |  HOVER", s.Game.Hud);

            // Stick forward at a level look keeps the hover height within 0.01 m.
            s.Run("stick 0 1", "wait 1");
            Assert.InRange(s.Feet.y, hover - 0.01f, hover + 0.01f);

            // This first toggle turns look-down descent off, so looking down 40 degrees still
            // holds the height.
            s.Run("menu NoClip V4/Air Walk/Look-Down Descent", "look 0 40", "wait 1");
            Assert.InRange(s.Feet.y, hover - 0.01f, hover + 0.01f);

            // The second toggle turns descent on again, and with the look down and the stick
            // forward the player sinks more than 0.3 m in 1 s.
            s.Run("menu NoClip V4/Air Walk/Look-Down Descent", "wait 1");
            Assert.True(s.Feet.y < hover - 0.3f, "feet at " + s.Feet + ", hover at " + hover);
        }

        [Fact]
        public void Controller_rig_is_not_forced_on_during_noclip_and_at_most_twice_after_it()
        {
            using Session s = new Session();
            // While noclip is on, the controller rig is left off even after 21 s.
            s.Run("press left-b", "controller-rig off", "wait 21");
            Assert.False(s.ControllerRigEnabled);

            s.Run("wait 0.5", "press left-b");
            // After noclip ends, three rounds of switching the rig off and waiting 20.5 s give
            // only two recoveries, so the third switch-off stays in place.
            for (int i = 0; i < 3; i++) s.Run("controller-rig off", "wait 20.5");
            Assert.Equal(2, s.Count("Recovered ControllerRig locomotion"));
            Assert.False(s.ControllerRigEnabled);
        }
    }
}
