// Stand-in for the game (RoR2.SurfaceDefCatalog): the surface kinds by index (none in the stand-in).
namespace RoR2
{
    public static class SurfaceDefCatalog
    {
        public static SurfaceDef GetSurfaceDef(int surfaceDefIndex) => null;
    }
}
