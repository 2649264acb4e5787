// Stand-in for the game ArcaneDraftRoyale.exe, not the game itself: when the launcher passes a boot id
// it writes <id>.ready into the launcher's log folder, as the real client does once it has started;
// a NOREADY build exits without it.
using System;
using System.IO;

static class Game {
    static void Main(string[] args) {
        string id = Environment.GetEnvironmentVariable("ARCANE_BOOT_ID");
        Console.WriteLine("stand-in game " + typeof(Game).Assembly.GetName().Version + " " + string.Join(" ", args));
#if !NOREADY
        if (id == null) return;
        string logs = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArcaneDraftRoyale", "Startup");
        File.WriteAllText(Path.Combine(logs, id + ".ready"), "");
#endif
    }
}
