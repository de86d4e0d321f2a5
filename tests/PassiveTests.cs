/*
 * Tests the raven passives that trigger on their own rather than on a key. These are Munin's anger
 * when the player is hurt and blood fury at low health, Hugin's light step on a run and its save
 * from a killing blow, and whether a raven stays seated through death. Each test seats a raven,
 * hurts or runs the player, and reads power spent as the drop in Strength, with a status effect, a
 * timestamp in the player's custom data and messages since a saved count. The constructor stores
 * the run speed and sets it to zero, and Dispose restores it, releases all inputs, clears the
 * world and removes the DeathKeepEquip key.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class PassiveTests : IDisposable
    {
        private readonly World world;
        private readonly float runSpeed;

        public PassiveTests(World world)
        {
            this.world = world;
            runSpeed = Me.m_runSpeed;
            Me.m_runSpeed = 0f;
        }

        public void Dispose()
        {
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            Me.m_runSpeed = runSpeed;
            world.Clear();
            // The key is removed here as well as inside the test, so an assert that fails mid-loop
            // cannot leave the world keeping gear for the next test.
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DeathKeepEquip.ToString());
        }

        private Player Me => world.Player;

        private static float Strength(ItemDrop.ItemData raven) => World.Strength(raven);

        /// <summary>
        /// Borrows the away toggle from StrengthTests so both test classes mark a raven away in the
        /// same way.
        /// </summary>
        private static void Away(ItemDrop.ItemData raven, bool away) => StrengthTests.Away(raven, away);

        private static void Setting(string key, object value) => World.Set("5. Raven items", key, value);

        /// <summary>
        /// Foes have 50 health, which Swing relies on to read damage as 50 minus the health left.
        /// </summary>
        private Character Foe(Vector3 offset) => world.Creature("$enemy_greydwarf", offset, health: 50f);

        private void Hurt(float damage) => World.Hit(Me, damage);

        /// <summary>
        /// Inputs are released after the given seconds, so movement stops before the next step of a
        /// test.
        /// </summary>
        private void Run(bool run, float seconds)
        {
            Me.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, run, false);
            Loop.Run(seconds);
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        }

        private bool Has(string effect) => Me.GetSEMan().HaveStatusEffect(effect);

        [Fact]
        public void MuninGetsAngryWhenYouAreHurtAndHuginLightensARun()
        {
            var hugin = world.Seat(false, 2, 50f);
            var munin = world.Seat(true, 2, 50f);
            float h = Strength(hugin), m = Strength(munin);
            int shown = MessageHud.Shown.Count;

            // A 5-point hit is enough for anger at level 2, which costs Munin 10 power and stores
            // a timestamp.
            Hurt(5f);
            Assert.True(Has("RavenWatch_Anger"));
            Assert.Equal(m - 10f, Strength(munin));
            Assert.True(Me.m_customData.ContainsKey("RavenWatch_angerAt"));

            // A 2.5-second run with no enemy near triggers light step, which costs Hugin 10.
            Run(true, 2.5f);
            Assert.True(Has("RavenWatch_LightStep"));
            Assert.Equal(h - 10f, Strength(hugin));
            Assert.True(Me.m_customData.ContainsKey("RavenWatch_stepAt"));

            string[] said = World.MessagesSince(shown);
            Assert.Contains(said, s => s.StartsWith("Злість Муніна: +"));
            Assert.Contains(said, s => s.StartsWith("Легкий крок: витривалість відновлюється на "));
        }

        [Fact]
        public void AngerWaitsForItsLevelStrengthPresenceAndCooldown()
        {
            var munin = world.Seat(true, 1, 50f);
            // The hit at level 1 is too early; the one with 9 power is one short of the cost of
            // 10; the one while away is ignored, so power stays at 50.
            Hurt(1f);
            Trust.SetLevel(munin, 2, 0f);
            Power.SetValue(munin, 9f);
            Hurt(1f);
            Power.SetValue(munin, 50f);
            Away(munin, true);
            Hurt(1f);
            Assert.False(Has("RavenWatch_Anger"));
            Assert.Equal(50f, Strength(munin));

            Away(munin, false);
            Hurt(1f);
            Me.GetSEMan().RemoveAllStatusEffects();
            // Once Munin is back the first hit triggers anger, 50 to 40; after the effect is
            // removed a second hit stays blocked by the cooldown, so power stays at 40.
            Hurt(1f);
            Assert.False(Has("RavenWatch_Anger"));
            Assert.Equal(40f, Strength(munin));
        }

        [Fact]
        public void LightStepNeedsARunWithNoEnemyWithinTwentyFiveMetres()
        {
            var hugin = world.Seat(false, 2, 50f);
            float h = Strength(hugin);
            // A walk, with run off, does not count, and a foe 20 m away blocks the next run.
            Run(false, 2.5f);
            Character foe = Foe(Vector3.right * 20f);
            Run(true, 2.5f);
            Assert.False(Has("RavenWatch_LightStep"));
            Assert.Equal(h, Strength(hugin));

            // At 30 m the foe is beyond 25 m, so the same run now triggers.
            foe.transform.position = Me.transform.position + Vector3.right * 30f;
            Run(true, 2.5f);
            Assert.True(Has("RavenWatch_LightStep"));
        }

        [Fact]
        public void HuginSavesAKillingBlowWithOneHealthAndAShield()
        {
            var hugin = world.Seat(false, 4, 100f);
            float h = Strength(hugin);
            int shown = MessageHud.Shown.Count;

            // A 100-point blow that would kill leaves exactly 1 health, costs Hugin 50 of its 100
            // power and stores the lastChance time.
            Hurt(100f);
            Assert.False(Me.IsDead());
            Assert.Equal(1f, Me.GetHealth());
            Assert.True(Has("RavenWatch_HuginShield"));
            Assert.Contains("Хугін врятував твою дупу. Але більше не буде!", World.MessagesSince(shown));
            Assert.Equal(h - 50f, Strength(hugin));
            Assert.True(Me.m_customData.ContainsKey("RavenWatch_lastChance"));
            // Another 100-point blow straight after still leaves health at 1.
            Hurt(100f);
            Assert.Equal(1f, Me.GetHealth());
        }

        [Fact]
        public void TheKillingBlowLandsBelowLevelFourWithoutStrengthWhileAwayAndOnCooldown()
        {
            // The stay chance is zero so a raven cannot survive the death and carry into the next
            // round.
            Setting("Ravens stay after death chance", 0f);
            int shown = MessageHud.Shown.Count;
            foreach (string why in new[] { "level", "strength", "away", "cooldown" })
            {
                // Each round differs from the working save in one way: level 3, 40 power against
                // the cost of 50, away, or a second blow three seconds after a saved first one.
                var hugin = world.Seat(false, why == "level" ? 3 : 4, 100f);
                if (why == "strength") Power.SetValue(hugin, 40f);
                Away(hugin, why == "away");
                if (why == "cooldown")
                {
                    Hurt(100f);
                    Loop.Run(3f);
                }
                Hurt(100f);
                Assert.True(Me.IsDead(), why);
                // The player is revived each round so the next one starts alive.
                world.Revive();
            }
            Assert.Contains("Хугін знесилений: 40/50 сили.\nДай йому перепочити, сили прийдуть.", World.MessagesSince(shown));
        }

        [Fact]
        public void MuninsBloodFuryMakesYouHitHarderAndFasterBelowAThirdOfHealth()
        {
            // Small passives are made to cost far more than the raven's 100 power, so only blood
            // fury's cost of 50 shows in Strength.
            Setting("Small passives cost", 1000f);
            var munin = world.Seat(true, 4, 100f);
            float m = Strength(munin);
            int shown = MessageHud.Shown.Count;

            Hurt(20f);
            Assert.True(Has("RavenWatch_BloodFury"));
            Assert.Contains(World.MessagesSince(shown), s => s.StartsWith("Кривава лють Муніна!"));
            Assert.Equal(m - 50f, Strength(munin));
            Assert.True(Me.m_customData.ContainsKey("RavenWatch_bloodFury"));

            // A torch is equipped and used for both the swing and the draw, before and after the
            // fury is removed.
            world.Give("Torch", 1);
            Me.UseItem(null, Me.GetInventory().GetAllItems().Last(), true);
            float dealt = Swing(), drawn = Draw();
            Me.GetSEMan().RemoveStatusEffect("RavenWatch_BloodFury".GetStableHashCode());
            // With the fury on, damage must be 1.3 times and draw 1.2 times the plain values, to
            // two decimal places.
            Assert.Equal(1.3f * Swing(), dealt, 2);
            Assert.Equal(1.2f * Draw(), drawn, 2);
        }

        private float Swing()
        {
            // Each call places a new 50-health foe 2 m ahead and hits it for 10 from the player.
            Character foe = Foe(Vector3.forward * 2f);
            World.Hit(foe, 10f, Me);
            return 50f - foe.GetHealth();
        }

        private float Draw()
        {
            // Holding block for one second draws the equipped item, and the draw percentage is
            // read before release.
            Me.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false);
            Loop.Run(1f);
            float drawn = Me.GetAttackDrawPercentage();
            Me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return drawn;
        }

        [Fact]
        public void BloodFuryWaitsForLowHealthLevelStrengthPresenceAndCooldown()
        {
            Setting("Small passives cost", 1000f);
            var munin = world.Seat(true, 3, 100f);
            int shown = MessageHud.Shown.Count;
            // The hit at level 3 is too early, and the 5-point hit at level 4 does not bring
            // health low enough.
            Hurt(20f);
            Me.SetHealth(Me.GetMaxHealth());
            Trust.SetLevel(munin, 4, 0f);
            Hurt(5f);
            // With 40 power the 15-point hit reaches low health, but Munin is spent, below the
            // cost of 50, which the message reports as 40/50.
            Power.SetValue(munin, 40f);
            Hurt(15f);
            Me.SetHealth(Me.GetMaxHealth());
            Power.SetValue(munin, 100f);
            // At full power but away, a low-health hit still triggers nothing.
            Away(munin, true);
            Hurt(20f);
            Me.SetHealth(Me.GetMaxHealth());
            Assert.False(Has("RavenWatch_BloodFury"));
            Assert.Contains("Мунін видихся: 40/50 сили.\nЙди когось убий — тоді поговоримо.", World.MessagesSince(shown));

            Away(munin, false);
            Hurt(20f);
            Assert.True(Has("RavenWatch_BloodFury"));
            Me.SetHealth(Me.GetMaxHealth());
            Me.GetSEMan().RemoveAllStatusEffects();
            // After removing the effect, the same hit is blocked by the cooldown.
            Hurt(20f);
            Assert.False(Has("RavenWatch_BloodFury"));
        }

        [Fact]
        public void ALoyalHuginStaysOnTheShoulderThroughDeathAndFliesBack()
        {
            // A stay chance of 100 makes a trusted Hugin certain to stay.
            Setting("Ravens stay after death chance", 100f);
            var hugin = world.Seat(false, 3, 50f);
            Hurt(100f);
            Assert.True(Me.IsDead());
            // The stay is recorded as "1" in the item's custom data, and the raven remains
            // equipped on the body.
            Assert.Equal("1", hugin.m_customData["RavenWatch_stayed"]);
            Assert.True(hugin.m_equipped);

            int shown = MessageHud.Shown.Count;
            world.Revive();
            // Six seconds after revival cover the flight back and the loyalty message.
            Loop.Run(6f);
            Assert.Contains("Вірність!\nХугін не пішов у могилу — летить до тебе.", World.MessagesSince(shown));
            Assert.True(Has("RavenWatch_LoyalH"));
        }

        [Fact]
        public void RavensGoToTheGraveWhenAwayOrNotTrustedAndAreKeptWhereTheWorldKeepsGear()
        {
            Setting("Ravens stay after death chance", 100f);
            int shown = MessageHud.Shown.Count;
            foreach (string why in new[] { "level", "away", "world" })
            {
                // Level 2 is too low to stay; the away raven goes to the grave as well; only the
                // world's keep-gear key keeps the raven equipped and in the inventory.
                var munin = world.Seat(true, why == "level" ? 2 : 3, 50f);
                Away(munin, why == "away");
                if (why == "world") ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathKeepEquip);
                Hurt(100f);
                Assert.Equal(why == "world", munin.m_equipped);
                Assert.Equal(why == "world", Me.GetInventory().ContainsItem(munin));
                world.Revive();
                Loop.Run(6f);
                ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DeathKeepEquip.ToString());
                // The raven is unseated each round so the next one starts with a fresh seat.
                world.Unseat();
            }
            // No message starting with that word may appear in any round.
            Assert.DoesNotContain(World.MessagesSince(shown), s => s.StartsWith("Впертість!"));
        }
    }
}
