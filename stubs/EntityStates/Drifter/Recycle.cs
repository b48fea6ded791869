// Stand-in for the game (EntityStates.Drifter.Recycle): the alternate special; it turns an item into a temporary one.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.Drifter
{
    public class Recycle : JunkSkill
    {
        /// <summary>The item given as a temporary item on enter.</summary>
        public ItemIndex itemIndex = ItemIndex.None;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            Inventory inventory = characterBody != null ? characterBody.inventory : null;
            if (inventory != null && itemIndex != ItemIndex.None) inventory.GiveItemTemp(itemIndex, 1f);
        }
    }
}
