// What the add-in reads, set up for one test: the registry settings, a sysdata.mdb made from
// the schema, and the data of the stand-in server that "./run.sh test" starts.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Env {
    public static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "mceAuctionTests") + "/";
    public static readonly string Server = Environment.GetEnvironmentVariable("MCEAUCTION_SERVER");

    // The settings every test starts from, then the given "name=value" pairs; and a new database.
    public static void Settings(params string[] pairs) {
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Galvira\mceAuction", false);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Galvira\mceAuction"))
            foreach (string pair in new[] { "InstallDir=" + InstallDir, "ServerUrl=" + Server, "CUID=C1",
                                            "eBayAPIUrl=https://" + Server + "/ws/api.dll" }.Concat(pairs)) {
                string[] nameValue = pair.Split(new[] { '=' }, 2);
                key.SetValue(nameValue[0], nameValue[1]);
            }
        Directory.CreateDirectory(InstallDir);
        File.Delete(InstallDir + "sysdata.mdb");
        Sql(File.ReadAllText("Galvira/mceAuction/sysdata.sql"));
    }

    public static string Sql(string sql) {
        ProcessStartInfo start = new ProcessStartInfo("sqlite3", "'" + InstallDir + "sysdata.mdb'");
        start.UseShellExecute = false;
        start.RedirectStandardInput = start.RedirectStandardOutput = true;
        Process sqlite = Process.Start(start);
        sqlite.StandardInput.Write(sql);
        sqlite.StandardInput.Close();
        string output = sqlite.StandardOutput.ReadToEnd();
        sqlite.WaitForExit();
        return output.Trim();
    }

    // Customer C1 has the accounts alice (Alice) and bob (Bob); ' stands for " in the items.
    public static void Data(params string[] items) {
        File.WriteAllText(Environment.GetEnvironmentVariable("MCEAUCTION_DATA"), ("{'customers': {'C1': ["
            + "{'user': 'alice', 'token': 'token-a', 'siteid': '77', 'displayname': 'Alice'}, "
            + "{'user': 'bob', 'token': 'token-b', 'siteid': '77', 'displayname': 'Bob'}]}, "
            + "'items': [" + string.Join(", ", items) + "]}").Replace('\'', '"'));
    }

    // An item titled "Item <id>" that ends the given number of minutes from now.
    public static string Item(string id, string type, string seller, double minutesLeft, string more) {
        return "{'id': '" + id + "', 'title': 'Item " + id + "', 'type': '" + type + "', 'seller': '" + seller
            + "', 'quantity': 2, 'end': '" + DateTime.UtcNow.AddMinutes(minutesLeft).ToString("s") + "Z', " + more + "}";
    }
}
