// Stand-in for the game (RoR2.IOnIncomingDamageServerReceiver): a part of a body that a hit is
// shown to first (HealthComponent.onIncomingDamageReceivers holds them).
namespace RoR2
{
    public interface IOnIncomingDamageServerReceiver
    {
    }
}
