/*
 * Holds mutable per-instance flags, an owner body and a ReachedMaxAt time that starts at -1.
 */
using RoR2;

namespace ZenlaLin
{
    internal sealed class ChefCleaverRuntime
    {
        public bool Initialized;
        public bool Boosted;
        public bool VisualOnly;
        public CharacterBody OwnerBody;
        public int Logged;
        public float ReachedMaxAt = -1f;
    }
}
