/*
 * Checks how much time the mod syncs after the player's activities in and around settlements:
 * trading, smithing, recruiting, slaughtering, missions, tournaments and hideouts. Each test sets
 * the game's state by hand, ticks the campaign through GameTest, and reads the result from the
 * campaign clock, the mod's console output and the state of the parties. Most tests first enter a
 * town through Settle, so the entering sync has already run out and the clock starts at 9.5 h
 * instead of 8 h.
 */
using System;
using SandBox.Missions.MissionLogics;
using SandBox.Missions.MissionLogics.Arena;
using SandBox.Missions.MissionLogics.Towns;
using SandBox.Tournaments.MissionLogics;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Recruitment;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace RealSpacetimeContinuumMod.Tests
{
    public class ActivityTests : GameTest
    {
        /// <summary>The activity runs for two ticks and is over: the hours that its sync then takes.</summary>
        private float Activity(Action open, Action close)
        {
            // Both ticks run while the activity is open. SyncHours starts counting only after
            // close has run, so time that passes during those two ticks is not part of the
            // returned hours.
            open();
            Tick(2);
            close();
            return SyncHours();
        }

        [Theory]
        [InlineData(true, 1f)]
        [InlineData(false, 0.5f)]
        public void TradingSyncsAnHourInTownsAndHalfAnHourInVillages(bool isTown, float hours)
        {
            // In the village row IsTown is false, and the test expects half an hour there. The
            // expected message prints the hours with one decimal, as 1.0 or 0.5.
            Settle(new Settlement { IsTown = isTown, IsVillage = !isTown });
            InventoryManager.Instance.CurrentMode = InventoryMode.Trade;
            AssertHours(hours, Activity(() => InventoryManager.InventoryLogic = new InventoryLogic(), () => InventoryManager.InventoryLogic = null));
            Assert.Contains($"交易，时间流逝{hours:n1}小时。", Said);
        }

        [Fact]
        public void SmithingSyncsTheStaminaUsedOverItsMaximum()
        {
            Settle(Town);
            var stamina = Campaign.GetCampaignBehavior<CraftingCampaignBehavior>().Stamina;
            var gameStates = Game.Current.GameStateManager;
            // Stamina changes only inside close, after the crafting state has been active. The
            // first session therefore sees stamina fall to 50, and the test expects a 3 h sync
            // while the message names a 6.0 h cap.
            AssertHours(3f, Activity(() => gameStates.ActiveState = new CraftingState(), () =>
            {
                stamina[Hero.MainHero] = 50;
                gameStates.ActiveState = new MapState();
            }));
            Assert.Contains("锻造，时间流逝6.0小时，上限基于锻造体力。", Said);

            // The second session leaves stamina at the 50 set before. No stamina is used, so no
            // time is synced.
            AssertHours(0f, Activity(() => gameStates.ActiveState = new CraftingState(), () => gameStates.ActiveState = new MapState()));
        }

        [Fact]
        public void RecruitingSyncsAnHourOrHalfAnHourWhenCancelled()
        {
            Settle(Town);
            var mapScreen = (MapScreen)ScreenManager.TopScreen;
            // Closing by clearing IsInRecruitment alone counts as cancelling and gives 0.5 h.
            // Confirming through RecruitmentVM.ExecuteDone gives the full hour.
            AssertHours(0.5f, Activity(() => mapScreen.IsInRecruitment = true, () => mapScreen.IsInRecruitment = false));
            Assert.Contains("招募，时间流逝1.0小时。或流逝0.5小时，如果取消的话。", Said);
            AssertHours(1f, Activity(() => mapScreen.IsInRecruitment = true, () => new RecruitmentVM().ExecuteDone()));
        }

        [Fact]
        public void SlaughterCountsTheAnimalsAndHoldsThePartyWhileTimePasses()
        {
            // SlaughterPerX is changed on the shared settings object; GameTest.Dispose sets it
            // back to its default after the test.
            MySettings.Instance.SlaughterPerX = 10;
            var logic = InventoryManager.InventoryLogic = new InventoryLogic();
            var inventory = new SPInventoryVM(logic) { IsFiveStackModifierActive = true };
            var animals = new SPItemVM { ItemRosterElement = new ItemRosterElement { Amount = 12 } };
            // With the five-stack modifier, one call takes 5 of the 12 animals and leaves 7. The
            // plain call and the entire-stack call then take the rest, so all 12 count toward the
            // message.
            inventory.SlaughterItem(animals);
            Assert.Equal(7, animals.ItemCount);
            inventory.IsFiveStackModifierActive = false;
            inventory.SlaughterItem(animals);
            inventory.IsEntireStackModifierActive = true;
            inventory.SlaughterItem(animals);
            Assert.Equal(0, animals.ItemCount);

            InventoryManager.InventoryLogic = null;
            // No entering sync ran here, so the clock stands at 8 h and the slaughter's 3 h bring
            // it to 11 h. The 20 soldiers in the message are the main hero plus the 19 troops that
            // StartCampaign adds.
            Tick();
            Assert.Contains("宰杀12只牲畜，征调20名健康士兵，时间流逝3.0小时。", Said);
            // The party is moved while the sync runs and is expected back at its default position
            // afterwards, which shows the mod holding it in place.
            MobileParty.MainParty.Position2D = new Vec2 { x = 5, y = 5 };
            SyncHours();
            AssertHours(11f, Campaign.CurrentTime);
            Assert.Equal(default, MobileParty.MainParty.Position2D);
        }

        [Theory]
        [InlineData("arena", 3f, "竞技场训练，时间流逝3.0小时。")]
        [InlineData("tavern", 2.5f, "酒馆小憩，时间流逝2.5小时。")]
        [InlineData("village", 0.5f, "穿过村庄，时间流逝0.5小时。")]
        [InlineData("town centre", 1f, "进城，时间流逝1小时。")]
        [InlineData("civilian", 1f, "其他行为，时间流逝1小时。")]
        [InlineData("unconscious", 3f, "在城镇中不省人事，被当地人治愈，时间流逝3小时。")]
        public void MissionsInASettlementSyncTheirTime(string kind, float hours, string message)
        {
            Settle(Town);
            // Each mission kind is marked by one trait: a behaviour type, a scene name, the
            // civilian-equipment flag, or, in the default arm, only an agent. The data pairs that
            // last arm with the unconscious message.
            var mission = kind switch
            {
                "arena" => new Mission { Mode = MissionMode.Battle, MissionBehaviors = { new ArenaPracticeFightMissionController() } },
                "tavern" => new Mission { SceneName = "town_tavern_a" },
                "village" => new Mission { MissionBehaviors = { new VillageMissionController() } },
                "town centre" => new Mission { MissionBehaviors = { new TownCenterMissionController() } },
                "civilian" => new Mission { DoesMissionRequireCivilianEquipment = true },
                _ => new Mission { Agents = { new Agent() } },
            };
            AssertHours(hours, Activity(() => Mission.Current = mission, () => Mission.Current = null));
            Assert.Contains(message, Said);
        }

        [Fact]
        public void TalkingToTheArenaMasterSyncsHalfAnHourButNotAtStartUp()
        {
            Settle(Town);
            // This is an arena practice mission outside battle mode. The first tick with it must
            // not yet report the arena master; the second tick does.
            Mission.Current = new Mission { MissionBehaviors = { new ArenaPracticeFightMissionController() } };
            Tick();
            Assert.DoesNotContain("竞技场大师", Said);
            Tick();
            Assert.Contains("与竞技场大师交谈，时间流逝0.5小时。", Said);
            Mission.Current = null;
            AssertHours(0.5f, SyncHours());
        }

        [Fact]
        public void TournamentLastsTillTenAtNightKeepsTheLordsAndCheersThem()
        {
            var town = Settle(Town);
            var lord = new Hero();
            // The lord's party is in the same town. LeaveSettlementAction must leave it there
            // while the tournament sync runs.
            var lordParty = lord.PartyBelongedTo = new MobileParty { LeaderHero = lord, CurrentSettlement = town };
            var tournament = new TournamentBehavior { Participants = { new CharacterObject { HeroObject = lord, Occupation = Occupation.Lord } } };
            Mission.Current = new Mission { Mode = MissionMode.Battle, MissionBehaviors = { tournament } };
            Tick();
            Mission.Current = null;
            Tick();
            LeaveSettlementAction.ApplyForParty(lordParty);
            Assert.Same(town, lordParty.CurrentSettlement);

            SyncHours();
            // The clock starts at 9.5 h, so a 4 h sync would end at 13.5 h. The test expects the
            // later of that and 22 h, ten at night, which gives 22 h. Afterwards the lord's party
            // has gained 5 morale and can leave.
            AssertHours(22f, Campaign.CurrentTime);
            Assert.Contains("参加竞技大赛，时间将流逝4小时，或同步到夜间10点，取最大值。", Said);
            Assert.Equal(5f, lordParty.RecentEventsMorale);
            LeaveSettlementAction.ApplyForParty(lordParty);
            Assert.Null(lordParty.CurrentSettlement);
        }

        [Fact]
        public void HideoutSyncsTwoHoursAndHoldsTheParty()
        {
            // This settlement has no type flag set. The clock ends at 10 h, which is 8 h plus the
            // hideout's 2 h, so entering this settlement added no time.
            MobileParty.MainParty.CurrentSettlement = new Settlement();
            Mission.Current = new Mission { Mode = MissionMode.Stealth };
            Tick();
            Mission.Current = null;
            LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
            Tick();
            // The moved party is expected back at its default position, so the mod holds it during
            // the hideout sync.
            MobileParty.MainParty.Position2D = new Vec2 { x = 5, y = 5 };
            SyncHours();
            AssertHours(10f, Campaign.CurrentTime);
            Assert.Contains("进攻藏身处，时间流逝2小时。", Said);
            Assert.Equal(default, MobileParty.MainParty.Position2D);
        }
    }
}
