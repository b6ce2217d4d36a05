/*
 * Runs the mod end to end through a Session per test. Each test builds the Session, optionally
 * from saved settings text, then feeds it scripted steps through Run: button presses, stick
 * values, look angles, waits and menu paths. It then checks the rig's enabled colliders, the foot
 * position, the HUD text, the log lines and the saved preferences file. The using statement
 * disposes each Session when its test ends.
 */
using System.IO;
using Xunit;

namespace NoClipMod.Tests
{
    /// <summary>One test a job of the mod, each run through the host from the mod's start.</summary>
    public class JobTests
    {
        [Fact]
        public void Loading_reads_saved_settings_within_their_bounds_and_builds_the_menu()
        {
            using Session s = new Session("[NoClipV4]\nNoClipEnabled = true\nMovementSpeed = 0.0\n");

            Assert.Equal(0, s.EnabledRigColliders);
            Assert.Contains("Move Speed: 1\n", s.Output("menu NoClip V4/Movement"));
            // The top menu must list every page on its own line, indented by two spaces and
            // followed by " >".
            string main = s.Output("menu NoClip V4");
            foreach (string page in new[] { "Movement", "Ground Detector", "Air Walk", "Wall Transfer", "Presets" })
                Assert.Contains("  " + page + " >", main);
        }

        [Fact]
        public void Left_b_turns_noclip_on_and_a_later_press_turns_it_off()
        {
            using Session s = new Session();

            // Each press is followed by a wait so the toggle takes effect before the checks. The
            // same four colliders disabled when noclip turns on are restored when it turns off.
            s.Run("press left-b", "wait 0.5");
            Assert.Equal(0, s.EnabledRigColliders);
            Assert.Contains("NOCLIP ON - disabled 4 player collider(s)", s.Log);

            s.Run("press left-b", "wait 0.5");
            Assert.Equal(4, s.EnabledRigColliders);
            Assert.Contains("NOCLIP OFF - restored 4 collider(s).", s.Log);
        }

        [Fact]
        public void Double_tap_turns_on_noclip_and_ground_detector_and_a_single_press_turns_both_off()
        {
            using Session s = new Session();

            // A double tap turns on both noclip and the ground detector. Even with all colliders
            // off, the feet settle between 0.06 and 0.1 m instead of falling through the floor.
            s.DoubleTap();
            Assert.Contains("INPUT: NoClip + Ground Detector enabled.", s.Log);
            Assert.Equal(0, s.EnabledRigColliders);
            Assert.InRange(s.Feet.y, 0.06f, 0.1f);

            // One left-b press turns off both features and re-enables all four colliders.
            s.Run("press left-b", "wait 0.1");
            Assert.Contains("GROUND DETECTOR: OFF", s.Log);
            Assert.Equal(4, s.EnabledRigColliders);
        }

        [Fact]
        public void Stick_moves_the_noclip_player_in_the_look_direction_through_the_wall()
        {
            using Session s = new Session();

            // With the stick full forward for 1.5 s, the feet pass z = 3.3, beyond the wall, while
            // x stays within 0.01 of zero. After turning to a look of 90, the same stick moves the
            // player along +x, so movement follows the look yaw.
            s.Run("press left-b", "stick 0 1", "wait 1.5");
            Assert.True(s.Feet.z > 3.3f, "feet at " + s.Feet);
            Assert.InRange(s.Feet.x, -0.01f, 0.01f);

            s.Run("look 90", "wait 0.5");
            Assert.True(s.Feet.x > 1f, "feet at " + s.Feet);
        }

        [Fact]
        public void Ground_detector_holds_the_feet_on_the_floor_and_lifts_them_onto_the_step()
        {
            using Session s = new Session();

            s.DoubleTap();
            s.Run("wait 3");
            Assert.InRange(s.Feet.y, 0.07f, 0.1f);

            // Facing 180 and walking for 0.8 s brings the feet to z between -4 and -2. There the
            // detector lifts them to 0.31–0.35 m, the step's height.
            s.Run("look 180", "stick 0 1", "wait 0.8", "stick 0 0", "wait 1");
            Assert.InRange(s.Feet.z, -4f, -2f);
            Assert.InRange(s.Feet.y, 0.31f, 0.35f);
        }

        [Fact]
        public void Square_ground_map_always_on_keeps_the_feet_up_where_the_probes_miss()
        {
            using Session s = new Session();
            s.DoubleTap();
            // The loop below advances 0.02 s at a time at 0.3 stick speed, so the check lands just
            // past x = -20.2. This is beyond the floor, yet the map keeps the feet at floor
            // height.
            s.Run("menu NoClip V4/Ground Detector/Square Ground Map", "menu NoClip V4/Ground Detector/Map Always On");

            // Walk to the floor's edge at x = -20, then slowly past it.
            s.Run("look 270", "stick 0 1", "wait 4.9", "stick 0 0", "wait 1", "stick 0 0.3");
            while (s.Feet.x > -20.2f) s.Run("wait 0.02");
            Assert.InRange(s.Feet.y, 0.06f, 0.1f);
        }

        [Fact]
        public void Jump_lifts_the_rig_and_it_lands_again_but_not_while_airborne()
        {
            using Session s = new Session();
            s.DoubleTap();

            // The first jump lifts the feet above 0.5 m within 0.2 s. The second press comes while
            // the player is airborne and is ignored, so only one 5.50 m/s jump line is logged.
            // After 2 s the feet are back on the floor.
            s.Run("press right-a", "wait 0.2");
            Assert.True(s.Feet.y > 0.5f, "feet at " + s.Feet);
            s.Run("press right-a", "wait 2");
            Assert.Equal(1, s.Count("JUMP - fixed velocity=5.50m/s"));
            Assert.InRange(s.Feet.y, 0.07f, 0.1f);

            // Once the player has landed, the space key also jumps, which makes the count two.
            s.Run("key space", "wait 0.2");
            Assert.Equal(2, s.Count("JUMP - fixed velocity"));
        }

        [Fact]
        public void Air_walk_arms_on_the_ground_hovers_after_takeoff_and_guides_onto_the_platform()
        {
            using Session s = new Session();
            s.DoubleTap();
            // Air Walk turned on while grounded only arms itself and waits for takeoff.
            s.Run("look 90", "stick 0 1", "wait 0.8", "stick 0 0", "wait 0.5", "menu NoClip V4/Air Walk", "wait 0.5");
            Assert.Equal("AIR WALK: ON  |  GROUNDED / ARMED - WAITING FOR TAKEOFF", s.Game.Hud);

            // The jump switches the HUD to ascending. The height measured 1.4 s later is taken as
            // the hover height, which must be above 1.3 m and drift by no more than 0.02 m over
            // the next 0.5 s.
            s.Run("press right-a", "wait 0.1");
            Assert.Equal("AIR WALK: ACTIVE  |  JUMP / ASCENDING", s.Game.Hud);
            s.Run("wait 1.4");
            float hover = s.Feet.y;
            s.Run("wait 0.5");
            Assert.True(hover > 1.3f, "hover at " + hover);
            Assert.InRange(s.Feet.y, hover - 0.02f, hover + 0.02f);

            // Over the platform (x 4..7, top 1.2 m) the guide sets the player down on it.
            s.Run("stick 0 0.5", "wait 0.5", "stick 0 0", "wait 2");
            Assert.Contains("AIR WALK: physical landing confirmed", s.Log);
            Assert.InRange(s.Feet.x, 4f, 7f);
            Assert.InRange(s.Feet.y, 1.24f, 1.3f);

            // A second toggle of the Air Walk menu entry turns it off.
            s.Run("menu NoClip V4/Air Walk", "wait 0.1");
            Assert.Equal("AIR WALK: OFF", s.Game.Hud);
        }

        [Fact]
        public void Wall_transfer_puts_the_player_beyond_the_wall_from_right_b_and_from_the_menu()
        {
            using Session s = new Session();
            // Wall Transfer is toggled on, and 2 s of forward stick leaves the player standing
            // against the wall with colliders active.
            s.Run("menu NoClip V4/Wall Transfer", "stick 0 1", "wait 2", "stick 0 0", "wait 0.3");

            // Right-b places the feet beyond z = 3.3 at floor height, and all four colliders stay
            // enabled because noclip is off.
            s.Run("press right-b", "wait 0.5");
            Assert.True(s.Feet.z > 3.3f, "feet at " + s.Feet);
            Assert.InRange(s.Feet.y, 0.07f, 0.1f);
            Assert.Equal(4, s.EnabledRigColliders);

            // Facing back, the menu action crosses the wall the other way, which makes two
            // completions.
            s.Run("look 180", "menu NoClip V4/Wall Transfer/Transfer Now", "wait 0.5");
            Assert.True(s.Feet.z < 3f, "feet at " + s.Feet);
            Assert.Equal(2, s.Count("Wall Transfer complete."));

            // Facing 90 there is no wall within 1.8 m, so the count stays at two.
            s.Run("look 90", "menu NoClip V4/Wall Transfer/Transfer Now", "wait 0.5");
            Assert.Contains("Wall Transfer: no usable wall detected within 1.8m.", s.Log);
            Assert.Equal(2, s.Count("Wall Transfer complete."));
        }

        [Fact]
        public void Menu_floats_stop_at_their_minimum_presets_set_values_and_both_are_saved_and_loaded()
        {
            using Session s = new Session();

            // Thirteen decrements drive the speed down to its minimum of 1. The file already holds
            // 1.0 right after this, so the change is saved without a quit.
            for (int i = 0; i < 13; i++) s.Run("menu NoClip V4/Movement/Move Speed -");
            Assert.Contains("menu: Move Speed = 1\n", s.Log);
            Assert.Contains("MovementSpeed = 1.0\n", File.ReadAllText(s.PreferencesFile));

            // The Fast preset sets several values at once, and both are written to the file.
            s.Run("menu NoClip V4/Presets/Fast");
            string saved = File.ReadAllText(s.PreferencesFile);
            Assert.Contains("MovementSpeed = 5.25\n", saved);
            Assert.Contains("AirWalkAssistSpeed = 4.0\n", saved);

            // Quitting and then restarting loads the saved 5.25 back into the menu.
            s.Run("quit");
            s.Restart();
            Assert.Contains("Move Speed: 5.25\n", s.Output("menu NoClip V4/Movement"));
        }

        [Fact]
        public void Level_change_and_respawn_keep_noclip_on_and_apply_it_to_the_new_rig()
        {
            using Session s = new Session();
            // Each level change and each respawn applies noclip to the new rig again, adding
            // another "disabled 4" line per event. The rig-change notice appears once, on the
            // respawn.
            s.Run("press left-b", "wait 0.5", "level", "wait 0.1");

            Assert.Equal(0, s.EnabledRigColliders);
            Assert.Equal(2, s.Count("NOCLIP ON - disabled 4 player collider(s)"));

            s.Run("respawn", "wait 0.1");
            Assert.Equal(0, s.EnabledRigColliders);
            Assert.Equal(3, s.Count("NOCLIP ON - disabled 4 player collider(s)"));
            Assert.Equal(1, s.Count("Physics rig changed; applying NoClip to the new rig."));
        }

        [Fact]
        public void Controller_rig_left_off_after_noclip_is_turned_back_on_after_the_grace_period()
        {
            using Session s = new Session();
            // Noclip is turned on and off, then the controller rig is switched off. It is still
            // off after 19 s and is back on 1.5 s later, so the grace period ends between 19 and
            // 20.5 s.
            s.Run("press left-b", "wait 0.5", "press left-b", "controller-rig off", "wait 19");
            Assert.False(s.ControllerRigEnabled);

            s.Run("wait 1.5");
            Assert.True(s.ControllerRigEnabled);
            Assert.Contains("Recovered ControllerRig locomotion", s.Log);
        }

        [Fact]
        public void Unloading_restores_colliders_and_controller_rig_and_saves_settings()
        {
            using Session s = new Session();
            // Quitting with noclip on and the controller rig off restores both and saves
            // NoClipEnabled = true.
            s.Run("press left-b", "wait 0.1", "controller-rig off", "quit");

            Assert.Equal(4, s.EnabledRigColliders);
            Assert.True(s.ControllerRigEnabled);
            Assert.Contains("NoClipEnabled = true\n", File.ReadAllText(s.PreferencesFile));
            Assert.Contains("NoClip unloaded - player colliders restored.", s.Log);
        }
    }
}
