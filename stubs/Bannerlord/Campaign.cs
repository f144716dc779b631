// Stand-in for the campaign side of Mount & Blade II: Bannerlord (TaleWorlds.CampaignSystem): the types and members
// that the mod calls, as plain state that the game's side sets, with the few rules the mod relies on. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.CampaignSystem
{
    public enum CampaignTimeControlMode { Stop, UnstoppablePlay, UnstoppableFastForward }

    public class Campaign : GameType
    {
        public Campaign()
        {
            Current = this;
            CampaignEvents.Reset();
        }

        public static Campaign Current { get; private set; }
        /// <summary>Campaign time in hours.</summary>
        public static float CurrentTime { get; set; }
        public Game CurrentGame { get; set; }
        public CampaignTimeControlMode TimeControlMode { get; set; }
        public bool TimeControlModeLock { get; private set; }
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();

        public void SetTimeControlModeLock(bool isLocked) => TimeControlModeLock = isLocked;

        public T GetCampaignBehavior<T>() => CampaignBehaviors.OfType<T>().FirstOrDefault();

        /// <summary>Saves each behaviour into the store, or loads it from there.</summary>
        public void SyncData(IDataStore dataStore) => CampaignBehaviors.ForEach(behavior => behavior.SyncData(dataStore));
    }

    public struct CampaignTime
    {
        private float hours;
        public static CampaignTime Now => new CampaignTime { hours = Campaign.CurrentTime };
        public float CurrentHourInDay => hours % 24;
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignGameStarter : IGameStarter
    {
        public List<CampaignBehaviorBase> CampaignBehaviors { get; } = new List<CampaignBehaviorBase>();
        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => CampaignBehaviors.Add(campaignBehavior);
    }

    /// <summary>An event that behaviours listen to and the game's side fires.</summary>
    public class MbEvent<TListener> where TListener : Delegate
    {
        private readonly List<TListener> listeners = new List<TListener>();

        /// <summary>
        /// The owner is ignored here, so listeners cannot be removed by owner. The game's event
        /// keeps the owner with each listener so that they can be cleared for it.
        /// </summary>
        public void AddNonSerializedListener(object owner, TListener action) => listeners.Add(action);

        public void Invoke(params object[] args) => listeners.ToList().ForEach(listener => listener.DynamicInvoke(args));
    }

    public static class CampaignEvents
    {
        public static MbEvent<Action<CampaignGameStarter>> OnSessionLaunchedEvent { get; private set; }
        public static MbEvent<Action<float>> TickEvent { get; private set; }
        public static MbEvent<Action<MapEvent>> MapEventEnded { get; private set; }
        public static MbEvent<Action<MapEvent, PartyBase, PartyBase>> MapEventStarted { get; private set; }

        /// <summary>A new campaign starts with no listeners.</summary>
        internal static void Reset()
        {
            OnSessionLaunchedEvent = new MbEvent<Action<CampaignGameStarter>>();
            TickEvent = new MbEvent<Action<float>>();
            MapEventEnded = new MbEvent<Action<MapEvent>>();
            MapEventStarted = new MbEvent<Action<MapEvent, PartyBase, PartyBase>>();
        }
    }

    public interface IFaction
    {
        bool IsAtWarWith(IFaction other);
    }

    public class Kingdom : IFaction
    {
        public HashSet<IFaction> Enemies { get; } = new HashSet<IFaction>();

        public void DeclareWar(Kingdom other)
        {
            Enemies.Add(other);
            other.Enemies.Add(this);
        }

        public bool IsAtWarWith(IFaction other) => Enemies.Contains(other);
    }

    public class Hero
    {
        public static Hero MainHero { get; set; }
        public static Hero OneToOneConversationHero { get; set; }
        public MobileParty PartyBelongedTo { get; set; }
        public bool IsDead { get; set; }
    }

    public class CharacterObject
    {
        public static CharacterObject OneToOneConversationCharacter { get; set; }
        public Hero HeroObject { get; set; }
        public Occupation Occupation { get; set; }
    }

    public class SiegeEvent { }

    public class PartyScreenManager
    {
        public static PartyScreenManager Instance { get; } = new PartyScreenManager();
#pragma warning disable CS0169 // read by the mod through reflection: the open party screen's logic, null while it is closed
        private object _partyScreenLogic;
#pragma warning restore CS0169
    }
}

namespace TaleWorlds.CampaignSystem.Party
{
    public class MobileParty
    {
        public MobileParty() => Party = new PartyBase(this);

        public static MobileParty MainParty { get; set; }
        public PartyBase Party { get; }
        public bool IsActive { get; set; } = true;
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public Vec2 Position2D { get; set; }
        public Settlement CurrentSettlement { get; set; }
        public MapEvent MapEvent { get; set; }
        public SiegeEvent SiegeEvent { get; set; }
        public IFaction MapFaction { get; set; }
        public Hero LeaderHero { get; set; }
        public float RecentEventsMorale { get; set; }
    }

    public class PartyBase
    {
        public PartyBase(MobileParty mobileParty) => MobileParty = mobileParty;

        public static PartyBase MainParty => MobileParty.MainParty?.Party;
        public MobileParty MobileParty { get; }
        public bool IsMobile => MobileParty != null;
        public MapEvent MapEvent => MobileParty?.MapEvent;
        public SiegeEvent SiegeEvent => MobileParty?.SiegeEvent;
        public IFaction MapFaction => MobileParty?.MapFaction;
    }

    public class TroopRosterElement
    {
        public CharacterObject Character { get; set; }
        public int Number { get; set; }
        public int WoundedNumber { get; set; }
    }

    public class TroopRoster
    {
        private readonly List<TroopRosterElement> troops = new List<TroopRosterElement>();

        public int TotalHealthyCount => troops.Sum(troop => troop.Number - troop.WoundedNumber);

        public List<TroopRosterElement> GetTroopRoster() => troops.ToList();

        /// <summary>
        /// Each call appends a new element, even for a character already listed, so one character
        /// can appear more than once. The game's roster adds the counts to that character's
        /// existing element.
        /// </summary>
        public void AddToCounts(CharacterObject character, int count, int woundedCount = 0) =>
            troops.Add(new TroopRosterElement { Character = character, Number = count, WoundedNumber = woundedCount });
    }
}

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement
    {
        /// <summary>The settlement the main party is in.</summary>
        public static Settlement CurrentSettlement => MobileParty.MainParty?.CurrentSettlement;
        public bool IsTown { get; set; }
        public bool IsCastle { get; set; }
        public bool IsVillage { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class LeaveSettlementAction
    {
        /// <summary>
        /// This only clears the party's settlement. The game's action also takes the party out of
        /// the settlement and fires the campaign's settlement-left event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyForParty(MobileParty mobileParty) => mobileParty.CurrentSettlement = null;
    }
}

namespace TaleWorlds.CampaignSystem.Encounters
{
    public class PlayerEncounter
    {
        public static PlayerEncounter Current { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuContext
    {
        public string CurrentBackgroundMeshName { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class MapState : Core.GameState
    {
        public MenuContext MenuContext { get; } = new MenuContext();
    }

    public class TutorialState : Core.GameState
    {
        public MenuContext MenuContext { get; } = new MenuContext();
    }

    public class CraftingState : Core.GameState { }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    public class PlayerTownVisitCampaignBehavior
    {
        /// <summary>The village menu's "wait here": the party waits outside the village.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void game_menu_wait_village_on_consequence() => Actions.LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
    }

    public class CraftingCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>Each hero's smithing stamina and its maximum; a hero not listed has the full 100.</summary>
        public Dictionary<Hero, int> Stamina { get; } = new Dictionary<Hero, int>();
        public Dictionary<Hero, int> MaxStamina { get; } = new Dictionary<Hero, int>();

        /// <summary>
        /// Registers nothing here, so stamina changes only when a caller edits the dictionaries.
        /// The game's behaviour listens to campaign ticks to restore stamina over time.
        /// </summary>
        public override void RegisterEvents() { }
        public override void SyncData(IDataStore dataStore) { }

        public int GetMaxHeroCraftingStamina(Hero hero) => MaxStamina.TryGetValue(hero, out var max) ? max : 100;
        public int GetHeroCraftingStamina(Hero hero) => Stamina.TryGetValue(hero, out var stamina) ? stamina : GetMaxHeroCraftingStamina(hero);
    }
}

namespace TaleWorlds.CampaignSystem.Inventory
{
    public enum InventoryMode { Default, Trade }

    public class InventoryLogic
    {
        /// <summary>
        /// This only lowers the amount by one. The game's slaughter also adds the animal's meat and
        /// hides to the roster.
        /// </summary>
        public void SlaughterItem(ItemRosterElement itemRosterElement) => itemRosterElement.Amount--;
    }

    public class InventoryManager
    {
        public static InventoryManager Instance { get; } = new InventoryManager();
        /// <summary>The open inventory or trade screen's logic; null when it is closed.</summary>
        public static InventoryLogic InventoryLogic { get; set; }
        public InventoryMode CurrentMode { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Inventory
{
    public class SPItemVM
    {
        public ItemRosterElement ItemRosterElement { get; set; }
        public int ItemCount => ItemRosterElement.Amount;
    }

    public class SPInventoryVM
    {
        private readonly TaleWorlds.CampaignSystem.Inventory.InventoryLogic _inventoryLogic;

        public SPInventoryVM(TaleWorlds.CampaignSystem.Inventory.InventoryLogic inventoryLogic) => _inventoryLogic = inventoryLogic;

        public bool IsFiveStackModifierActive { get; set; }
        public bool IsEntireStackModifierActive { get; set; }

        /// <summary>
        /// Slaughters one animal whatever the stack modifiers say. The game's view model slaughters
        /// five, or the whole stack, when those modifiers are active.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SlaughterItem(SPItemVM item) => _inventoryLogic.SlaughterItem(item.ItemRosterElement);
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.GameMenu.Recruitment
{
    public class RecruitmentVM
    {
        /// <summary>Done closes the recruitment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteDone()
        {
            // This only clears the map screen's recruitment flag. The game's Done also recruits
            // the chosen troops and pays for them.
            if (ScreenManager.TopScreen is MapScreen mapScreen)
                mapScreen.IsInRecruitment = false;
        }
    }
}

namespace TaleWorlds.CampaignSystem.MapEvents
{
    public class MapEventParty
    {
        public PartyBase Party { get; set; }
    }

    public class MapEventSide
    {
        public List<MapEventParty> Parties { get; } = new List<MapEventParty>();
        public MapEventSide OtherSide { get; internal set; }
        public int TroopCount { get; set; }
        public int Casualties { get; set; }
        public PartyBase LeaderParty => Parties.FirstOrDefault()?.Party;

        public bool IsMainPartyAmongParties() => Parties.Any(party => party.Party == PartyBase.MainParty);
    }

    public class MapEvent
    {
        public enum BattleTypes { FieldBattle, Raid, IsForcingVolunteers, IsForcingSupplies, Hideout }

        public MapEvent()
        {
            AttackerSide.OtherSide = DefenderSide;
            DefenderSide.OtherSide = AttackerSide;
        }

        public MapEventSide AttackerSide { get; } = new MapEventSide();
        public MapEventSide DefenderSide { get; } = new MapEventSide();
        public BattleTypes EventType { get; set; }
        public bool IsSiegeAssault { get; set; }
        public bool IsSiegeOutside { get; set; }
        public MapEventSide Winner { get; set; }
        public bool HasWinner => Winner != null;
        public bool IsPlayerMapEvent => AttackerSide.IsMainPartyAmongParties() || DefenderSide.IsMainPartyAmongParties();
    }
}
