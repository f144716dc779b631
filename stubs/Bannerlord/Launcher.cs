// Stand-in for the game's own loading and ticking: what Bannerlord does with a module and a campaign, reduced to
// what the mod needs. The example and the tests play the game through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade
{
    public static class Launcher
    {
        private static readonly List<MBSubModuleBase> subModules = new List<MBSubModuleBase>();

        /// <summary>Reads the module's SubModule.xml, loads the DLLs it names, creates their sub-modules and loads them.</summary>
        public static void LoadModule(string moduleFolder)
        {
            var module = XDocument.Load(Path.Combine(moduleFolder, "SubModule.xml")).Root;
            Utilities.LoadedModules.Add(module.Element("Id").Attribute("value").Value);
            foreach (var subModule in module.Element("SubModules").Elements("SubModule"))
            {
                var assembly = Assembly.LoadFrom(Path.Combine(moduleFolder, subModule.Element("DLLName").Attribute("value").Value));
                var instance = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value, true));
                instance.OnSubModuleLoad();
                subModules.Add(instance);
            }
        }

        /// <summary>Starts a new campaign (or loads a saved one from the store) on the map, with the main hero and party.</summary>
        public static Campaign StartCampaign(IDataStore savedGame = null)
        {
            var campaign = new Campaign();
            Game.Current = campaign.CurrentGame = new Game { GameType = campaign, CurrentState = Game.State.Running };
            Game.Current.GameStateManager.ActiveState = new MapState();
            ScreenManager.TopScreen = new MapScreen();
            Mission.Current = null;
            InventoryManager.InventoryLogic = null;
            InventoryManager.Instance.CurrentMode = InventoryMode.Default;
            InformationManager.HideInquiry();
            Hero.MainHero = new Hero();
            MobileParty.MainParty = Hero.MainHero.PartyBelongedTo = new MobileParty { LeaderHero = Hero.MainHero, MapFaction = new Kingdom() };
            MobileParty.MainParty.MemberRoster.AddToCounts(new CharacterObject { HeroObject = Hero.MainHero, Occupation = Occupation.Lord }, 1);
            MobileParty.MainParty.MemberRoster.AddToCounts(new CharacterObject(), 19);

            var starter = new CampaignGameStarter();
            starter.AddBehavior(new CraftingCampaignBehavior());
            foreach (var subModule in subModules)
            {
                subModule.InitializeGameStarter(Game.Current, starter);
                subModule.OnGameStart(Game.Current, starter);
            }
            campaign.CampaignBehaviors.AddRange(starter.CampaignBehaviors);
            if (savedGame != null)
                campaign.SyncData(savedGame);
            campaign.CampaignBehaviors.ForEach(behavior => behavior.RegisterEvents());
            CampaignEvents.OnSessionLaunchedEvent.Invoke(starter);
            return campaign;
        }

        /// <summary>One frame: the sub-modules tick; on the map the campaign ticks and its time passes at the chosen speed.</summary>
        public static void Tick(float dt)
        {
            subModules.ForEach(subModule => subModule.OnApplicationTick(dt));
            if (Mission.Current != null)
                Mission.Current.CurrentTime += dt;
            if (!(Game.Current.GameStateManager.ActiveState is MapState))
                return;
            CampaignEvents.TickEvent.Invoke(dt);
            var mode = Campaign.Current.TimeControlMode;
            // Only the two unstoppable modes move campaign time in this stub. In the game, the
            // stoppable play and fast-forward modes move it too.
            Campaign.CurrentTime += dt * (mode == CampaignTimeControlMode.UnstoppableFastForward ? HoursPerSecondFast : mode == CampaignTimeControlMode.UnstoppablePlay ? HoursPerSecond : 0);
        }

        public const float HoursPerSecond = 0.25f, HoursPerSecondFast = 1f;
    }
}
