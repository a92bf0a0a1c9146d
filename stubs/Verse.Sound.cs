// Stand-in for the host game's Verse.Sound namespace (not the game): a sound played is recorded
// in Find.Effects by its def name.
namespace Verse.Sound
{
    public enum MaintenanceType { None }

    public struct SoundInfo
    {
        public TargetInfo Maker;
        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maint = MaintenanceType.None) => new SoundInfo { Maker = maker };
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => Find.Effects.Add(soundDef.defName);
    }
}
