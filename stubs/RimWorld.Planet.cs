// Stand-in for the host game's RimWorld.Planet namespace (not the game). The mod imports the
// namespace but calls nothing in it, so it only needs to exist.
namespace RimWorld.Planet
{
    public class World { }
}
