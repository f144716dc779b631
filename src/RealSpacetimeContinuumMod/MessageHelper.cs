using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace RealSpacetimeContinuumMod
{
    /// <summary>
    /// Helpers to display messages and notifications, since they sometimes return different "types" of Message (boxing Color fun)
    /// </summary>
    internal static class MessageHelper
    {
        internal static void DisplayNotification(string msg)
        {
            MBInformationManager.AddQuickInformation(new TextObject(msg));
        }

        internal static void DisplayMessage(string msg)
        {
            InformationManager.DisplayMessage(new InformationMessage(msg));
        }
        internal static void DisplayMessage(string msg, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(msg, color));
        }
    }
}
