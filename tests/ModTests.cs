/*
 * Checks the mod's switches and the state it keeps across events: the settings, the pop-up shown
 * during a sync, saving and loading, coming back from waiting at a village, and serving as a
 * soldier. Tests change MySettings.Instance, the shared settings object, and static game state
 * such as the list of loaded modules. GameTest.Dispose resets the settings, and the last test
 * restores what it added.
 */
using System.Collections.Generic;
using System.Reflection;
using MCM.Abstractions.Attributes.v2;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace RealSpacetimeContinuumMod.Tests
{
    public class ModTests : GameTest
    {
        [Fact]
        public void SettingsSwitchTheModOffAndSetDurationAndSpeed()
        {
            // Entering a town while the mod is disabled starts nothing. Once it is enabled, the
            // next tick starts the entering sync at play speed, 0.025 h per 0.1 s tick, so
            // EnteringTown = 2 takes 80 ticks and ends at 10 h.
            MySettings.Instance.SyncsEnabled = false;
            MobileParty.MainParty.CurrentSettlement = Town;
            Tick(3);
            Assert.False(Syncing);

            MySettings.Instance.SyncsEnabled = true;
            MySettings.Instance.EnteringTown = 2;
            MySettings.Instance.QuickSync = false;
            Tick();
            Assert.Equal(CampaignTimeControlMode.UnstoppablePlay, Campaign.TimeControlMode);
            SyncHours();
            AssertHours(10f, Campaign.CurrentTime);
        }

        [Fact]
        public void EachSettingIsTaggedForTheTypeTheMenuBindsItTo()
        {
            // Each float property must carry the floating-integer attribute and each int property
            // the integer attribute; properties of other types are not checked.
            foreach (var setting in typeof(MySettings).GetProperties())
            {
                if (setting.PropertyType == typeof(float))
                    Assert.NotNull(setting.GetCustomAttribute<SettingPropertyFloatingIntegerAttribute>());
                if (setting.PropertyType == typeof(int))
                    Assert.NotNull(setting.GetCustomAttribute<SettingPropertyIntegerAttribute>());
            }
        }

        [Fact]
        public void PopUpComesBackWhenPressedDuringTheSyncAndAfterAMission()
        {
            MobileParty.MainParty.CurrentSettlement = Town;
            Tick();
            // Pressing the button closes the pop-up, and the mod reopens it on the next tick and
            // prints its warning. A mission hides the pop-up, it comes back after the mission, and
            // it is gone once the sync ends.
            InformationManager.PressInquiryButton();
            Tick();
            Assert.True(InformationManager.IsAnyInquiryActive());
            Assert.Contains("哦不！！ 只要你再点一下，游戏就会爆炸！", Said);

            Mission.Current = new Mission();
            Tick();
            Assert.False(InformationManager.IsAnyInquiryActive());
            Mission.Current = null;
            Tick();
            Assert.True(InformationManager.IsAnyInquiryActive());
            SyncHours();
            Assert.False(InformationManager.IsAnyInquiryActive());
        }

        private class DataStore : IDataStore
        {
            /// <summary>
            /// Stores each value on save and reads it back when Loading is set. A key that is
            /// missing on load makes the dictionary lookup throw.
            /// </summary>
            public readonly Dictionary<string, object> Data = new Dictionary<string, object>();
            public bool Loading;

            public bool SyncData<T>(string key, ref T data)
            {
                if (Loading)
                    data = (T)Data[key];
                else
                    Data[key] = data;
                return true;
            }
        }

        [Fact]
        public void GameSavedInASyncedTownLoadsWithoutANewSync()
        {
            Settle(Town);
            var save = new DataStore();
            Campaign.SyncData(save);
            // After the entering sync, the mod saves three values: no time left over, no siege,
            // and the settlement entered.
            Assert.Equal(new Dictionary<string, object> { ["extraTime"] = 0f, ["wasSiege"] = false, ["enteredSettlement"] = true }, save.Data);

            save.Loading = true;
            // StartCampaign replaces the campaign, so the check reads the loaded campaign's lock
            // rather than Syncing, which still points to the first campaign. The saved entered
            // flag keeps the new entry from starting a sync.
            var loaded = Launcher.StartCampaign(save);
            MobileParty.MainParty.CurrentSettlement = Town;
            Tick(3);
            Assert.False(loaded.TimeControlModeLock);
        }

        [Fact]
        public void ComingBackFromWaitingAtAVillageStartsNoNewSync()
        {
            var village = Settle(new Settlement { IsVillage = true });
            // The menu consequence of waiting at the village runs before the party is set back
            // into the village. The split yields two parts because the marker text appears only
            // once, from the first entering sync.
            new PlayerTownVisitCampaignBehavior().game_menu_wait_village_on_consequence();
            Tick(3);
            MobileParty.MainParty.CurrentSettlement = village;
            Tick(3);
            Assert.False(Syncing);
            Assert.Equal(2, Said.Split("流逝").Length);
        }

        [Fact]
        public void ServingAsSoldierPausesSyncsAndAFollowedHeroDropsActivitySyncs()
        {
            // An inactive main party under the looters encounter background starts no sync when it
            // enters a town.
            MobileParty.MainParty.IsActive = false;
            ((MapState)Game.Current.GameStateManager.ActiveState).MenuContext.CurrentBackgroundMeshName = "encounter_looters";
            Tick();
            var town = MobileParty.MainParty.CurrentSettlement = Town;
            Tick(3);
            Assert.False(Syncing);

            MobileParty.MainParty.IsActive = true;
            Tick();
            Settle(town);
            Utilities.LoadedModules.Add("ServeAsSoldier");
            // Launching the session again after adding the module name lets the mod read
            // ServeAsSoldier's followed hero. While a hero is set, trading in the town syncs
            // nothing.
            CampaignEvents.OnSessionLaunchedEvent.Invoke(new CampaignGameStarter());
            ServeAsSoldier.Test.followingHero = new Hero();
            try
            {
                InventoryManager.Instance.CurrentMode = InventoryMode.Trade;
                InventoryManager.InventoryLogic = new InventoryLogic();
                Tick();
                InventoryManager.InventoryLogic = null;
                Tick(3);
                Assert.False(Syncing);
            }
            finally
            {
                // Clears the static hero and the module name; the module is loaded only once per
                // run, so without this both would carry over into later tests.
                ServeAsSoldier.Test.followingHero = null;
                Utilities.LoadedModules.Remove("ServeAsSoldier");
            }
        }
    }
}
