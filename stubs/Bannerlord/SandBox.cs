// Stand-in for the SandBox module of Mount & Blade II: Bannerlord: the map screen, the mission logics and the conversation
// mission that the mod looks at, as plain state that the game's side sets. Not the game.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace SandBox.View.Map
{
    public class EncyclopediaScreenManager
    {
        public bool IsEncyclopediaOpen { get; set; }
    }

    public class MapScreen : ScreenBase
    {
        public bool IsInRecruitment { get; set; }
        public bool IsEscapeMenuOpened { get; set; }
        public bool IsInArmyManagement { get; set; }
        public bool IsInBattleSimulation { get; set; }
        public EncyclopediaScreenManager EncyclopediaScreenManager { get; } = new EncyclopediaScreenManager();
    }
}

namespace SandBox.Missions.MissionLogics
{
    public class VillageMissionController : MissionBehavior { }
}

namespace SandBox.Missions.MissionLogics.Towns
{
    public class TownCenterMissionController : MissionBehavior { }
}

namespace SandBox.Missions.MissionLogics.Arena
{
    public class ArenaPracticeFightMissionController : MissionBehavior { }
}

namespace SandBox.Tournaments.MissionLogics
{
    public class TournamentBehavior : MissionBehavior
    {
        public List<CharacterObject> Participants { get; } = new List<CharacterObject>();

        public IEnumerable<CharacterObject> GetAllPossibleParticipants() => Participants;
    }
}

namespace SandBox.Conversation
{
    public static class ConversationMission
    {
        public static CharacterObject OneToOneConversationCharacter { get; set; }
        public static Agent OneToOneConversationAgent { get; set; }
    }
}
