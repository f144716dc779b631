using System;
using System.IO;
using System.Linq;
using RealSpacetimeContinuumMod;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealSpacetimeContinuumMod.Tests
{
    /// <summary>Plays the game through the stand-in: the module is loaded once per run, each test starts a new campaign at 8:00.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// The module is loaded from the test output folder, so SubModule.xml and the mod's DLL
        /// must be copied there. Loading runs once per process because the sub-module list in the
        /// launcher is static.
        /// </summary>
        static GameTest() => Launcher.LoadModule(AppContext.BaseDirectory);

        private readonly StringWriter said = new StringWriter();
        protected readonly Campaign Campaign;

        protected GameTest()
        {
            Console.SetOut(said);
            Campaign = Launcher.StartCampaign();
            // Each test starts at 8:00, so the expected end times below are 8 plus the synced
            // hours.
            Campaign.CurrentTime = 8;
        }

        public void Dispose()
        {
            // MySettings.Instance outlives the test, so every writable setting is put back to a
            // fresh instance's value. Otherwise the next test would inherit changes.
            var defaults = new MySettings();
            foreach (var setting in typeof(MySettings).GetProperties().Where(property => property.CanWrite))
                setting.SetValue(MySettings.Instance, setting.GetValue(defaults));
        }

        /// <summary>What the mod has said so far.</summary>
        protected string Said => said.ToString();

        /// <summary>
        /// A sync holds the time control mode locked until it ends.
        /// </summary>
        protected bool Syncing => Campaign.TimeControlModeLock;

        /// <summary>One tick is 0.1 h of campaign time at fast forward.</summary>
        protected static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
                Launcher.Tick(0.1f);
        }

        /// <summary>Ticks until the sync has ended; the hours it took, to the tick.</summary>
        protected float SyncHours()
        {
            var start = Campaign.CurrentTime;
            // The sync may only begin on the tick after the change, so one tick runs before the
            // check.
            Tick();
            // 1000 ticks is 100 h at fast forward, so a sync that never ends fails the assertion
            // instead of hanging.
            for (int i = 0; i < 1000 && Syncing; i++)
                Tick();
            return Campaign.CurrentTime - start;
        }

        /// <summary>
        /// The upper bound allows the single 0.1 h tick that overshoots the end, plus float error.
        /// </summary>
        protected static void AssertHours(float expected, float hours) => Assert.InRange(hours, expected, expected + 0.11f);

        /// <summary>The main party enters the settlement and waits out the entering sync.</summary>
        protected Settlement Settle(Settlement settlement)
        {
            MobileParty.MainParty.CurrentSettlement = settlement;
            SyncHours();
            return settlement;
        }

        /// <summary>
        /// Each call gives a new town, so entered-settlement state never carries between uses.
        /// </summary>
        protected static Settlement Town => new Settlement { IsTown = true };
    }
}
