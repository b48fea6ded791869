// Stand-in for the game (RoR2.OverlapAttack): a melee hit volume's damage numbers.
namespace RoR2
{
    public class OverlapAttack
    {
        public float damage;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
    }
}
