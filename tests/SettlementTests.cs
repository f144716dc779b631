/*
 * Checks the sync on entering a settlement: how long it lasts for each settlement type, that it
 * runs once per visit, and that leaving and coming back starts another.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using Xunit;

namespace RealSpacetimeContinuumMod.Tests
{
    public class SettlementTests : GameTest
    {
        [Fact]
        public void EnteringATownSyncsOneAndAHalfHoursOnce()
        {
            MobileParty.MainParty.CurrentSettlement = Town;
            // One tick starts the sync at fast forward, with the lock on, the pop-up shown and the
            // 1.5 h message printed. It ends at 9.5 h, stops time and hides the pop-up, and 30
            // more ticks in town start no second sync.
            Tick();
            Assert.Equal(CampaignTimeControlMode.UnstoppableFastForward, Campaign.TimeControlMode);
            Assert.True(Syncing);
            Assert.True(InformationManager.IsAnyInquiryActive());
            Assert.Contains("时间从08同步为00，流逝1.5小时。", Said);

            SyncHours();
            AssertHours(9.5f, Campaign.CurrentTime);
            Assert.Equal(CampaignTimeControlMode.Stop, Campaign.TimeControlMode);
            Assert.Contains("时间从09同步为30\n", Said.Replace("\r", ""));
            Assert.False(InformationManager.IsAnyInquiryActive());

            Tick(30);
            Assert.False(Syncing);
            Assert.Equal(2, Said.Split("流逝").Length);
        }

        [Theory]
        [InlineData(false, true, 1f)]
        [InlineData(false, false, 0.5f)]
        public void CastlesAndVillagesSyncTheirOwnTime(bool isTown, bool isCastle, float hours)
        {
            // Castles sync 1 h and villages 0.5 h. Both rows leave IsTown false, so only the
            // castle flag tells them apart.
            MobileParty.MainParty.CurrentSettlement = new Settlement { IsTown = isTown, IsCastle = isCastle, IsVillage = !isCastle };
            AssertHours(hours, SyncHours());
        }

        [Fact]
        public void LeavingAndEnteringAgainSyncsAgain()
        {
            var town = Settle(Town);
            LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
            Tick();
            MobileParty.MainParty.CurrentSettlement = town;
            AssertHours(1.5f, SyncHours());
        }
    }
}
