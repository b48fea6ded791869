// Stand-in for the game (EntityStates.Commando.CommandoWeapon.FireBarrage): a burst of bulletCount
// shots, one every durationBetweenShots (the base interval / attack speed); FireBullet counts each
// shot (the shot itself is not modelled).
using System.Runtime.CompilerServices;

namespace EntityStates.Commando.CommandoWeapon
{
    public class FireBarrage : BaseState
    {
        public static int baseBulletCount;
        public static float baseDurationBetweenShots;

        public int bulletCount;
        public float durationBetweenShots;
        private int totalBulletsFired;
        private float stopwatchBetweenShots;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            durationBetweenShots = baseDurationBetweenShots / attackSpeedStat;
            bulletCount = baseBulletCount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatchBetweenShots -= GetDeltaTime();
            if (stopwatchBetweenShots <= 0f && totalBulletsFired < bulletCount)
            {
                FireBullet();
                stopwatchBetweenShots += durationBetweenShots;
            }
            if (totalBulletsFired >= bulletCount && isAuthority) outer.SetNextStateToMain();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FireBullet()
        {
            totalBulletsFired++;
        }
    }
}
