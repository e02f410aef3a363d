/*
 * Runs eBayHandling checks against the server data that Env writes, one UpdateStatus per Check,
 * and asserts the alert text of each check. What earlier checks saw is kept, so within one test a
 * change is alerted once, and the same data a second time gives no alert.
 */
using System;
using System.IO;
using Galvira.mceAuction;
using Xunit;

public class eBayHandlingTests {
    const string EndingSoon = "$1: The auction \"$2\" will end within $3 minute(s).";

    // Writes the server's data, checks once, and returns the alert, or null when there is none.
    static string Check(eBayHandling ebay, params string[] items) {
        Env.Data(items);
        return ebay.UpdateStatus() ? ebay.AlertMessage : null;
    }

    [Fact]
    public void OutbidAlerts() {
        Env.Settings();
        eBayHandling ebay = new eBayHandling();
        // The first check sees Alice leading and gives no alert. Once Dave outbids her it does,
        // and the unchanged data does not repeat it. After she leads again, a new outbid alerts
        // once more.
        Assert.Null(Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['carol', 5], ['alice', 6]]")));
        Assert.Equal("Alice got outbid in auction \"Item 1\".", Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 6], ['dave', 7]]")));
        Assert.Equal("1", ebay.sAlertItemID);
        Assert.Null(Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 6], ['dave', 7]]")));
        Assert.Null(Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['dave', 7], ['alice', 8]]")));
        Assert.Equal("Alice got outbid in auction \"Item 1\".", Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 8], ['dave', 9]]")));

        // Dutch item 2 (quantity 2) gives no alert while Alice's 8 is above Dave's 7, and Erin's 9
        // then brings the alert. Item 3, first seen with two higher bids, alerts at once.
        Assert.Null(Check(ebay, Env.Item("2", "Dutch", "carol", 60, "'bids': [['alice', 8], ['dave', 7]]")));
        Assert.Equal("Alice got outbid in auction \"Item 2\".", Check(ebay, Env.Item("2", "Dutch", "carol", 60, "'bids': [['alice', 8], ['dave', 7], ['erin', 9]]")));
        Assert.Equal("Alice got outbid in auction \"Item 3\".", Check(ebay, Env.Item("3", "Dutch", "carol", 60, "'bids': [['alice', 6], ['dave', 7], ['erin', 9]]")));
    }

    [Fact]
    public void EndingSoonAlertsOnceWithinTheThreshold() {
        // An item Alice bid on, one she watches and one Bob sells, each ending in 4 minutes; every
        // one is expected to give the same 5-minute message.
        string[] items = { Env.Item("1", "Chinese", "carol", 4, "'bids': [['alice', 5]]"), Env.Item("2", "Chinese", "carol", 4, "'watchers': ['alice']"),
                           Env.Item("3", "Chinese", "bob", 4, "'sold': 0") };
        string[] alerts = { "Alice: The auction \"Item 1\" will end within 5 minute(s).", "Alice: The auction \"Item 2\" will end within 5 minute(s).",
                            "Bob: The auction \"Item 3\" will end within 5 minute(s)." };
        for (int i = 0; i < items.Length; i++) {
            // Each item starts from fresh settings, database and eBayHandling, so its alert is the
            // first; checking it again gives none.
            Env.Settings("NotifyBeforeEndBuy=2", "NotifyBeforeEndSell=2");
            eBayHandling ebay = new eBayHandling();
            Assert.Equal(alerts[i], Check(ebay, items[i]));
            Assert.Null(Check(ebay, items[i]));
        }
        // With both thresholds at 0, no ending-soon alert comes, even for all three items at once.
        Env.Settings("NotifyBeforeEndBuy=0", "NotifyBeforeEndSell=0");
        Assert.Null(Check(new eBayHandling(), items));
    }

    [Fact]
    public void SellerAlertsForSalesAndBids() {
        Env.Settings();
        eBayHandling ebay = new eBayHandling();
        // The first check only records 1 sold and one bid. At 3 sold, the alert counts the 2 new
        // sales.
        Assert.Null(Check(ebay, Env.Item("1", "FixedPriceItem", "bob", 60, "'sold': 1"), Env.Item("2", "Chinese", "bob", 60, "'bids': [['carol', 5]]")));
        Assert.Equal("Bob has sold 2 item(s) from auction \"Item 1\".", Check(ebay, Env.Item("1", "FixedPriceItem", "bob", 60, "'sold': 3"), Env.Item("2", "Chinese", "bob", 60, "'bids': [['carol', 5]]")));
        Assert.Equal("Bob: There is a bid for your auction \"Item 2\".", Check(ebay, Env.Item("1", "FixedPriceItem", "bob", 60, "'sold': 3"), Env.Item("2", "Chinese", "bob", 60, "'bids': [['carol', 5], ['dave', 6]]")));
    }

    [Fact]
    public void EveryAccountOfTheCustomerIsChecked() {
        Env.Settings();
        eBayHandling ebay = new eBayHandling();
        Assert.Equal("Bob: The auction \"Item 2\" will end within 5 minute(s).", Check(ebay, Env.Item("2", "Chinese", "carol", 3, "'watchers': ['bob']")));
        // Two alerts in one check, Alice outbid on item 1 and item 3 ending for Bob, give one
        // general message and set bMultiItemAlert.
        Assert.Equal("There are changes in your auctions", Check(ebay, Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 5], ['carol', 6]]"), Env.Item("3", "Chinese", "carol", 3, "'watchers': ['bob']")));
        Assert.True(ebay.bMultiItemAlert);

        // Customer C9 has no accounts in the server data, so nothing alerts.
        Env.Settings("CUID=C9");
        Assert.Null(Check(new eBayHandling(), Env.Item("4", "Chinese", "carol", 3, "'watchers': ['alice']")));

        // An account without a token fails its check; the next account is checked all the same.
        Env.Settings();
        Env.Data(Env.Item("5", "Chinese", "carol", 3, "'watchers': ['bob']"));
        string data = Environment.GetEnvironmentVariable("MCEAUCTION_DATA");
        File.WriteAllText(data, File.ReadAllText(data).Replace("token-a", ""));
        ebay = new eBayHandling();
        Assert.True(ebay.UpdateStatus());
        Assert.Equal("5", ebay.sAlertItemID);
    }

    [Fact]
    public void SettingsThatStopACheckOrAnUnreachableServerGiveNoAlert() {
        string item = Env.Item("1", "Chinese", "carol", 3, "'watchers': ['alice']");
        // An unreachable server gives no alert, and the check returns without an exception.
        Env.Settings("ServerUrl=localhost:1", "eBayAPIUrl=https://localhost:1/");
        Assert.Null(Check(new eBayHandling(), item));
        Env.Settings("NotificationsEnabled=0");
        Assert.Null(Check(new eBayHandling(), item));
        Env.Settings("NotifyBeforeEndBuy=0", "NotifyBeforeEndSell=0", "NotifyOutbid=0");
        Assert.Null(Check(new eBayHandling(), item));
    }

    [Fact]
    public void TranslationFromTheLanguageColumn() {
        // LanguageColumn=1 makes getTranslation find the given text in resvalue2 of resstrings and
        // return resvalue1, with $1 and $2 filled from the arguments.
        Env.Settings("LanguageColumn=1");
        Env.Sql("INSERT INTO resstrings VALUES ('$1 wurde bei \"$2\" ueberboten.', '$1 got outbid in auction \"$2\".');");
        eBayHandling ebay = new eBayHandling();
        Assert.Equal("Alice wurde bei \"Item 1\" ueberboten.", ebay.getTranslation("$1 got outbid in auction \"$2\".", "Alice", "Item 1"));
        // Text with no row comes back unchanged, and a row with it in resvalue2 and a NULL
        // resvalue1 is added.
        Assert.Equal("Open Item", ebay.getTranslation("Open Item"));
        Assert.Equal("1", Env.Sql("SELECT count(*) FROM resstrings WHERE resvalue2 = 'Open Item' AND resvalue1 IS NULL;"));

        // Without LanguageColumn, the text comes back as given, placeholders included, and
        // resstrings in the new database stays empty.
        Env.Settings();
        Assert.Equal(EndingSoon, new eBayHandling().getTranslation(EndingSoon));
        Assert.Equal("0", Env.Sql("SELECT count(*) FROM resstrings;"));
    }
}
