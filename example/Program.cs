// Plays the game's part, and no more: loads the mod as Bannerlord does, starts a campaign,
// walks the main party into a town and lets the campaign run until the mod's time sync has ended.
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

Launcher.LoadModule(AppContext.BaseDirectory);
Console.WriteLine("Loaded modules: " + string.Join(", ", Utilities.GetModulesNames()));
var campaign = Launcher.StartCampaign();
Campaign.CurrentTime = 8;
Console.WriteLine($"Campaign started at {Campaign.CurrentTime:n2} h; the main party enters a town.");
MobileParty.MainParty.CurrentSettlement = new Settlement { IsTown = true };
Launcher.Tick(0.1f);
for (int tick = 0; tick < 1000 && campaign.TimeControlModeLock; tick++)
    Launcher.Tick(0.1f);
Console.WriteLine($"Campaign time {Campaign.CurrentTime:n2} h, time control {campaign.TimeControlMode}, pop-up shown: {InformationManager.IsAnyInquiryActive()}; the main party leaves the town.");
LeaveSettlementAction.ApplyForParty(MobileParty.MainParty);
Launcher.Tick(0.1f);
Console.WriteLine($"Campaign time {Campaign.CurrentTime:n2} h, in a settlement: {MobileParty.MainParty.CurrentSettlement != null}");
