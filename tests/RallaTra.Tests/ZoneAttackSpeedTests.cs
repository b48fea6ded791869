/*
 * Checks that a damage-over-time zone named like Huntress's Arrow Rain fires faster with its
 * owner's attack speed, while other zones keep their set frequency, even one already running when
 * Arrow Rain is cast. A helper builds an owner body and a zone, starts the zone and counts ticks
 * over fixed steps.
 */
using EntityStates.Huntress;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace RallaTra.Tests
{
    [Collection(PluginCollection.Name)]
    public class ZoneAttackSpeedTests
    {
        /// <summary>
        /// The owner reaches the zone only through its ProjectileController, so that link is what
        /// carries attack speed.
        /// </summary>
        private static int TicksInOneSecond(string zoneName, float ownerAttackSpeed)
        {
            GameObject owner = new GameObject("HuntressBody");
            owner.AddComponent<CharacterBody>().attackSpeed = ownerAttackSpeed;
            GameObject zoneObject = new GameObject(zoneName);
            zoneObject.AddComponent<ProjectileController>().owner = owner;
            ProjectileDotZone zone = zoneObject.AddComponent<ProjectileDotZone>();
            zone.fireFrequency = 4f;
            zone.Start();
            for (int i = 0; i < 55; i++) zone.FixedUpdate(); // 1.1 s
            return zone.ticksFired;
        }

        [Fact]
        public void ArrowRainZoneTicksWithOwnerAttackSpeed()
        {
            // At fireFrequency 4, one second gives 4 ticks at attack speed 1 and 8 at attack speed
            // 2.
            Assert.Equal(8, TicksInOneSecond("HuntressArrowRain(Clone)", 2f));
            Assert.Equal(4, TicksInOneSecond("HuntressArrowRain(Clone)", 1f));
        }

        [Fact]
        public void OtherZonesKeepTheirRate()
        {
            Assert.Equal(4, TicksInOneSecond("SomeOtherDotZone(Clone)", 2f));

            // A zone already burning when Arrow Rain is cast is not taken for the rain's zone.
            ProjectileDotZone burning = new GameObject("SomeOtherDotZone(Clone)").AddComponent<ProjectileDotZone>();
            burning.fireFrequency = 4f;
            burning.Start();
            CharacterBody huntress = TestKit.Body("HuntressBody(Clone)");
            huntress.attackSpeed = 2f;
            // The cast uses attack speed 2 while the ownerless zone, started earlier, is already
            // ticking.
            TestKit.Enter(huntress, new ArrowRain()).DoFireArrowRain();
            for (int i = 0; i < 55; i++) burning.FixedUpdate(); // 1.1 s
            Time.time += 2f; // the cast window closes
            Assert.Equal(4, burning.ticksFired);
        }
    }
}
