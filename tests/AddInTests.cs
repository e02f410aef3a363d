/*
 * Drives the add-in through the test host, which prints each dialog and reads the pressed button
 * from standard input. Launch runs on its own thread, which is stopped once a dialog has shown and
 * its answer has had time to act.
 */
using System;
using System.IO;
using System.Threading;
using Galvira.mceAuction;
using Galvira.Utils;
using MediaCenter.mceAuctionListener.AddIn;
using Microsoft.MediaCenter.AddIn;
using Xunit;

public class AddInTests {
    // Launches the add-in with the stand-in host, answers the first dialog, and returns all that
    // the host printed.
    static string Launch(string answer) {
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(answer));
        IAddInEntryPoint addIn = new mceAuctionListenerAddIn();
        Thread host = new Thread(() => addIn.Launch(new AddInHost()));
        host.Start();
        // The host prints "timeout:" just before it reads the answer, so this waits for the first
        // dialog, at most 300 polls of 100 ms.
        for (int i = 0; i < 300 && !Printed(output).Contains("timeout:"); i++) Thread.Sleep(100);
        // Leaves time for a button callback, such as the navigation after answer "1", to print. An
        // empty answer reads as end of input, so the dialog times out instead.
        Thread.Sleep(1000);
        host.Abort();
        host.Join();
        return Printed(output);
    }

    static string Printed(StringWriter output) {
        // Reads the captured text under the lock of Console.Out, as the host thread may be writing
        // at the same time.
        lock (Console.Out) return output.ToString();
    }

    [Fact]
    public void LaunchWipesTheStateAndChecksAtOnce() {
        Env.Settings();
        Env.Data(Env.Item("1", "Chinese", "carol", 3, "'watchers': ['alice']"));
        // Stores a notifyCheck of 1 for this item and user. The alert still shows, so Launch is
        // expected to clear that state before checking.
        Env.Sql("INSERT INTO mceAuctionListener (user_id, item_id, notifyCheck) VALUES ('alice', '1', 1);");
        Assert.Contains("Alice: The auction \"Item 1\" will end within 5 minute(s).", Launch(""));

        // Without the database, Launch is expected to throw a plain Exception whose message starts
        // with this text.
        File.Delete(Env.InstallDir + "sysdata.mdb");
        IAddInEntryPoint addIn = new mceAuctionListenerAddIn();
        Assert.StartsWith("Unable to open User Database", Assert.Throws<Exception>(() => addIn.Launch(new AddInHost())).Message);
    }

    [Fact]
    public void AlertDialogFullOrCompact() {
        Env.Settings("NotificationTimeout=7");
        Env.Data(Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 5], ['carol', 6]]"));
        File.WriteAllText(Env.InstallDir + "mceAuction Thumbnail.png", "");
        string printed = Launch("");
        Assert.Contains("Dialog \"mceAuction Alert\": Alice got outbid in auction \"Item 1\".\n  [1] Open Item\n  [2] Dismiss\n"
            + "  timeout: 7 s, image: " + Env.InstallDir + "mceAuction Thumbnail.png", printed);

        // Env.Settings keeps files other than the database, so the thumbnail is removed by hand.
        // The compact form then shows the caption, the default 10 s and no image.
        Env.Settings("SmallNotification=1");
        File.Delete(Env.InstallDir + "mceAuction Thumbnail.png");
        printed = Launch("");
        Assert.Contains("Notification: mceAuction Alert\n  [1] Open Item\n  [2] Dismiss\n  timeout: 10 s, image: none", printed);
        Assert.DoesNotContain("Dialog", printed);
    }

    [Fact]
    public void FirstButtonOpensTheItemOrMyeBay() {
        Env.Settings();
        Env.Data(Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 5], ['carol', 6]]"));
        Assert.Contains("NavigateToPage 3798c7a7-c31f-46c4-9782-655f64b5920f: http://" + Env.Server
            + "/mceAuction/mceAuction/index.php?goto=details.php%3Fitem_id=1&cuid=C1", Launch("1"));
        Assert.DoesNotContain("NavigateToPage", Launch("2"));

        // Two alerts in one check, Alice outbid on item 1 and item 2 ending soon for Bob, make the
        // first button open myebay.php instead of the item.
        Env.Data(Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 5], ['carol', 6]]"),
                 Env.Item("2", "Chinese", "carol", 3, "'watchers': ['bob']"));
        string printed = Launch("1");
        Assert.Contains("[1] Open mceAuction", printed);
        Assert.Contains("index.php?goto=myebay.php&cuid=C1", printed);
    }

    [Fact]
    public void DebugWritesTheProtocolLog() {
        Env.Settings("Debug=1");
        Env.Data(Env.Item("1", "Chinese", "carol", 60, "'bids': [['alice', 5]]"));
        File.WriteAllText(ToolsLib.LogFileName, "old log\n");
        new mceAuctionListenerAddIn();
        new eBayHandling().UpdateStatus();
        string log = File.ReadAllText(Env.InstallDir + "protocol.log");
        Assert.DoesNotContain("old log", log);
        Assert.Contains("mceAuctionListenerAddIn()", log);
        Assert.Contains("X-EBAY-API-CALL-NAME: GetMyeBayBuying", log);
        Assert.Contains("<eBayAuthToken>********</eBayAuthToken>", log);

        // Without Debug, no protocol.log is expected after the same two steps, though the debug
        // run above left one.
        Env.Settings();
        new mceAuctionListenerAddIn();
        new eBayHandling().UpdateStatus();
        Assert.False(File.Exists(Env.InstallDir + "protocol.log"));
    }
}
