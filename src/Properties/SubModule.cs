/*
 * A Bannerlord mod that makes campaign time pass after things the player does: entering a
 * settlement, fighting a battle or siege, or town activities such as trading, crafting,
 * recruiting, the tavern, the arena, tournaments, hideouts and slaughtering livestock. The
 * submodule applies the assembly's Harmony patches and, in campaigns only, registers
 * SpacetimeBehavior. That behavior's tick methods work out a number of hours and call StartTime,
 * which sets the shared endWaitTime and locks campaign time into a running mode. Later ticks
 * compare Campaign.CurrentTime with endWaitTime and call EndTime, which stops time and resets
 * endWaitTime to float.MaxValue. Three flags record which kind of sync owns the wait, and a
 * warning pop-up is shown while it runs.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Encounters;
using HarmonyLib;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem.MapEvents;
using System.Linq;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Engine;
using System.Collections.Generic;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.ObjectSystem;
using Helpers;
using TaleWorlds.CampaignSystem.Settlements;
using System.Reflection;
using TaleWorlds.CampaignSystem.CharacterDevelopment.Managers;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.ScreenSystem;
using SandBox.View.Map;

namespace RealSpacetimeContinuumMod
{
    /// <summary>
    /// Entry point of the mod; the game calls these overrides while it loads the module and starts
    /// a game.
    /// </summary>
    public class RealSpacetimeSubModule : MBSubModuleBase
    {
        /// <summary>
        /// Any exception from patching is caught, so loading goes on without the patches; the
        /// player sees a short in-game notice and the exception text goes to the console.
        /// </summary>
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            try
            {
                // Every patch applied by PatchAll is registered under this Harmony id.
                Harmony harmony = new Harmony("mod.bannerlord.tbc");
                harmony.PatchAll();
                MessageHelper.DisplayMessage("时空穿越模块已加载。");
            }
            catch (Exception ex)
            {
                MessageHelper.DisplayMessage("时空穿越：加载失败!");
                MessageHelper.DisplayMessage("不用担心!");
                Console.Write("RealSpacetimeContinuumMod: " + ex.Message);
            }
        }

        /// <summary>
        /// The starter is cast to CampaignGameStarter only after the game type check, so
        /// non-campaign games get no behavior.
        /// </summary>
        protected override void InitializeGameStarter(Game game, IGameStarter gameStarterObject)
        {
            base.InitializeGameStarter(game,gameStarterObject);

            if (!(game.GameType is Campaign))
				return;

            CampaignGameStarter gameStarter = (CampaignGameStarter)gameStarterObject;
            //Add our behavior
			gameStarter.AddBehavior(new SpacetimeBehavior());
        }
	}

	/// <summary>
	/// Holds all sync state. endWaitTime is the campaign time at which the current wait ends, and
	/// float.MaxValue means no wait is pending. Settlement, battle and activity syncs share that
	/// single value and take turns through their own running flags.
	/// </summary>
	public class SpacetimeBehavior : CampaignBehaviorBase
	{
		/// <summary>
		/// The constructor sets this field, so it refers to the most recently created behavior.
		/// </summary>
		public static SpacetimeBehavior Instance;

		//general
		private float endWaitTime = float.MaxValue;
		/// <summary>
		/// Static field of the ServeAsSoldier assembly, looked up by reflection when the session
		/// launches. It stays null without that module, and a non-null value read from it makes
		/// pending activity time be dropped.
		/// </summary>
		private static FieldInfo followingHeroField;
		/// <summary>
		/// Parties on the winning side of the player's last map event. During a battle sync they
		/// are held at battlePosition and watched for new attacks.
		/// </summary>
		private readonly List<PartyBase> winningParties = new List<PartyBase>();

		//enter settlement
		private bool waitRunning;
		/// <summary>
		/// Leftover hours from a battle sync cut short by an attack. They are added to the next
		/// battle sync and are also saved through SyncData.
		/// </summary>
		[SaveableField(1)] private float extraTime;
		/// <summary>
		/// Set from the player's map event when a mission is running. It blocks settlement syncs
		/// and picks the siege modifier and cap for battle time.
		/// </summary>
		[SaveableField(2)] private bool wasSiege;
		/// <summary>
		/// True once the current settlement visit has been synced, so staying inside does not start
		/// a new sync; it is cleared when the party leaves.
		/// </summary>
		[SaveableField(3)] private bool enteredSettlement;

		//battle
		private bool battleStarted;
		/// <summary>
		/// True while the wait that follows a battle is running.
		/// </summary>
		private bool battleWaitRunning;
		/// <summary>
		/// True once casualty counts for the finished battle have been captured, either at mission
		/// end or in MapEventEnded.
		/// </summary>
		private bool countSet;
		/// <summary>
		/// Delays the battle sync by one extra tick after the counts are set.
		/// </summary>
		private bool waitedOneTick;

		//activities
		private bool activityWaitRunning;
		/// <summary>
		/// Set when a crafting sync begins, so that CheckActivityTime replaces the placeholder
		/// hours with a value based on stamina.
		/// </summary>
		private bool wasCrafting;
		/// <summary>
		/// Lords' parties from the current tournament; each gets a morale bonus when an all-day
		/// tournament sync ends.
		/// </summary>
		internal readonly List<MobileParty> tourneyParties = new List<MobileParty>();
		/// <summary>
		/// Heroes in the party when crafting started. The one with the most stamina used sets the
		/// crafting time.
		/// </summary>
		internal readonly List<CraftingHero> craftingHeroes = new List<CraftingHero>();

		//messages
		private bool showAgain;
		/// <summary>
		/// While true and outside a settlement, the main party is moved back to battlePosition on
		/// every activity tick.
		/// </summary>
		private bool holdPos;
		/// <summary>
		/// Asks for the sync pop-up to be shown again once no mission or conversation is active.
		/// </summary>
		private bool turnItBackOn;

		//battle and activities
		private int losingSideCount;
		/// <summary>
		/// Casualty count taken when the mission ended. MapEventEnded subtracts it from the losing
		/// side's casualties and then resets it to zero.
		/// </summary>
		private int adjustTroops;
		private float lastStartTime;
		/// <summary>
		/// Hours the current activity will advance. It is only ever raised while an activity is
		/// detected and is reset to 0 when its wait ends.
		/// </summary>
		private float activityTime;
		/// <summary>
		/// Troop ratio between the two sides of the last battle; it chooses the rate multiplier in
		/// PlayerAfterBattleTick.
		/// </summary>
		private float battleRate;
		/// <summary>
		/// Refreshed on every campaign tick; while true, the activity and settlement ticks do
		/// nothing.
		/// </summary>
		private bool servingInArmy;
		private bool serveAsSoldierModuleLoaded;
		/// <summary>
		/// Main party position saved at a battle, hideout or slaughter. Parties are pinned here
		/// while the wait runs.
		/// </summary>
		private Vec2 battlePosition;

		/// <summary>
		/// Registers the new behavior as Instance.
		/// </summary>
		internal SpacetimeBehavior() => Instance = this;

		#region Activity Time

		/// <summary>
		/// Despite its name, this sets the pending activity hours and leaves the
		/// ActivitySyncInProgress flag unchanged.
		/// </summary>
		internal void SetActivitySyncInProgress(float time) => activityTime = time;

		internal float GetActivityTime() => activityTime;

		#endregion

		#region Activities

        /// <summary>
        /// Decides which activity the player is in and raises activityTime to that activity's
        /// hours, showing a message when the value goes up. Once no mission or special screen is
        /// active, CheckActivityTime turns the pending hours into a real wait. Each branch raises
        /// the value only when it is below the target, so staying in one activity does not stack
        /// time.
        /// </summary>
        internal void ActivitiesTick()
        {
			if (servingInArmy)
				return;

			if (!MobileParty.MainParty.IsActive)
				return;

			// Defaults used when no settings instance exists.
			float tradeTime = 1, tavernTime = 2.5f, arenaTime = 3, recruitTime = 1, recruitCancelTime = .5f, smithTime = 6, hideoutTime = 2, slaughterTime = .5f, maxSlaughterTime = 8;
			int slaughterPerX = 5;
			bool syncMessage = true;
			if (null != MySettings.Instance)
			{
				tradeTime = MySettings.Instance.TradeTime;
				tavernTime = MySettings.Instance.TavernTime;
				arenaTime = MySettings.Instance.ArenaTime;
				recruitTime = MySettings.Instance.RecruitTime;
				recruitCancelTime = MySettings.Instance.RecruitCancelTime;
				smithTime = MySettings.Instance.MaxSmithTime;
				hideoutTime = MySettings.Instance.HideoutBattleDuration;
				syncMessage = MySettings.Instance.SyncMessage;
				slaughterTime = MySettings.Instance.SlaughterTime;
				slaughterPerX = MySettings.Instance.SlaughterPerX;
				maxSlaughterTime = MySettings.Instance.MaxSlaughterTime;
			}

			// Slaughtered animals are counted by the inventory patch and charged only once the
			// inventory screen has closed.
			if (null == InventoryManager.InventoryLogic && SPInventoryVMPatch.SlaughterCount > 0)
            {
				ActivitySyncInProgress = true;
				var numSoldiers = MobileParty.MainParty.MemberRoster.TotalHealthyCount;
				// Example: 10 animals at 0.5 h each with 20 healthy soldiers and 5 per group gives
				// 10*0.5/(20/5) = 1.25 h, capped at 8. With no healthy soldiers the divisor is 0,
				// the float result is infinity, and the cap applies.
				activityTime = Math.Min(maxSlaughterTime, SPInventoryVMPatch.SlaughterCount * slaughterTime / ((float)numSoldiers / slaughterPerX));
				battlePosition = MobileParty.MainParty.Position2D;
				holdPos = true;

				if (syncMessage)
					MessageHelper.DisplayMessage("宰杀" + SPInventoryVMPatch.SlaughterCount + "只牲畜，征调" + numSoldiers +
												"名健康士兵，时间流逝" + activityTime.ToString("n1") + "小时。");

				// Reset so the same slaughter is not charged twice.
				SPInventoryVMPatch.SlaughterCount = 0;
			}

			// Outside a settlement no new activity is detected; only pending time is resolved.
			if(MobileParty.MainParty.CurrentSettlement == null)
			{
				if (activityTime > 0)
					CheckActivityTime();
				return;
			}

			// Trade counts only while a trade inventory is open. In a village it takes half as
			// long, for example 1 h becomes 0.5 h.
			if(InventoryManager.Instance.CurrentMode == InventoryMode.Trade && null != InventoryManager.InventoryLogic)
			{
				if (Settlement.CurrentSettlement?.IsVillage == true)
					tradeTime /= 2;

				if (activityTime < tradeTime)
				{
					ActivitySyncInProgress = true;
					activityTime = tradeTime;
					if (syncMessage)
						MessageHelper.DisplayMessage("交易，时间流逝" + tradeTime.ToString("n1") + "小时。");
				}
			}
			else if (Game.Current.GameStateManager.ActiveState is CraftingState)
			{
				// Half of the maximum smithing time is only a placeholder; CheckActivityTime
				// recomputes the real time from stamina once crafting ends.
				if (activityTime < smithTime / 2)
				{
					ActivitySyncInProgress = true;
					activityTime = smithTime / 2;

					// Each hero in the roster is wrapped in a CraftingHero, whose GetStaminaUsed
					// is read later.
					foreach (var troop in MobileParty.MainParty.MemberRoster.GetTroopRoster())
					{
						var character = troop.Character;
						if (null != character && null != character.HeroObject)
							craftingHeroes.Add(new CraftingHero(character.HeroObject));
					}

					wasCrafting = true;
					if (syncMessage)
						MessageHelper.DisplayMessage("锻造，时间流逝" + smithTime.ToString("n1") + "小时，上限基于锻造体力。");
				}
			}
			else if((ScreenManager.TopScreen as MapScreen)?.IsInRecruitment == true)
			{
				// While recruiting, the shorter cancel time is booked; the message quotes both
				// times.
				if (activityTime < recruitCancelTime)
				{
					ActivitySyncInProgress = true;
					activityTime = recruitCancelTime;
					if (syncMessage)
						MessageHelper.DisplayMessage("招募，时间流逝" + recruitTime.ToString("n1") + "小时。或流逝" + recruitCancelTime.ToString("n1") + "小时，如果取消的话。");
				}
			}
			else
			{
				var mission = Mission.Current;
				if(null == mission)
				{
					if (activityTime > 0)
						CheckActivityTime();
					return;
				}

				var mode = mission.Mode;
				if (mode == MissionMode.Battle)
				{
					// An arena practice fight in battle mode counts as arena training.
					if (mission.HasMissionBehavior<SandBox.Missions.MissionLogics.Arena.ArenaPracticeFightMissionController>())
					{
						if (activityTime < arenaTime)
						{
							ActivitySyncInProgress = true;
							activityTime = arenaTime;
							if (syncMessage)
								MessageHelper.DisplayMessage("竞技场训练，时间流逝" + arenaTime.ToString("n1") + "小时。");
						}
					}
					else if (mission.HasMissionBehavior<SandBox.Tournaments.MissionLogics.TournamentBehavior>())
					{
						// The guard against 4 h keeps participants from being collected again on
						// later ticks.
						if (activityTime < 4)
						{
							// The all-day tournament setting defaults to true when no settings
							// exist; in that case ActivitySyncInProgress is left false.
							var allDayTourney = MySettings.Instance?.AllDayTourneu ?? true;
							ActivitySyncInProgress = !allDayTourney;

							// Only lords who lead the party they belong to are collected for the
							// morale bonus.
							foreach (var opponent in mission.GetMissionBehavior<SandBox.Tournaments.MissionLogics.TournamentBehavior>().GetAllPossibleParticipants())
							{
								if (null != opponent.HeroObject)
								{
									var h = opponent.HeroObject;

									if (opponent.Occupation == Occupation.Lord)
									{
										var p = h.PartyBelongedTo;
										if (p?.LeaderHero == h)
											tourneyParties.Add(p);
									}
								}
							}

							// Example: at hour 15 the wait is max(4, 22-15) = 7 h; at hour 20 it
							// is max(4, 2) = 4 h; after 22 the difference is negative, so 4 h is
							// used.
							activityTime = allDayTourney ? Math.Max(4, 22 - CampaignTime.Now.CurrentHourInDay) : 4;
							if (syncMessage)
								MessageHelper.DisplayMessage(allDayTourney ? "参加竞技大赛，时间将流逝4小时，或同步到夜间10点，取最大值。" : "参加竞技大赛，时间流逝4小时。");
						}
					}
				}
				else if (mode == MissionMode.Stealth)
				{
					// Stealth mode is treated as a hideout attack, and the party is pinned at its
					// current position while the wait runs.
					if (activityTime < hideoutTime)
					{
						ActivitySyncInProgress = true;
						activityTime = hideoutTime;
						battlePosition = MobileParty.MainParty.Position2D;
						holdPos = true;
						if (syncMessage)
							MessageHelper.DisplayMessage("进攻藏身处，时间流逝2小时。");
					}
				}
				else if (mission.SceneName.Contains("tavern"))
				{
					// Tavern time is booked without setting ActivitySyncInProgress.
					if (activityTime < tavernTime)
					{
						activityTime = tavernTime;
						if (syncMessage)
							MessageHelper.DisplayMessage("酒馆小憩，时间流逝" + tavernTime.ToString("n1") + "小时。");
					}
				}
				else if (mission.HasMissionBehavior<SandBox.Missions.MissionLogics.Arena.ArenaPracticeFightMissionController>())
				{
					// Skips the very start of a startup-mode arena mission, so the fight itself
					// does not book the 0.5 h for talking to the arena master.
					if (mode == MissionMode.StartUp && mission.CurrentTime < .1f) // prevent sync when starting fight
						return;

					if (activityTime < .5f)
					{
						ActivitySyncInProgress = true;
						activityTime = .5f;
						if (syncMessage)
							MessageHelper.DisplayMessage("与竞技场大师交谈，时间流逝0.5小时。");
					}
				}
				else if (mission.HasMissionBehavior<SandBox.Missions.MissionLogics.VillageMissionController>())
				{
					if (activityTime < .5f)
					{
						ActivitySyncInProgress = true;
						activityTime = .5f;
						if (syncMessage)
							MessageHelper.DisplayMessage("穿过村庄，时间流逝0.5小时。");
					}
				}
				else if (Mission.Current.HasMissionBehavior<SandBox.Missions.MissionLogics.Towns.TownCenterMissionController>())
				{
					if (activityTime < 1)
					{
						ActivitySyncInProgress = true;
						activityTime = 1;
						if (syncMessage)
							MessageHelper.DisplayMessage("进城，时间流逝1小时。");
					}
				}
				else if (activityTime < 1 && mission.DoesMissionRequireCivilianEquipment)
				{
					// A civilian-equipment mission that matched none of the branches above books 1
					// h.
					ActivitySyncInProgress = true;
					activityTime = 1;
					if (syncMessage)
						MessageHelper.DisplayMessage("其他行为，时间流逝1小时。");
				}
				else if (mission.Agents.Count > 0 && null == Agent.Main && activityTime < 3)
				{
					// Agents exist but the player has no agent, which is treated as being knocked
					// out in town: 3 h.
					ActivitySyncInProgress = true;
					activityTime = 3;
					if (syncMessage)
						MessageHelper.DisplayMessage("在城镇中不省人事，被当地人治愈，时间流逝3小时。");
				}
			}
		}

		/// <summary>
		/// Reads the static field with a null target; true only when the field was found and
		/// currently holds a value.
		/// </summary>
		private bool SaSFollowingHeroExists() => followingHeroField != null && followingHeroField.GetValue(null) != null;

		/// <summary>
		/// Runs only on the map. The first call starts a wait for activityTime; later calls end it
		/// once campaign time passes endWaitTime. When StartTime declines because a longer wait is
		/// already running, activityWaitRunning is still set, so this activity ends along with that
		/// wait.
		/// </summary>
		private void CheckActivityTime()
		{
			if (!(Game.Current.GameStateManager.ActiveState is MapState))
				return;

			// While following a hero through the other module, pending activity time is dropped.
			if (SaSFollowingHeroExists())
			{
				activityTime = 0;
				return;
			}

			if (activityWaitRunning)
			{
				if (showAgain) // make sure it shows again if pop up was hidden while activity time was progressing
				{
					showAgain = false;
					ShowSyncPopUp(false);
				}

				if (holdPos && null == Settlement.CurrentSettlement)
					MobileParty.MainParty.Position2D = battlePosition;

				// endWaitTime was reset by some other EndTime call, so only the activity state is
				// cleared and no message of its own is shown.
				if (endWaitTime == float.MaxValue)
				{
					activityWaitRunning = false;
					holdPos = false;
					activityTime = 0;
					ActivitySyncInProgress = false;
					return;
				}

				// The tournament morale bonus is added only for all-day tournaments, and the list
				// is cleared either way.
				if (Campaign.CurrentTime > endWaitTime)
				{
					EndTime();
					if(tourneyParties.Count > 0)
					{
						if(MySettings.Instance?.AllDayTourneu ?? true)
						{
							foreach (var party in tourneyParties)
								party.RecentEventsMorale += 5f;
						}
						tourneyParties.Clear();
					}
					holdPos = false;
					activityWaitRunning = false;
					activityTime = 0;
					ActivitySyncInProgress = false;
					return;
				}
			}
			else
			{
				if (wasCrafting)
				{
					wasCrafting = false;

					// Example: a hero who used 150 of a maximum 300 stamina with MaxSmithTime 6
					// gives 150/300*6 = 3 h. Zero stamina used cancels the sync.
					var heroWithMostStaminaSpent = craftingHeroes.OrderBy(x=>x.GetStaminaUsed()).Last();
					var staminaSpent = heroWithMostStaminaSpent.GetStaminaUsed();
					if(staminaSpent <= 0)
					{
						activityWaitRunning = false;
						activityTime = 0;
						ActivitySyncInProgress = false;
						return;
					}

					activityTime = (float)staminaSpent / heroWithMostStaminaSpent.MaxStamina * (MySettings.Instance?.MaxSmithTime ?? 6);
					craftingHeroes.Clear();
				}

				// The result of StartTime is ignored on purpose, as explained above.
				StartTime(activityTime, "a town activity");
				activityWaitRunning = true;
			}
		}

		#endregion

		#region Enter Settlement

		/// <summary>
		/// Starts a sync when the party enters a settlement and ends it once endWaitTime passes.
		/// Sieges, service as a soldier, map events, siege events and conversations all skip the
		/// tick. enteredSettlement stops a second sync for the same visit.
		/// </summary>
		internal void PlayerEnterSettlementTick()
		{
            var player = MobileParty.MainParty;

			if (servingInArmy)
				return;

			if (wasSiege)
				return;

			// During a mission or conversation the pop-up is hidden (unless HonorPopUp is set) and
			// marked to be shown again afterwards.
			if (InMission())
            {
				if (SyncInProgress())
				{
					if (true != MySettings.Instance?.HonorPopUp && InformationManager.IsAnyInquiryActive())
					{
						turnItBackOn = true;
						InformationManager.HideInquiry();
					}
				}
				return;
            }

			if(turnItBackOn)
            {
				turnItBackOn = false;
				ShowSyncPopUp(true);
            }

			if (player == null) return;
			if (player.MapEvent != null) return;
			if (player.SiegeEvent != null) return;

			if (Hero.OneToOneConversationHero != null) return;
			var settlement = player.CurrentSettlement;

			// While this patch flag is set the tick does nothing; the flag is cleared once the
			// party is in a settlement.
			if (PlayerTownVisitCampaignBehaviorPatch.PlayerIsWaiting)
            {
				if (settlement != null)
                {
					PlayerTownVisitCampaignBehaviorPatch.PlayerIsWaiting = false;
				}
				return;
            }

			// After leaving with no wait pending, the flags are cleared so the next entry syncs
			// again.
			if (settlement == null && !waitRunning)
			{
				PlayerTownVisitCampaignBehaviorPatch.PlayerIsWaiting = false;
				enteredSettlement = false;
				return;
			}

			if (enteredSettlement && !waitRunning) return;

			if (!waitRunning) //if sync not in progress and we entered a settlement and the enteredsettlement bool is false
			{
				// A battle sync is already running, so the visit is counted as synced and no extra
				// time is added.
				if (battleWaitRunning)
				{
					enteredSettlement = true;
					return;
				}

				// Defaults are 1.5 h for a town, 1 h for a castle and 0.5 h for anything else.
				float hours = !settlement.IsTown ? !settlement.IsCastle ? MySettings.Instance?.EnteringVillage ?? .5f : MySettings.Instance?.EnteringCastle ?? 1 : MySettings.Instance?.EnteringTown ?? 1.5f;
				// waitRunning is set only when StartTime actually moved endWaitTime forward.
				if (StartTime(hours, "entering a settlement"))
					waitRunning = true;
			}
			else
			{
				if (showAgain) // make sure it shows again if pop up was hidden while extra time was progressing
				{
					showAgain = false;
					ShowSyncPopUp(false);
				}

				// A new battle cancels the entered flag, so the settlement is synced again after
				// the battle sync.
				if (battleStarted)
				{
					enteredSettlement = false;
					return;
				}
				
				if (!(battleWaitRunning) && Campaign.CurrentTime > endWaitTime)
				{
					EndTime();
					waitRunning = false;
					enteredSettlement = true;
				}
			}
		}

		/// <summary>
		/// True only on the map screen with no escape menu, encyclopedia, army management or battle
		/// simulation open.
		/// </summary>
		private static bool OnMapScreen()
		{
			var mapScreen = ScreenManager.TopScreen as MapScreen;
			return null != mapScreen && !mapScreen.IsEscapeMenuOpened && !mapScreen.EncyclopediaScreenManager.IsEncyclopediaOpen && !mapScreen.IsInArmyManagement && !mapScreen.IsInBattleSimulation;
		}

		/// <summary>
		/// Uses the menu context of the tutorial state or map state, or of a map state directly
		/// beneath the active state.
		/// </summary>
		private MenuContext GetCurrentMenuContext()
        {
			var gameStateManager = Campaign.Current.CurrentGame.GameStateManager;
			if (gameStateManager.ActiveState == null)
				return null;

			if (gameStateManager.ActiveState is TutorialState tutorialState)
				return tutorialState.MenuContext;

			if (gameStateManager.ActiveState is MapState mapState)
				return mapState.MenuContext;

			if (gameStateManager.ActiveState.Predecessor != null && gameStateManager.ActiveState.Predecessor is MapState mapState1)
				return mapState1.MenuContext;

			return null;
		}

		/// <summary>
		/// Treats an inactive main party whose menu background mentions an encounter or besieging
		/// as serving in another army.
		/// </summary>
		private bool ServingAsSoldierMenuOpened()
        {
			if (MobileParty.MainParty.IsActive) return false;
			var menu = GetCurrentMenuContext();
			if (null == menu)
				return false;

			var background = menu.CurrentBackgroundMeshName;
			if (null == background)
				return false;

			if (background.Contains("encounter") || background.Contains("besieging"))
				return true;

			return false;
		}

		private bool OnInventoryScreen() => null != InventoryManager.InventoryLogic;

		/// <summary>
		/// Reads the private _partyScreenLogic field by reflection; non-null means the party screen
		/// is open.
		/// </summary>
		private bool OnPartyScreen() => null != typeof(PartyScreenManager).GetField("_partyScreenLogic", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PartyScreenManager.Instance);

        #endregion

        #region After Battle

        /// <summary>
        /// Battle flow: a non-siege mission in deployment sets battleStarted. Back on the map, the
        /// casualties are captured (countSet), one more tick passes, and then the wait time is
        /// computed and started. While battleWaitRunning, time is kept running, winners are held at
        /// battlePosition, and an attack on the player or an allied winner ends the wait and keeps
        /// the remaining hours in extraTime.
        /// </summary>
        internal void PlayerAfterBattleTick()
		{
			var campaign = Campaign.Current;
			if (null == campaign) return;

			// if not in map battle, check to see if a battle was started
			var mission = Mission.Current;
			if (null == mission)
			{
				var party = PartyBase.MainParty;
				if (battleStarted) // a battle was started but we are now out of mission
				{
					if (!OnMapScreen() || OnPartyScreen() || OnInventoryScreen())
						return;

					if (Hero.MainHero.IsDead)
						return;

					// Counts are taken only if the map event has no winner yet; a simulated battle
					// already has one, and MapEventEnded sets the counts in that case.
					if (false == countSet) // battle has just ended. map event shouldn't have finished
					{
						var mapEvent = party.MapEvent;
						if (null != mapEvent && !mapEvent.HasWinner) // it has a winner in simulated battles, where it doesn't end well
						{
							var attacker = mapEvent.AttackerSide;
							int attackerCount = attacker.TroopCount + attacker.Casualties;
							var defender = mapEvent.DefenderSide;
							int defenderCount = defender.TroopCount + defender.Casualties;
							
							if(attacker.IsMainPartyAmongParties())
							{
								// The ratio is the other side's troops over the player's side,
								// counting casualties, for example 300 against 200 gives 1.5.
								battleRate = defenderCount / (float)attackerCount;
								losingSideCount = attacker.Casualties;
							}
							else
							{
								battleRate = attackerCount / (float)defenderCount;
								losingSideCount = defender.Casualties;
							}
							adjustTroops = losingSideCount;
							countSet = true;
						}
						return;
					}

					if (!waitedOneTick)
					{
						waitedOneTick = true;
						return;
					}

					var batRate = MySettings.Instance?.BattleRate ?? 2;
					// Below 1 the rate is half the setting, below 2 it is the setting, and
					// otherwise it is doubled.
					var trueRate = battleRate < 1 ? (batRate / 2) : battleRate < 2 ? batRate : batRate * 2;
					// Example: 240 casualties with rate 2 gives 240/2/60 = 2 h. It is then rounded
					// up to tenths with a 0.05 h minimum, capped at 6 h (24 h for a siege, which
					// also applies the siege modifier of 3 by default), and extraTime is added.
					var time = losingSideCount / trueRate / 60 * (wasSiege ? MySettings.Instance?.SiegeModifier ?? 3 : 1);
					time = Math.Max(.05f, (float)Math.Ceiling(time / .1f) * .1f);
					time = Math.Min(time, wasSiege ? MySettings.Instance?.SiegeMaxDuration ?? 24 : MySettings.Instance?.BattleMaxDuration ?? 6) + extraTime;

					// Counters are reset only on success, but battleStarted and extraTime are
					// cleared in every case.
					if (StartTime(time, party.SiegeEvent != null ? "a siege" : "a battle"))
					{
						battleWaitRunning = true;
						countSet = waitedOneTick = false;
						losingSideCount = 0;
						battleRate = 0;
					}
					battleStarted = false;
					extraTime = 0;
				}
				else if(battleWaitRunning)
				{
					// If something stopped time during the battle wait, it is set running again.
					if (campaign.TimeControlMode == CampaignTimeControlMode.Stop)
						campaign.TimeControlMode = MySettings.Instance?.QuickSync ?? true ? CampaignTimeControlMode.UnstoppableFastForward : CampaignTimeControlMode.UnstoppablePlay;

					if (showAgain) // make sure it shows again if pop up was hidden while extra time was progressing
					{
						showAgain = false;
						ShowSyncPopUp(false);
					}

					// The wait was ended elsewhere, so the battle state is simply cleared.
					if (endWaitTime == float.MaxValue)
					{
						battleWaitRunning = false;
						winningParties.Clear();
						return;
					}

					if (Campaign.CurrentTime > endWaitTime)
					{
						EndTime(false);
						battleWaitRunning = false;
						winningParties.Clear();
						return;
					}

					if(winningParties.Count > 0)
                    {
						foreach (var winner in winningParties)
						{
							if (null != winner)
							{
								// A winner that enters a new map event led by a faction at war
								// with the player, while the player is not in one, ends the wait
								// with the ally warning and keeps the remaining hours.
								if(null == PartyBase.MainParty.MapEvent && null != winner.MapEvent)
                                {
									if (winner.MapEvent.AttackerSide.LeaderParty.MapFaction?.IsAtWarWith(PartyBase.MainParty.MapFaction) == true)
									{
										extraTime = endWaitTime - Campaign.CurrentTime;
										EndTime(true);
										battleWaitRunning = false;
										winningParties.Clear();
										return;
									}
								}

								if (winner.IsMobile)
									winner.MobileParty.Position2D = battlePosition;
							}
						}
					}
				}
			}
			else if(false == battleStarted)
            {
				// Siege state is refreshed while the mission runs; only a non-siege deployment
				// marks the start of a battle.
				var mapEvent = MobileParty.MainParty.MapEvent;
				if (null != mapEvent)
					wasSiege = mapEvent.IsSiegeAssault || mapEvent.IsSiegeOutside;

				if (!wasSiege && mission.Mode.Equals(MissionMode.Deployment))
					battleStarted = true;
			}
		}
		
		#endregion

		#region Campaign Behavior Base Overrides

		public override void RegisterEvents()
        {
			// When the ServeAsSoldier module is listed, its assembly is loaded from this
			// assembly's path with the module name replaced, and its static followingHero field is
			// kept.
			CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, cgs =>
			{
				foreach (var modulename in Utilities.GetModulesNames())
				{
					if (modulename == "ServeAsSoldier")
					{
						Assembly asm;
						if ((asm = Assembly.LoadFrom(Assembly.GetExecutingAssembly().Location.Replace("RealSpacetimeContinuumMod", "ServeAsSoldier"))) != null)
						{
							followingHeroField = asm.GetType("ServeAsSoldier.Test").GetField("followingHero");
						}
						return;
					}
				}
			});

			// Updates servingInArmy on every campaign tick, before the other ticks read it.
			CampaignEvents.TickEvent.AddNonSerializedListener(this, dt => servingInArmy = ServingAsSoldierMenuOpened());

			// Only player map events count. Raids, forced volunteers or supplies and hideouts are
			// skipped. The handler records the winning parties, the winner-to-loser troop ratio
			// and the loser casualties minus adjustTroops, then saves the battle position.
			CampaignEvents.MapEventEnded.AddNonSerializedListener(this, delegate (MapEvent mapEvent)
			{
				if (false == mapEvent.IsPlayerMapEvent)
					return;
				winningParties.Clear();

				var type = mapEvent.EventType;
				if (type == MapEvent.BattleTypes.Raid || type == MapEvent.BattleTypes.IsForcingVolunteers || type == MapEvent.BattleTypes.IsForcingSupplies || type == MapEvent.BattleTypes.Hideout)
					return;

				//in case player issues certain command during battle
				var winningSide = mapEvent.Winner;
				if (null == winningSide)
					return;

				if (null == winningSide.Parties)
					return;

				foreach (var party in winningSide.Parties)
				{
					if (null != party)
					{
						winningParties.Add(party.Party);
					}
				}
				var attackingCount = winningSide.TroopCount + winningSide.Casualties;
				var losingSide = mapEvent.Winner.OtherSide;
				int defendingCount = losingSide.TroopCount + losingSide.Casualties;
				battleRate = attackingCount / (float)defendingCount;
				losingSideCount = losingSide.Casualties - adjustTroops;
				adjustTroops = 0;
				countSet = true;

				battlePosition = MobileParty.MainParty.Position2D;

			});

			// Active only during a battle wait. If the main party is attacked, the wait stops
			// quietly and keeps its remaining hours. If a recorded winner is attacked by a faction
			// at war with the player, the wait stops with the ally warning.
			CampaignEvents.MapEventStarted.AddNonSerializedListener(this, (mapEvent, attackerParty, defenderParty) =>
            {
				if (false == battleWaitRunning)
					return;

				if (defenderParty == PartyBase.MainParty) // first thing checked, important
                {
					extraTime = endWaitTime - Campaign.CurrentTime;
					EndTime(false);
					battleWaitRunning = false;
					winningParties.Clear();
					return;
				}

				if (!winningParties.Contains(defenderParty))
					return;
				
				if (attackerParty.MapFaction?.IsAtWarWith(PartyBase.MainParty.MapFaction) == true)
				{
					extraTime = endWaitTime - Campaign.CurrentTime;
					EndTime(true);
					battleWaitRunning = false;
					winningParties.Clear();
				}
			});
		}

		/// <summary>
		/// Moves endWaitTime forward only. The code adds hours directly to Campaign.CurrentTime;
		/// for example, at time 100 with 1.5 h the end is 101.5, and if the end is already 102 it
		/// returns false and changes nothing except lastStartTime. On success the time mode is
		/// unlocked, set to fast-forward (or play when QuickSync is off), and locked again.
		/// </summary>
		private bool StartTime(float hours, string syncType)
		{
			var campaign = Campaign.Current;
			lastStartTime = Campaign.CurrentTime;
			var time = lastStartTime + hours;
			if (endWaitTime == float.MaxValue || time > endWaitTime)
			{
				endWaitTime = time;

				campaign.SetTimeControlModeLock(false);
				campaign.TimeControlMode = MySettings.Instance?.QuickSync ?? true ? CampaignTimeControlMode.UnstoppableFastForward : CampaignTimeControlMode.UnstoppablePlay;
				campaign.SetTimeControlModeLock(true);

				GetTime(out float hour, out float minutes);
				if(MySettings.Instance?.SyncMessage ?? true)
					MessageHelper.DisplayMessage(MySettings.Instance?.EnableClock ?? true ? string.Format(MySettings.Instance?.STFU ?? true ? "时间从{0:00}同步为{1:00}，流逝{2:n1}小时。" : "由于进行了" + syncType + "行为，正在进行时间同步。时间从{0:00}同步为{1:00}，流逝{2:n1}小时。请等待它完成。", hour, minutes, hours) : "正在进行时间同步。请等待它完成。");
				
				ShowSyncPopUp(true);
                return true;
            }
			return false;
        }
		
		/// <summary>
		/// Skipped when HonorPopUp is set or the player is in a map event or an encounter outside a
		/// settlement. During a mission it is only marked for later. Pressing OK while a sync is
		/// still running sets showAgain, so a tick shows the pop-up again.
		/// </summary>
		private void ShowSyncPopUp(bool firstTime)
        {
			if (true == MySettings.Instance?.HonorPopUp)
				return;

			if (null != MobileParty.MainParty.MapEvent || null != PlayerEncounter.Current && null == Settlement.CurrentSettlement)
				return;

			if(InMission())
            {
				turnItBackOn = true;
				return;
            }

            string message = firstTime ? "停下! 读它!!\n\n你正处于危险之中!\n\n正在同步时间。等待同步完成，然后单击“确定”。您必须等待，否则整个时空连续体将处于危险之中！无论你做什么…在同步完成之前不要点击“确定”。整个卡拉迪亚大陆都将摧毁！" : "哦不！！ 只要你再点一下，游戏就会爆炸！";
			InformationManager.ShowInquiry(new InquiryData(new TextObject("警告: 同步时间！").ToString(), new TextObject(message).ToString(), true, false, new TextObject("确认").ToString(), null, delegate
            {
				if (null != MobileParty.MainParty.MapEvent || null != PlayerEncounter.Current && null == Settlement.CurrentSettlement)
					return;

				if (InMission())
				{
					turnItBackOn = true;
					return;
				}

				if (SyncInProgress())
					showAgain = true;

			}, null, ""), false, true);
		}

		/// <summary>
		/// Counts an active mission or any one-to-one conversation as being in a mission.
		/// </summary>
		private bool InMission() => null != Mission.Current || null != CharacterObject.OneToOneConversationCharacter || null != Hero.OneToOneConversationHero || null != SandBox.Conversation.ConversationMission.OneToOneConversationCharacter || null != SandBox.Conversation.ConversationMission.OneToOneConversationAgent;

		private bool SyncInProgress() => waitRunning || battleWaitRunning || activityWaitRunning;

		/// <summary>
		/// Unlocks time control and stops time without locking it again. It then reports the finish
		/// (or the ally attack), resets endWaitTime to the no-wait value and hides an open pop-up
		/// unless HonorPopUp is set.
		/// </summary>
		private void EndTime(bool allyAttacked = false)
		{
			var campaign = Campaign.Current;

			campaign.SetTimeControlModeLock(false);
			campaign.TimeControlMode = CampaignTimeControlMode.Stop;
			GetTime(out float hour, out float minutes);
			if(allyAttacked)
				MessageHelper.DisplayMessage("你的友军在时间流逝期间遭受攻击。尽快采取措施!");
			else
				if (MySettings.Instance?.SyncMessage ?? true)
					MessageHelper.DisplayMessage(MySettings.Instance?.EnableClock ?? true ? string.Format(MySettings.Instance?.STFU ?? true ? "时间从{0:00}同步为{1:00}" : "时间同步已完成。欢迎回家，旅行者。时间从{0:00}同步为{1:00}。", hour, minutes) : MySettings.Instance?.STFU ?? true ? "完成时间同步" : "时间同步已完成。 欢迎回家，旅行者。");

			endWaitTime = float.MaxValue;

			if (true != MySettings.Instance?.HonorPopUp && InformationManager.IsAnyInquiryActive())
				InformationManager.HideInquiry();
		}

		/// <summary>
		/// Splits the fractional hour of day, for example 14.75 into hour 14 and minute 45.
		/// </summary>
		private static void GetTime(out float hour, out float minutes)
		{
			var time = CampaignTime.Now.CurrentHourInDay;
			hour = (int)Math.Floor(time);
			minutes = (int)((time - hour) * 60);
		}

		/// <summary>
		/// Only these three fields are saved; any exception while syncing is swallowed.
		/// </summary>
		public override void SyncData(IDataStore dataStore)
		{
			try
			{
				dataStore.SyncData("extraTime", ref extraTime);
				dataStore.SyncData("wasSiege", ref wasSiege);
				dataStore.SyncData("enteredSettlement", ref enteredSettlement);
			}
			catch(Exception) { }
		}

		#endregion

		#region Properties

		/// <summary>
		/// Exposes the sync flags to other classes.
		/// </summary>
		public bool EnterSettlementSyncInProgress => waitRunning;

		public bool BattleSyncInProgress => battleWaitRunning;

		public bool ActivitySyncInProgress { get; private set; }

		#endregion
	}
}
