using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;

namespace RealSpacetimeContinuumMod
{
    /// <summary>
    /// Tiny class to handle a hero's crafting state
    /// </summary>
    internal class CraftingHero
    {

        internal int StartingStamina { get; private set; }
        internal int MaxStamina { get; private set; }
        internal Hero Hero { get; private set; }

        /// <summary>
        /// Campaign behavior manager used to get crafting information
        /// </summary>
        private readonly CraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<CraftingCampaignBehavior>();

        internal CraftingHero(Hero hero)
        {
            Hero = hero;
            StartingStamina = craftingBehavior.GetHeroCraftingStamina(hero);
            MaxStamina = craftingBehavior.GetMaxHeroCraftingStamina(hero);
        }

        /// <summary>
        /// Return the amount of stamina that has been used since we started
        /// </summary>
        internal int GetStaminaUsed()
        {
            return StartingStamina - craftingBehavior.GetHeroCraftingStamina(Hero);
        }
    }
}
