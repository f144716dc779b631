/*
 * Checks the sync that follows a battle the main party fought: how its length follows from
 * casualties, which parties it holds in place, and what ends it. WinBattle plays one fought battle
 * through a deployment mission and the end of the map event. The tests then tick and read the
 * clock, the sync lock and the parties' positions.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace RealSpacetimeContinuumMod.Tests
{
    public class BattleTests : GameTest
    {
        /// <summary>
        /// The enemy has its own Kingdom, which is not at war with the main party's faction unless
        /// a test declares war.
        /// </summary>
        private readonly MobileParty enemy = new MobileParty { MapFaction = new Kingdom() };

        /// <summary>The main party (and an ally) win a field battle, 25 against 45 who all fall: 45 / (2 / 2) / 60 h, rounded up to 0.8 h.</summary>
        private void WinBattle(MapEvent.BattleTypes type = MapEvent.BattleTypes.FieldBattle, MobileParty ally = null)
        {
            var battle = new MapEvent { EventType = type };
            battle.AttackerSide.Parties.Add(new MapEventParty { Party = PartyBase.MainParty });
            if (ally != null)
                battle.AttackerSide.Parties.Add(new MapEventParty { Party = ally.Party });
            battle.AttackerSide.TroopCount = 20;
            battle.AttackerSide.Casualties = 5;
            battle.DefenderSide.Parties.Add(new MapEventParty { Party = enemy.Party });
            battle.DefenderSide.Casualties = 45;
            MobileParty.MainParty.MapEvent = battle;
            // Setting the deployment mission and clearing it between ticks makes this a battle
            // fought inside a mission. The winner is set before the mission ends, and
            // MapEventEnded is raised after it.
            Mission.Current = new Mission { Mode = MissionMode.Deployment };
            Tick();
            battle.Winner = battle.AttackerSide;
            Mission.Current = null;
            Tick();
            CampaignEvents.MapEventEnded.Invoke(battle);
            MobileParty.MainParty.MapEvent = null;
        }

        [Fact]
        public void BattleSyncsByItsCasualtiesAndHoldsTheWinners()
        {
            WinBattle();
            Tick(2);
            // Two ticks into the 0.8 h sync it is still running. It then ends at 8.8 h, which is 8
            // h plus 0.8 h, with time stopped and the moved party back at its default position.
            Assert.True(Syncing);
            Assert.Contains("流逝0.8小时。", Said);
            MobileParty.MainParty.Position2D = new Vec2 { x = 5, y = 5 };
            SyncHours();
            AssertHours(8.8f, Campaign.CurrentTime);
            Assert.Equal(CampaignTimeControlMode.Stop, Campaign.TimeControlMode);
            Assert.Equal(default, MobileParty.MainParty.Position2D);
        }

        [Fact]
        public void AutoResolvedWinnersAreNotHeldAtALaterBattle()
        {
            // The ally shares in a battle that ends without any mission. It takes no part in the
            // later fought battle and must keep the position it was moved to.
            var ally = new MobileParty { MapFaction = MobileParty.MainParty.MapFaction };
            var autoResolved = new MapEvent();
            autoResolved.AttackerSide.Parties.Add(new MapEventParty { Party = PartyBase.MainParty });
            autoResolved.AttackerSide.Parties.Add(new MapEventParty { Party = ally.Party });
            autoResolved.Winner = autoResolved.AttackerSide;
            CampaignEvents.MapEventEnded.Invoke(autoResolved);
            ally.Position2D = new Vec2 { x = 5, y = 5 };

            WinBattle();
            Tick(3);
            Assert.True(Syncing);
            Assert.Equal(new Vec2 { x = 5, y = 5 }, ally.Position2D);
        }

        [Fact]
        public void AttackOnThePlayerEndsTheSyncAndCarriesTheTimeLeftIntoTheNext()
        {
            WinBattle();
            // Five ticks use up part of the 0.8 h before the player is attacked. The next battle's
            // sync is expected to last 1.2 h: its own 0.8 h plus the unsynced rest carried over
            // from this one.
            Tick(5);
            CampaignEvents.MapEventStarted.Invoke(new MapEvent(), enemy.Party, PartyBase.MainParty);
            Assert.False(Syncing);
            Assert.Equal(CampaignTimeControlMode.Stop, Campaign.TimeControlMode);

            WinBattle();
            Tick();
            AssertHours(1.2f, SyncHours());
        }

        [Fact]
        public void AllyAttackedByAFactionAtWarEndsTheSync()
        {
            var ally = new MobileParty { MapFaction = MobileParty.MainParty.MapFaction };
            WinBattle(ally: ally);
            Tick(3);
            // An attacker whose faction is not at war with the main party's faction leaves the
            // sync running. The same attack from a faction at war ends it and prints a warning.
            CampaignEvents.MapEventStarted.Invoke(new MapEvent(), new MobileParty { MapFaction = new Kingdom() }.Party, ally.Party);
            Assert.True(Syncing);

            ((Kingdom)enemy.MapFaction).DeclareWar((Kingdom)MobileParty.MainParty.MapFaction);
            CampaignEvents.MapEventStarted.Invoke(new MapEvent(), enemy.Party, ally.Party);
            Assert.False(Syncing);
            Assert.Contains("你的友军在时间流逝期间遭受攻击。尽快采取措施!", Said);
        }

        [Fact]
        public void RaidStartsNoSync()
        {
            // A raid syncs nothing: after 20 ticks the clock still reads exactly 8 h.
            WinBattle(MapEvent.BattleTypes.Raid);
            Tick(20);
            Assert.False(Syncing);
            Assert.Equal(8f, Campaign.CurrentTime);
        }
    }
}
