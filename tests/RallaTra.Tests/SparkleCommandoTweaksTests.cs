/*
 * Checks the plugin's Commando changes: the hollow point bleed passive, the doubled phase round,
 * the longer suppressive fire with bonus phase rounds, the frag grenade that explodes on impact
 * and can be held to aim with a trajectory preview, the sabotage chain lightning, and the tactical
 * dive. LoadContent registers the prefabs and fills EntityStateCatalog's per-type configurations
 * and static state settings, so the states the tests build carry the numbers the assertions are
 * worked from. Tests make bodies with the local Body, enter states through Enter and set config
 * through With from TestKit, step states with Run, and find new projectiles by comparing the
 * ProjectileControllers present before and after an action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Commando;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Commando.StickyGrenade;
using EntityStates.Toolbot;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RallaTra.Tests.TestKit;

namespace RallaTra.Tests
{
    /// <summary>
    /// Runs in PluginCollection with the Captain tests, one at a time against the same fixture and
    /// config.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class SparkleCommandoTweaksTests
    {
        private readonly PluginFixture _fixture;

        public SparkleCommandoTweaksTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// These static fields are created before LoadContent reads them, so the prefabs already
        /// exist when it configures them. The phase round's speed of 100 and the grenade's 40 are
        /// the bases for the 200 m/s check and the landing point.
        /// </summary>
        private static readonly GameObject CommandoBodyPrefab = new GameObject("CommandoBody");
        private static readonly GameObject PhaseRound = Projectile("CommandoFMJ", 100f);
        private static readonly GameObject Grenade = Projectile("CommandoGrenadeProjectile", 40f);
        private static readonly GameObject Arc = new GameObject("GrenadeAimArc");
        private static readonly GameObject Ring = new GameObject("GrenadeAimRing");

        /// <summary>What content loading does before the game runs: the body, the states' settings.</summary>
        [ModuleInitializer]
        internal static void LoadContent()
        {
            CommandoBodyPrefab.AddComponent<SkillLocator>();
            BodyCatalog.Register(CommandoBodyPrefab);
            // A blast radius of 5 and a lifetime of 1 s (the fuse) feed the aim ring's size and
            // the landing-point calculation.
            ProjectileImpactExplosion grenade = Grenade.GetComponent<ProjectileImpactExplosion>();
            grenade.blastRadius = 5f;
            grenade.lifetime = 1f;
            Arc.AddComponent<LineRenderer>();
            // Unit bounds give the ring a half-size of 0.5, which its scale is divided by.
            Ring.AddComponent<Renderer>().bounds = new Bounds(Vector3.zero, Vector3.one);
            // These configurations run on states made through InstantiateState, so FireFMJ gets
            // this prefab and a base duration of 0.5.
            EntityStateCatalog.stateConfigurations[typeof(FireFMJ)] = s =>
            {
                FireFMJ fmj = (FireFMJ)s;
                fmj.projectilePrefab = PhaseRound;
                fmj.baseDuration = 0.5f;
            };
            EntityStateCatalog.stateConfigurations[typeof(AimGrenade)] = s =>
            {
                AimGrenade aim = (AimGrenade)s;
                aim.arcVisualizerPrefab = Arc;
                aim.endpointVisualizerPrefab = Ring;
                aim.endpointVisualizerRadiusScale = 1f;
            };
            // Stock barrage numbers: 6 bullets, 0.2 s apart before attack speed.
            FireBarrage.baseBulletCount = 6;
            FireBarrage.baseDurationBetweenShots = 0.2f;
            StickyGrenadeExplodeState.damageCoefficient = 1f;
            StickyGrenadeExplodeState.blastRadius = 5f;
            // Dive numbers: 0.5 s at a speed coefficient of 4 throughout. With move speed 7 that
            // gives 7 × 4 × 0.5 = 14 m.
            DodgeState.duration = 0.5f;
            DodgeState.initialSpeedCoefficient = 4f;
            DodgeState.finalSpeedCoefficient = 4f;
        }

        private static GameObject Projectile(string name, float speed)
        {
            // Builds a projectile prefab with the components the hooks read and registers it, so
            // it has a catalog entry when it is fired.
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            prefab.AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            prefab.AddComponent<ProjectileImpactExplosion>();
            ProjectileCatalog.Register(prefab);
            return prefab;
        }

        private ConfigFile Config => _fixture.Config;

        private void Tick()
        {
            // Calls Tick on the CommandoModule when the fixture holds it, and otherwise runs the
            // plugin's Update frame message.
            if (_fixture.Modules.TryGetValue("SparkleCommandoTweaks.CommandoModule", out object module)) ((SparkleCommandoTweaks.CommandoModule)module).Tick();
            else _fixture.Plugin.RunFrameMessage("Update");
        }

        private static CharacterBody Body(string name, Vector3 position, TeamIndex team)
        {
            // Builds a body with a state machine named Weapon, an input bank aiming from its
            // position along +z, a motor, a skill locator, health, and a hurt box on the given
            // team. This is the minimum the states and hooks under test touch.
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<EntityStateMachine>().customName = "Weapon";
            InputBankTest input = go.AddComponent<InputBankTest>();
            input.aimOrigin = position;
            input.aimDirection = Vector3.forward;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<SkillLocator>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            HurtBox hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.healthComponent;
            hurtBox.teamIndex = team;
            return body;
        }

        /// <summary>
        /// Named like a spawned instance, as the Commando-only checks expect. A body with another
        /// name, such as Huntress, gets no hollow point.
        /// </summary>
        private static CharacterBody Commando(Vector3 position = default) => Body("CommandoBody(Clone)", position, TeamIndex.Player);

        private static void Run(EntityState state, int steps)
        {
            // Each step is one FixedUpdate of the state.
            for (int i = 0; i < steps; i++) state.FixedUpdate();
        }

        private static GenericSkill Skill(CharacterBody body, System.Type stateType)
        {
            // Binds a fresh skill of the given state type to the body's Weapon machine, so
            // executing it enters that state there.
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = new SerializableEntityStateType(stateType);
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            skill.AssignSkill(def);
            skill.stateMachine = body.GetComponent<EntityStateMachine>();
            return skill;
        }

        private static List<GameObject> Fired(string prefabName, System.Action fire)
        {
            // Takes a snapshot of existing controllers first. Only new ones with the prefab's
            // clone name count, so leftovers from other tests are ignored.
            HashSet<ProjectileController> before = new HashSet<ProjectileController>(Object.FindObjectsOfType<ProjectileController>());
            fire();
            return Object.FindObjectsOfType<ProjectileController>().Where(p => !before.Contains(p) && p.name == prefabName + "(Clone)").Select(p => p.gameObject).ToList();
        }

        /// <summary>Runs with the config entry at value, then puts it back.</summary>
        private static TResult WithConfig<T, TResult>(ConfigEntry<T> entry, T value, System.Func<TResult> run)
        {
            // With only runs an action, so the result is captured here and returned after With has
            // put the entry back.
            TResult result = default;
            With(entry, value, () => result = run());
            return result;
        }

        // ---- Passive: hollow point ----

        private static int Bleeds(CharacterBody victim) =>
            victim.GetComponent<DotController>()?.dotStackList.Count(d => d.dotIndex == DotController.DotIndex.Bleed && d.totalDuration == 3f) ?? 0;

        private int HitWithCertainBleed(CharacterBody attacker, float procCoefficient)
        {
            // Each call uses a fresh monster at the origin. It reuses an existing
            // GlobalEventManager or creates one, and raises the bleed chance to 100 only for this
            // hit, so the result is certain. Bleeds then counts Bleed stacks lasting 3 s.
            CharacterBody victim = Body("LemurianBody(Clone)", Vector3.zero, TeamIndex.Monster);
            GlobalEventManager manager = GlobalEventManager.instance ?? new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            With(Config.Bind("Passive.空尖弹", "BleedChance", 10f), 100f,
                () => manager.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, procCoefficient = procCoefficient, damage = 10f }, victim.gameObject));
            return Bleeds(victim);
        }

        [Fact]
        public void HollowPointHitsBleedTheEnemy()
        {
            Assert.Equal(1, HitWithCertainBleed(Commando(), 1f));
        }

        [Fact]
        public void HollowPointNeedsACommandoAndAProcCoefficient()
        {
            // Both the proc coefficient of 0 and the non-Commando attacker must leave no bleed.
            Assert.Equal(0, HitWithCertainBleed(Commando(), 0f));
            Assert.Equal(0, HitWithCertainBleed(Body("HuntressBody(Clone)", Vector3.zero, TeamIndex.Player), 1f));
        }

        [Fact]
        public void TickMountsTheHollowPointPassiveWithItsIcon()
        {
            // The Tick fills the passive slot on the registered body prefab: enabled, with a name
            // token that resolves to the passive's name, and an icon.
            Tick();
            SkillLocator.PassiveSkill passive = CommandoBodyPrefab.GetComponent<SkillLocator>().passiveSkill;
            Assert.True(passive.enabled);
            Assert.Equal("空尖弹", Language.GetString(passive.skillNameToken));
            Assert.NotNull(passive.icon);
        }

        // ---- M2 phase round ----

        [Fact]
        public void PhaseRoundFiresTwiceAndFlies2xFaster()
        {
            // Built through the catalog so the configuration from LoadContent applies.
            FireFMJ state = (FireFMJ)EntityStateCatalog.InstantiateState(typeof(FireFMJ));
            Enter(Commando(), state);
            // The first step fires one round, and the next ten steps fire exactly one more.
            List<GameObject> first = Fired("CommandoFMJ", () => Run(state, 1));
            List<GameObject> second = Fired("CommandoFMJ", () => Run(state, 10));
            Assert.Single(first);
            Assert.Single(second);
            ProjectileSimple simple = first[0].GetComponent<ProjectileSimple>();
            // Start applies the speed, which doubles from the prefab's 100 to 200.
            simple.Start();
            Assert.Equal(200f, simple.desiredForwardSpeed, 3);
        }

        // ---- R suppressive fire ----

        private static FireBarrage Barrage(CharacterBody body)
        {
            // Attack speed 2 is what the interval checks divide by.
            body.attackSpeed = 2f;
            return Enter(body, new FireBarrage());
        }

        [Fact]
        public void BarrageFiresNineBulletsWithMoreAttackSpeedGain()
        {
            FireBarrage barrage = Barrage(Commando());
            // 9 bullets instead of 6, and the interval counts attack speed as 2.5 instead of 2:
            // 0.2 / 2.5 = 0.08 s.
            Assert.Equal(9, barrage.bulletCount);
            Assert.Equal(0.2f / 2.5f, barrage.durationBetweenShots, 4);
        }

        [Fact]
        public void BarrageTweakOffKeepsStockCountAndInterval()
        {
            FireBarrage barrage = WithConfig(Config.Bind("Special.火力压制", "Enabled", true), false, () => Barrage(Commando()));
            Assert.Equal(6, barrage.bulletCount);
            // With the tweak off, the stock numbers hold: 6 bullets and 0.2 / 2 = 0.1 s.
            Assert.Equal(0.1f, barrage.durationBetweenShots, 4);
        }

        [Fact]
        public void EverySixthBarrageBulletAddsAPhaseRound()
        {
            CharacterBody commando = Commando();
            commando.skillLocator.secondary = Skill(commando, typeof(FireFMJ));
            FireBarrage barrage = Barrage(commando);
            // 60 steps cover all 9 bullets. Only the sixth adds a phase round, so exactly one
            // appears, which needs the secondary to be FireFMJ.
            List<GameObject> bonus = Fired("CommandoFMJ", () => Run(barrage, 60));
            Assert.Single(bonus);
        }

        // ---- Alt R frag grenade ----

        [Fact]
        public void GrenadeExplodesOnImpactThenHitsThreeMoreTimes()
        {
            Vector3 at = new Vector3(8000f, 0f, 0f);
            CharacterBody commando = Commando(at);
            // The enemy is 3 m ahead, inside the 5 m blast radius.
            CharacterBody enemy = Body("LemurianBody(Clone)", at + new Vector3(0f, 0f, 3f), TeamIndex.Monster);
            ThrowGrenade throwGrenade = Enter(commando, new ThrowGrenade { projectilePrefab = Grenade });
            GameObject grenade = Fired("CommandoGrenadeProjectile", () => throwGrenade.FireProjectile()).Single();
            float before = enemy.healthComponent.health;

            grenade.GetComponent<ProjectileImpactExplosion>().OnProjectileImpact(new ProjectileImpactInfo { estimatedPointOfImpact = at });
            // Destroy is only queued, so the queue is flushed before checking that the grenade is
            // gone.
            UnityEngine.Object.DestroyQueued();

            Assert.True(grenade == null);
            // The total health lost must be 3 × 0.7 × the Commando's damage.
            Assert.Equal(3f * 0.7f * commando.damage, before - enemy.healthComponent.health, 3);
        }

        [Fact]
        public void GrenadeTweaksServeTheThrowNumbers()
        {
            // The tweak exposes the values the throw uses: the registered prefab, its launch speed
            // of 40, its 1 s lifetime as the fuse, and no pitch bonus.
            Assert.Equal(Grenade, SparkleCommandoTweaks.CommandoGrenadeTweaks.GrenadePrefab);
            Assert.Equal(40f, SparkleCommandoTweaks.CommandoGrenadeTweaks.LaunchSpeed);
            Assert.Equal(1f, SparkleCommandoTweaks.CommandoGrenadeTweaks.DetonationTime);
            Assert.Equal(0f, SparkleCommandoTweaks.CommandoGrenadeTweaks.PitchBonus);
        }

        [Fact]
        public void OtherProjectilesDoNotExplodeOnImpact()
        {
            // A copy of the phase round, not the grenade, must survive an impact.
            GameObject fmj = Object.Instantiate(PhaseRound);
            fmj.GetComponent<ProjectileImpactExplosion>().OnProjectileImpact(new ProjectileImpactInfo());
            Assert.False(fmj == null);
        }

        // ---- Alt R sabotage ----

        [Fact]
        public void SabotageExplosionThrowsPlasmaStyleChainLightning()
        {
            Vector3 at = new Vector3(8100f, 0f, 0f);
            CharacterBody commando = Commando(at);
            // The monster on the blast point is the one struck. The one 10 m away is where the
            // chain must start.
            Body("LemurianBody(Clone)", at, TeamIndex.Monster);
            CharacterBody next = Body("LemurianBody(Clone)", at + new Vector3(10f, 0f, 0f), TeamIndex.Monster);
            GameObject sticky = new GameObject("CommandoStickyGrenadeProjectile(Clone)");
            sticky.transform.position = at;
            sticky.AddComponent<ProjectileController>().owner = commando.gameObject;
            sticky.AddComponent<ProjectileDamage>().damage = 10f;
            sticky.AddComponent<EntityStateMachine>();
            int before = OrbManager.instance.orbs.Count;

            // Entering the explode state on a sticky grenade owned by the Commando adds one orb:
            // 10 damage × 0.8 = 8, with 2 bounces, of the Ukulele type.
            sticky.GetComponent<EntityStateMachine>().SetNextState(new StickyGrenadeExplodeState());

            LightningOrb orb = OrbManager.instance.orbs.Skip(before).OfType<LightningOrb>().Single();
            Assert.Equal(8f, orb.damageValue, 3);
            Assert.Equal(2, orb.bouncesRemaining);
            Assert.Equal(next.mainHurtBox, orb.target);
            Assert.Equal(LightningOrb.LightningType.Ukulele, orb.lightningType);
        }

        // ---- Alt R frag grenade: hold to aim, trajectory preview ----

        private static readonly LocalUser Player = new LocalUser { cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>() };

        private static GenericSkill GrenadeSpecial(CharacterBody commando)
        {
            // The player is inserted once, at the front of the list, and the camera is pointed at
            // this body, because hold-to-aim applies only to the body the camera follows.
            if (!LocalUserManager.localUsersList.Contains(Player)) LocalUserManager.localUsersList.Insert(0, Player);
            Player.cameraRigController.targetBody = commando;
            GenericSkill special = Skill(commando, typeof(ThrowGrenade));
            commando.skillLocator.special = special;
            return special;
        }

        private static void WatcherFrame()
        {
            // Runs one Update on every behaviour of the watcher object, then flushes queued
            // destroys so that removed previews are really gone.
            foreach (MonoBehaviour watcher in GameObject.Find("SparkleGrenadeAimWatcher").GetComponents<MonoBehaviour>()) watcher.RunFrameMessage("Update");
            UnityEngine.Object.DestroyQueued();
        }

        [Fact]
        public void GrenadeWaitsWhileTheKeyIsHeldAndThrowsOnRelease()
        {
            CharacterBody commando = Commando();
            GenericSkill special = GrenadeSpecial(commando);
            commando.inputBank.skill4.down = true;

            // While the key is held, executing returns false. After a frame the stock is still 1
            // and no state has been entered.
            Assert.False(special.ExecuteIfReady());
            WatcherFrame();
            Assert.Equal(1, special.stock);
            Assert.Null(commando.GetComponent<EntityStateMachine>().state);

            commando.inputBank.skill4.down = false;
            // Releasing the key throws: the stock drops to 0 and ThrowGrenade is entered.
            WatcherFrame();
            Assert.Equal(0, special.stock);
            Assert.IsType<ThrowGrenade>(commando.GetComponent<EntityStateMachine>().state);
        }

        [Fact]
        public void GrenadeOfABodyTheCameraDoesNotFollowThrowsAtOnce()
        {
            CharacterBody other = Commando();
            GenericSkill special = GrenadeSpecial(other);
            // The camera follows another body, so this body's grenade ignores the held key and
            // throws at once.
            Player.cameraRigController.targetBody = Commando();
            other.inputBank.skill4.down = true;

            Assert.True(special.ExecuteIfReady());
            Assert.IsType<ThrowGrenade>(other.GetComponent<EntityStateMachine>().state);
        }

        [Fact]
        public void AimingShowsTheArcAndBlastRingAtTheFuseLanding()
        {
            Vector3 at = new Vector3(8200f, 0f, 0f);
            CharacterBody commando = Commando(at);
            GenericSkill special = GrenadeSpecial(commando);
            commando.inputBank.skill4.down = true;
            special.ExecuteIfReady();
            WatcherFrame();

            LineRenderer arc = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == "GrenadeAimArc(Clone)");
            Transform ring = Object.FindObjectsOfType<Renderer>().Single(r => r.name == "GrenadeAimRing(Clone)").transform;
            // The arc must be drawn with more than 30 points.
            Assert.True(arc.positionCount > 30);
            // origin 1.1 m along the aim, 40 m/s for the 1 s fuse, gravity pulling 9.81 / 2 m down
            Vector3 landing = at + new Vector3(0f, -4.905f, 41.1f);
            Assert.True(Vector3.Distance(landing, ring.position) < 0.01f, ring.position.ToString());
            // The ring's scale is the blast radius 5 over its half-size 0.5, times 0.92: 9.2.
            Assert.Equal(5f / 0.5f * 0.92f, ring.localScale.x, 3);

            commando.inputBank.skill4.down = false;
            WatcherFrame();
            // Releasing the key throws and removes the preview arc.
            Assert.True(arc.gameObject == null);
        }

        // ---- Shift tactical dive ----

        private static DodgeState Dive(CharacterBody commando)
        {
            DodgeState dive = Enter(commando, new DodgeState());
            // 25 fixed steps of 0.02 s cover the dive's 0.5 s.
            Run(dive, 25);
            return dive;
        }

        [Fact]
        public void DiveGivesHalfASecondOfInvulnerability()
        {
            CharacterBody commando = Commando();
            Enter(commando, new DodgeState());
            float health = commando.healthComponent.health;
            commando.healthComponent.TakeDamage(new DamageInfo { damage = 10f });
            Assert.Equal(health, commando.healthComponent.health); // invincible: the hit is not taken
            // The dive grants HiddenInvincibility for 0.5 s, so a hit at its start takes nothing.
            Assert.Equal(0.5f, commando.timedBuffs.Single(t => t.buffIndex == RoR2Content.Buffs.HiddenInvincibility.buffIndex).timer, 3);
        }

        [Fact]
        public void DiveGoesOneAndAHalfTimesFurther()
        {
            CharacterBody commando = Commando();
            Dive(commando);
            // move speed 7 x coefficient 4 for 0.5 s = 14 m, x 1.5
            Assert.Equal(21f, commando.characterMotor.rootMotion.magnitude, 2);
        }

        [Fact]
        public void DiveDistanceMultiplierOfOneKeepsTheStockDive()
        {
            CharacterBody commando = Commando();
            // A multiplier of 1 leaves the stock distance of 14 m. The entry is restored
            // afterwards by With.
            With(Config.Bind("Utility.战术俯冲", "DistanceMultiplier", 1.5f), 1f, () => Dive(commando));
            Assert.Equal(14f, commando.characterMotor.rootMotion.magnitude, 2);
        }

        [Fact]
        public void DiveKeepsSprinting()
        {
            CharacterBody commando = Commando();
            commando.isSprinting = true;
            Enter(commando, new DodgeState());
            // Entering the dive must not clear sprinting.
            Assert.True(commando.isSprinting);
        }

        [Fact]
        public void DiveStaysHorizontalWhenAimingUp()
        {
            CharacterBody commando = Commando();
            // Aiming 0.6 up and 0.8 forward must still move the full 21 m along z, with no
            // vertical movement.
            commando.inputBank.aimDirection = new Vector3(0f, 0.6f, 0.8f);
            Dive(commando);
            Vector3 moved = commando.characterMotor.rootMotion;
            Assert.Equal(0f, moved.y, 4);
            Assert.Equal(21f, moved.z, 2);
        }
    }
}
