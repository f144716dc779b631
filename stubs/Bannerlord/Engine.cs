// Stand-in for the engine side of Mount & Blade II: Bannerlord (TaleWorlds.Core, Library, Engine, MountAndBlade and the rest):
// the types and members that the mod calls, as plain state, with the few rules the mod relies on. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x, y;
    }

    public struct Color { }

    public static class MathF
    {
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public class InformationMessage
    {
        public InformationMessage(string information) => Information = information;
        /// <summary>
        /// The colour is dropped here. The game's message keeps it and shows the text in that
        /// colour.
        /// </summary>
        public InformationMessage(string information, Color color) : this(information) { }
        public string Information { get; }
    }

    public class InquiryData
    {
        /// <summary>
        /// Only the title, text and affirmative action are kept. The game's InquiryData also keeps
        /// the option flags, button texts, negative action and sound path.
        /// </summary>
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath)
        {
            TitleText = titleText;
            Text = text;
            AffirmativeAction = affirmativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public Action AffirmativeAction { get; }
    }

    public static class InformationManager
    {
        private static InquiryData inquiry;

        /// <summary>
        /// Writes to the console, where the game shows the text in its on-screen message log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);

        /// <summary>
        /// The pause and priority arguments are ignored here. In the game, a pop-up can pause the
        /// game while it is open.
        /// </summary>
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            inquiry = data;
            Console.WriteLine("[" + data.TitleText + "] " + data.Text);
        }

        public static bool IsAnyInquiryActive() => inquiry != null;

        public static void HideInquiry() => inquiry = null;

        /// <summary>The player presses the pop-up's button: it closes and runs its action.</summary>
        public static void PressInquiryButton()
        {
            var pressed = inquiry;
            inquiry = null;
            pressed?.AffirmativeAction?.Invoke();
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string value;
        public TextObject(string value) => this.value = value;
        public override string ToString() => value;
    }
}

namespace TaleWorlds.Core
{
    public interface IGameStarter { }

    public abstract class GameType { }

    public class GameState
    {
        public GameState Predecessor { get; set; }
    }

    public class GameStateManager
    {
        public GameState ActiveState { get; set; }
    }

    public class Game
    {
        public enum State { Initial, Running }

        public static Game Current { get; set; }
        public GameType GameType { get; set; }
        public State CurrentState { get; set; }
        public GameStateManager GameStateManager { get; } = new GameStateManager();
    }

    public enum Occupation { NotAssigned, Lord }

    public enum MissionMode { StartUp, Battle, Stealth, Deployment }

    public class ItemRosterElement
    {
        public int Amount { get; set; }
    }

    public static class MBInformationManager
    {
        public static void AddQuickInformation(TextObject message) => Console.WriteLine(message);
    }
}

namespace TaleWorlds.Engine
{
    public static class Utilities
    {
        /// <summary>The modules that the launcher loaded.</summary>
        public static readonly List<string> LoadedModules = new List<string>();

        public static string[] GetModulesNames() => LoadedModules.ToArray();
    }
}

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(int localSaveId) => LocalSaveId = localSaveId;
        public int LocalSaveId { get; }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public class ScreenBase { }

    public static class ScreenManager
    {
        public static ScreenBase TopScreen { get; set; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void InitializeGameStarter(Game game, IGameStarter gameStarterObject) { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        protected internal virtual void OnApplicationTick(float dt) { }
    }

    public abstract class MissionBehavior { }

    public class Agent
    {
        public static Agent Main { get; set; }
    }

    public class Mission
    {
        public static Mission Current { get; set; }
        public MissionMode Mode { get; set; }
        public string SceneName { get; set; } = "";
        /// <summary>Seconds since the mission started.</summary>
        public float CurrentTime { get; set; }
        public bool DoesMissionRequireCivilianEquipment { get; set; }
        public List<Agent> Agents { get; } = new List<Agent>();
        public List<MissionBehavior> MissionBehaviors { get; } = new List<MissionBehavior>();

        public T GetMissionBehavior<T>() where T : MissionBehavior => MissionBehaviors.OfType<T>().FirstOrDefault();
        public bool HasMissionBehavior<T>() where T : MissionBehavior => GetMissionBehavior<T>() != null;
    }
}

// Namespaces that the mod imports and calls nothing from: one empty type each, so that its using lines compile.
namespace TaleWorlds.Core.ImageIdentifiers { public static class Empty { } }
namespace TaleWorlds.Core.ViewModelCollection { public static class Empty { } }
namespace TaleWorlds.ObjectSystem { public static class Empty { } }
namespace Helpers { public static class Empty { } }
namespace TaleWorlds.CampaignSystem.Settlements.Locations { public static class Empty { } }
namespace TaleWorlds.CampaignSystem.CharacterDevelopment.Managers { public static class Empty { } }
