/*
 * Hooks the game's campaign through Harmony prefixes and an MCM settings class so that in-town
 * actions, recruiting, slaughtering and leaving settlements can be tied to elapsed campaign time.
 * Patches are installed once at module load, the campaign behavior is added at game start, and
 * each application tick drives the behavior's three tick methods while a campaign is running. The
 * patches and the tick loop share state through the static SpacetimeBehavior.Instance and through
 * static members on the patch classes, such as SlaughterCount and PlayerIsWaiting.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Recruitment;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using MCM.Abstractions;
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem.Party;

namespace RealSpacetimeContinuumMod
{
    public class MySubModule : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            var harmony = new Harmony("RealSpacetimeContinuumMod");
            // The village-wait handler and SlaughterItem are looked up as non-public instance
            // methods, so reflection needs these flags; ExecuteDone and ApplyForParty are found
            // with the default public lookup.
            var nonPublicInstance = BindingFlags.NonPublic | BindingFlags.Instance;
            // Every patch is a prefix: a prefix returning true lets the original method run
            // afterwards, and one returning false skips it.
            harmony.Patch(typeof(PlayerTownVisitCampaignBehavior).GetMethod("game_menu_wait_village_on_consequence", nonPublicInstance),
                prefix: new HarmonyMethod(typeof(PlayerTownVisitCampaignBehaviorPatch).GetMethod("game_menu_wait_village_on_consequencePrefix")));
            harmony.Patch(typeof(RecruitmentVM).GetMethod("ExecuteDone"),
                prefix: new HarmonyMethod(typeof(RecruitmentVMPatch).GetMethod("ExecuteDonePrefix")));
            harmony.Patch(typeof(SPInventoryVM).GetMethod("SlaughterItem", nonPublicInstance),
                prefix: new HarmonyMethod(typeof(SPInventoryVMPatch).GetMethod("SlaughterItemPrefix")));
            harmony.Patch(typeof(LeaveSettlementAction).GetMethod("ApplyForParty"),
                prefix: new HarmonyMethod(typeof(LeaveSettlementActionPatch).GetMethod("ApplyForPartyPrefix")));
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            // Behaviors are added only for campaign games, so other game types never create a
            // SpacetimeBehavior instance.
            if (game.GameType is Campaign)
            {
                var campaignGameStarter = gameStarterObject as CampaignGameStarter;
                campaignGameStarter.AddBehavior(new SpacetimeBehavior());
            }
        }

        protected override void OnApplicationTick(float dt)
        {
            // Runs on every application frame, so each guard returns early until a campaign game
            // is running and the behavior exists.
            var game = Game.Current;
            if (game is null)
                return;
            if (game.CurrentState != Game.State.Running)
                return;
            if (!(game.GameType is Campaign))
                return;
            if (Campaign.Current is null)
                return;
            if (SpacetimeBehavior.Instance is null)
                return;
            // Comparing with false means a missing settings instance, whose null result is not
            // equal to false, still lets the ticks run; only an explicit false setting stops them.
            if (GlobalSettings<MySettings>.Instance?.SyncsEnabled == false)
                return;
            // The three ticks run in this fixed order on every passing frame.
            SpacetimeBehavior.Instance.PlayerEnterSettlementTick();
            SpacetimeBehavior.Instance.PlayerAfterBattleTick();
            SpacetimeBehavior.Instance.ActivitiesTick();
        }
    }

    public class LeaveSettlementActionPatch
    {
        /// <summary>
        /// Returning false skips the game's leave action, so any party held in tourneyParties stays
        /// in its settlement; every other party leaves as normal.
        /// </summary>
        public static bool ApplyForPartyPrefix(MobileParty mobileParty)
        {
            if (SpacetimeBehavior.Instance.tourneyParties.Contains(mobileParty))
                return false;
            return true;
        }
    }

    public class SPInventoryVMPatch
    {
        /// <summary>
        /// Running total of animals slaughtered through the inventory screen; this prefix only adds
        /// to it and never resets it.
        /// </summary>
        internal static int SlaughterCount;

        /// <summary>
        /// Harmony fills ____inventoryLogic from the instance's private _inventoryLogic field
        /// because of the triple-underscore prefix, and fills __instance with the view model being
        /// patched.
        /// </summary>
        public static bool SlaughterItemPrefix(SPInventoryVM __instance, InventoryLogic ____inventoryLogic, SPItemVM item)
        {            
            // Mirrors the stack modifiers: the five-stack modifier takes at most five, so a stack
            // of 3 yields 3 and a stack of 12 yields 5. The entire-stack modifier takes the whole
            // count, and with neither modifier the count stays at 1.
            int slaughterCount = 1;
            if (__instance.IsFiveStackModifierActive)
            {
                slaughterCount = MathF.Min(5, item.ItemCount);
            }
            else if (__instance.IsEntireStackModifierActive)
            {
                slaughterCount = item.ItemCount;
            }
            SlaughterCount += slaughterCount;
            // Slaughters one unit per call on the inventory logic, repeated slaughterCount times.
            for (int i = 0; i < slaughterCount; i++)
            {
                ____inventoryLogic.SlaughterItem(item.ItemRosterElement);
            }
            // Returning false skips the original SlaughterItem, so only the loop above performs
            // the slaughter.
            return false;
        }
    }

    public class RecruitmentVMPatch
    {
        /// <summary>
        /// Runs just before the recruitment screen's Done action and starts an activity sync
        /// lasting RecruitTime hours, or 1 hour if no settings instance exists; returning true lets
        /// the original recruitment finish.
        /// </summary>
        public static bool ExecuteDonePrefix()
        {
            SpacetimeBehavior.Instance.SetActivitySyncInProgress(GlobalSettings<MySettings>.Instance?.RecruitTime ?? 1);
            return true;
        }
    }

    public class PlayerTownVisitCampaignBehaviorPatch
    {
        /// <summary>
        /// Set to true whenever the village wait menu's consequence runs; nothing in these classes
        /// sets it back to false.
        /// </summary>
        public static bool PlayerIsWaiting { get; set; }

        public static bool game_menu_wait_village_on_consequencePrefix()
        {
            PlayerIsWaiting = true;
            return true;
        }
    }

    /// <summary>
    /// MCM builds the settings menu from the attributes on each property; the numeric arguments
    /// after each display name are the minimum and maximum the slider allows, and the property
    /// initializers are the defaults.
    /// </summary>
    public class MySettings : AttributeGlobalSettings<MySettings>
    {
        /// <summary>
        /// Id identifies this settings set to MCM, and FolderName and FormatType tell it where and
        /// in what format to save the values.
        /// </summary>
        public override string Id => "SpacetimeSettings";
        public override string DisplayName => "真实时间流逝v3.4.9";
        public override string FolderName => "RealSpacetimeContinuumMod";
        public override string FormatType => "json";

        #region Mod
        /// <summary>
        /// Read by OnApplicationTick each frame, so turning this off stops all three ticks
        /// immediately without a restart.
        /// </summary>
        [SettingPropertyBool("启用 Mod", RequireRestart = false, HintText = "时间流逝系统的开关。", Order = 0), SettingPropertyGroup("Mod", GroupOrder = 0)]
        public bool SyncsEnabled { get; set; } = true;
        #endregion

        #region Settlements
        /// <summary>
        /// Settlement entry times are in hours and may be set to 0; activity times such as
        /// smithing, tavern, arena, trade and recruitment have a minimum of 1 hour.
        /// </summary>
        [SettingPropertyFloatingInteger("进入城镇", 0, 15, RequireRestart = false, HintText = "以小时为单位设定你的部队通过城镇大门并安顿下来的时间。", Order = 0), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float EnteringTown { get; set; } = 1.5f;
        [SettingPropertyFloatingInteger("进入城堡", 0, 15, RequireRestart = false, HintText = "以小时为单位设定你的部队通过城堡大门并安顿下来的时间。", Order = 1), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float EnteringCastle { get; set; } = 1f;
        [SettingPropertyFloatingInteger("进入村庄", 0, 15, RequireRestart = false, HintText = "以小时为单位设定你的部队在村庄内安顿下来的时间。", Order = 2), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float EnteringVillage { get; set; } = .5f;
        [SettingPropertyFloatingInteger("锻造耗时上限", 1, 12, RequireRestart = false, HintText = "当锻造体力为满值时所经历的时间。", Order = 4), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float MaxSmithTime { get; set; } = 6;
        [SettingPropertyFloatingInteger("酒馆", 1, 12, RequireRestart = false, HintText = "在酒馆休息所经历的时间。", Order = 5), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float TavernTime { get; set; } = 2.5f;
        [SettingPropertyFloatingInteger("战斗练习", 1, 12, RequireRestart = false, HintText = "练习战斗机巧所经历的时间。", Order = 6), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float ArenaTime { get; set; } = 3;
        [SettingPropertyBool("全天竞技大赛", RequireRestart = false, HintText = "竞技大赛是一整天的事情，有很多场面和事情要做。启用了这一功能，比赛将持续一整天，否则将持续4个小时。如果启用，所有参与方在参加后都将得到鼓舞。", Order = 0), SettingPropertyGroup("定居点", GroupOrder = 0)]
        public bool AllDayTourneu { get; set; } = true;
        [SettingPropertyFloatingInteger("交易", 1, 12, RequireRestart = false, HintText = "在集市进行交易所经历的时间。", Order = 7), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float TradeTime { get; set; } = 1;
        [SettingPropertyFloatingInteger("招募", 1, 12, RequireRestart = false, HintText = "招募新兵所经历的时间。", Order = 8), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float RecruitTime { get; set; } = 1;
        /// <summary>
        /// Unlike RecruitTime, this may be 0.
        /// </summary>
        [SettingPropertyFloatingInteger("取消招募", 0, 12, RequireRestart = false, HintText = "当你取消招募时，所经历的时间。", Order = 9), SettingPropertyGroup("定居点", GroupOrder = 1)]
        public float RecruitCancelTime { get; set; } = .5f;
        #endregion

        #region Battles & Sieges
        /// <summary>
        /// Casualties per minute for an evenly matched battle, limited to 0.1 to 10;
        /// BattleMaxDuration and SiegeMaxDuration set the hour limits alongside it.
        /// </summary>
        [SettingPropertyFloatingInteger("伤亡数/分钟", 0.1f, 10f, RequireRestart = false, HintText = "这是在势均力敌的情况下，获胜一方每分钟造成的伤亡人数。", Order = 1), SettingPropertyGroup("战斗&围城", GroupOrder = 2)]
        public float BattleRate { get; set; } = 2f;
        [SettingPropertyFloatingInteger("战斗耗时上限", 1f, 48f, RequireRestart = false, HintText = "以小时计设置一场战斗所经历的时间上限。", Order = 2), SettingPropertyGroup("战斗&围城", GroupOrder = 2)]
        public float BattleMaxDuration { get; set; } = 6f;
        [SettingPropertyFloatingInteger("围攻参数", 1f, 10f, RequireRestart = false, HintText = "为计算围攻的战斗持续时间设置参数。", Order = 3), SettingPropertyGroup("战斗&围城", GroupOrder = 2)]
        public float SiegeModifier { get; set; } = 3f;
        [SettingPropertyFloatingInteger("围攻耗时上限", 1f, 48f, RequireRestart = false, HintText = "以小时计设置一场围攻所经历的时间上限。", Order = 4), SettingPropertyGroup("战斗&围城", GroupOrder = 2)]
        public float SiegeMaxDuration { get; set; } = 24;
        #endregion

        #region Other Activities
        [SettingPropertyFloatingInteger("剿灭藏身处", 1f, 48f, RequireRestart = false, HintText = "以小时计设置围剿藏身处所经历的时间上限。", Order = 0), SettingPropertyGroup("其他行为", GroupOrder = 3)]
        public float HideoutBattleDuration { get; set; } = 2;
        /// <summary>
        /// SlaughterTime and SlaughterPerX are read as a pair: hours for SlaughterPerX soldiers to
        /// slaughter one animal. By default that is 0.5 hours per 5 soldiers, limited overall by
        /// MaxSlaughterTime.
        /// </summary>
        [SettingPropertyFloatingInteger("屠宰时间", 0.1f, 4, RequireRestart = false, HintText = "与下一个设置相关，设置X部队宰杀1只动物所需的时间（以小时为单位）。这种逻辑假设不是每个士兵都有义务帮助屠杀动物。", Order = 1), SettingPropertyGroup("其他行为", GroupOrder = 3)]
        public float SlaughterTime { get; set; } = 0.5f;
        /// <summary>
        /// An integer property, so it uses SettingPropertyInteger rather than the floating slider
        /// the other numeric settings use.
        /// </summary>
        [SettingPropertyInteger("所需士兵", 1, 100, RequireRestart = false, HintText = "与上一个设置相关，在单位时间内宰杀1只动物所需的士兵数。", Order = 2), SettingPropertyGroup("其他行为", GroupOrder = 3)]
        public int SlaughterPerX { get; set; } = 5;
        [SettingPropertyFloatingInteger("屠宰耗时上限", 1, 72, RequireRestart = false, HintText = "以小时计设置屠宰所经历的时间上限。", Order = 3), SettingPropertyGroup("其他行为", GroupOrder = 3)]
        public float MaxSlaughterTime { get; set; } = 8;
        #endregion

        #region 同步
        /// <summary>
        /// These flags only change how a sync and its messages are presented; they do not change
        /// how long each activity takes.
        /// </summary>
        [SettingPropertyBool("同步快进", RequireRestart = false, HintText = "选中此项可使用倍速进行时间同步，否则以正常速率进行。", Order = 0), SettingPropertyGroup("同步", GroupOrder = 4)]
        public bool QuickSync { get; set; } = true;
        [SettingPropertyBool("同步信息", RequireRestart = false, HintText = "显示同步完成时，所流逝的时间信息。", Order = 1), SettingPropertyGroup("同步", GroupOrder = 4)]
        public bool SyncMessage { get; set; } = true;
        [SettingPropertyBool("启用时钟", RequireRestart = false, HintText = "显示一天中检查休息的时间。", Order = 2), SettingPropertyGroup("同步", GroupOrder = 4)]
        public bool EnableClock { get; set; } = true;
        [SettingPropertyBool("简略信息", RequireRestart = false, HintText = "这将把作者尴尬的详细信息变成简短的信息，只告诉你结果。", Order = 3), SettingPropertyGroup("同步", GroupOrder = 4)]
        public bool STFU { get; set; } = true;
        /// <summary>
        /// Defaults to false, unlike the other sync flags, which default to true.
        /// </summary>
        [SettingPropertyBool("诚信系统", RequireRestart = false, HintText = "作者承诺，如果你记得等待同步完成，就不会在MOD运行期间显示弹出提示窗口。", Order = 4), SettingPropertyGroup("同步", GroupOrder = 4)]
        public bool HonorPopUp { get; set; } = false;
        #endregion
    }
}
