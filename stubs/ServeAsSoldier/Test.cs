// Stand-in for the Serve As Soldier mod: only the static field that Real Spacetime Continuum reads by reflection,
// the hero whose army the player serves in (null when serving no one).
using TaleWorlds.CampaignSystem;

namespace ServeAsSoldier
{
    public static class Test
    {
        public static Hero followingHero;
    }
}
