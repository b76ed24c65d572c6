/*
 * Checks settings bound by NagroLoader against draws and idle time, putting each setting back in
 * finally so later tests see the restored values.
 */
using System.Linq;
using Nagrodomad;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Matches by prefix, so any clip whose name begins with the given text counts.
    /// </summary>
    static bool Played(string clip) => AudioSource.Played.Any(play => play.clip.name.StartsWith(clip));

    [Fact]
    public void AnnouncerReceiptPrinterAndAttackChanceSettingsSpeakPrintAndSetTheCompanyOnADraw()
    {
        HostWorld.Start("settings");
        // Two quotas' worth of sales give two tokens, one for each pass of the loop.
        SaleTests.Sell(HostWorld.Clock.profitQuota * 2);
        var plugin = NagroPlugin.Instance;
        var triggers = DrawTests.AtMachine();
        // Searched with inactive children included, since the receipt paper stays hidden when
        // printing is off.
        var paper = plugin.world.Root.GetComponentsInChildren<Transform>(true).First(t => t.name == "Printed reward receipt").gameObject;
        try
        {
            // The first pass has announcer, printer and attack off; the second has all on with a
            // 100 attack chance. The desk attack is checked at 7 s, sound and paper at 11 s, and a
            // receipt exists either way.
            foreach (var on in new[] { false, true })
            {
                NagroLoader.Announcer.Value = NagroLoader.ReceiptPrinter.Value = on;
                NagroLoader.AttackChance.Value = on ? 100 : 0;
                AudioSource.Played.Clear();
                DrawTests.Hold(SaleTests.Tokens()[0].Prop);
                DrawTests.Use(triggers[0], 1);
                DrawTests.Use(triggers[1], 1);
                HostWorld.Run(7);
                Assert.Equal(on, HostWorld.Desk.attacking);
                HostWorld.Run(4);
                Assert.Equal(on, Played("Prize-O-Matic announcer"));
                Assert.Equal(on, paper.activeInHierarchy);
                Assert.NotNull(plugin.snapshot.Receipt);
                var reward = Object.FindObjectsOfType<NagroItem>().FirstOrDefault(item => plugin.campaign.Draw?.RewardIds().Contains(item.Serial) == true);
                // A reward from this draw, if one was spawned, is picked up and given a second
                // before the next pass.
                if (reward) { DrawTests.Hold(reward.Prop); HostWorld.Run(1); }
            }
        }
        finally { NagroLoader.Announcer.Value = NagroLoader.ReceiptPrinter.Value = true; NagroLoader.AttackChance.Value = 10; }
    }

    [Fact]
    public void IdleEventsComeOnlyWithALivingEmployeeNearTheMachine()
    {
        HostWorld.Start("idle");
        NagroLoader.IdleInterval.Value = 30;
        try
        {
            // With the interval at 30, eighty seconds far from the machine at (20, 0, -20) bring
            // no idle sound, while eighty seconds at its interaction point bring one.
            HostWorld.Player.transform.position = new Vector3(20, 0, -20);
            AudioSource.Played.Clear();
            HostWorld.Run(80);
            Assert.False(Played("Prize-O-Matic announcer idle") || Played("Prize-O-Matic internal relay"));
            HostWorld.Player.transform.position = NagroPlugin.Instance.world.InteractionPoint;
            HostWorld.Run(80);
            Assert.True(Played("Prize-O-Matic announcer idle") || Played("Prize-O-Matic internal relay"));
        }
        finally { NagroLoader.IdleInterval.Value = 100; }
    }
}
