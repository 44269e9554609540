/*
 * Runs the built installer exe under mono as a separate process and checks what it leaves on disk,
 * in two SQLite catalogues and in mono's per-user registry. The constructor builds a fresh
 * temporary HOME with two filled catalogues and one empty one, and Dispose removes them. Each test
 * copies the exe next to a Libraries folder with App, then drives it with Run. Run finds the
 * program's windows through xdotool and types keys into them. Rows and Entry read back the
 * resulting state, and Registered builds the catalogue rows a test expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each test runs the built FreeBlocks.exe under mono as its users run it, in a working folder and
// $HOME of its own, against catalogues made from stubs/iCADLib.sql. One class, so none run in parallel.
public sealed class JobTests : IDisposable
{
    private const string Title = "progeCAD USA Free Block Libraries";
    /// <summary>
    /// Five levels up from the test output folder, which reaches the repository root holding stubs/
    /// and src/.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The two catalogues the installer must register libraries in; Empty is a zero-byte file that
    /// must stay untouched.
    /// </summary>
    private static readonly string[] Cats = { "/usr/share/PSOFT/a/u/cad/Library/iCADLib.db", "/usr/share/PSOFT/b/u/cad/Library/iCADLib.db" };
    private const string Empty = "/usr/share/PSOFT/c/u/cad/Library/iCADLib.db";
    private readonly string work = Directory.CreateTempSubdirectory().FullName;
    private string Root { get { return Path.Combine(work, "progeCAD USA Libraries"); } }
    private string List { get { return Path.Combine(Root, "installed.lst"); } }
    /// <summary>
    /// Mono keeps the per-user registry under $HOME/.mono, and Info points HOME at work, so the
    /// uninstall entry's values.xml lands here.
    /// </summary>
    private string Key { get { return Path.Combine(work, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/progecad usa free block libraries"); } }

    public JobTests()
    {
        Directory.CreateDirectory(Path.Combine(work, ".mono"));
        File.Copy(Path.Combine(Repo, "stubs/mono.config"), Path.Combine(work, ".mono/config"));
        // The folders must exist before sqlite3 can create a database file in them.
        foreach (string db in Cats.Append(Empty)) Directory.CreateDirectory(Path.GetDirectoryName(db));
        // Sh passes each argument unsplit, so the whole .read command, quotes included, reaches
        // sqlite3 as one argument.
        foreach (string db in Cats) Sh("sqlite3", db, ".read '" + Repo + "/stubs/iCADLib.sql'");
        File.WriteAllBytes(Empty, new byte[0]);
    }

    /// <summary>
    /// Removes the fixed catalogue tree too, so the next test's constructor starts from nothing.
    /// </summary>
    public void Dispose() { Directory.Delete("/usr/share/PSOFT", true); Directory.Delete(work, true); }

    [Fact]
    public void QuietInstallCopiesAndRegistersEveryLibrary()
    {
        Assert.Equal(0, Run(App("app", "Bob's Doors/door.dwg", "Chairs/chair.dwg", "Chairs/Office/desk.dwg"), "--quiet"));
        Assert.True(File.Exists(Path.Combine(Root, "Bob's Doors/door.dwg")));
        Assert.True(File.Exists(Path.Combine(Root, "Chairs/Office/desk.dwg")));
        // The list holds only top-level library folders, one line each, so Chairs/Office adds no
        // line of its own.
        Assert.Equal(new[] { "Bob's Doors", "Chairs" }, File.ReadAllLines(List));
        Assert.True(File.Exists(Path.Combine(Root, "FreeBlocks-uninstall.exe")));
        foreach (string db in Cats) Assert.Equal(Registered("Bob's Doors", "Chairs"), Rows(db));
        // A zero-length catalogue must stay zero bytes rather than be turned into a database.
        Assert.Equal(0, new FileInfo(Empty).Length);
        Assert.Equal("\"progeCAD USA Libraries/FreeBlocks-uninstall.exe\" --uninstall", Entry("UninstallString"));
        // Three 1 KB drawings were installed, giving 3.
        Assert.Equal("3", Entry("EstimatedSize"));
    }

    [Fact]
    public void SecondInstallMergesTheListAndRegistersNoLibraryTwice()
    {
        Run(App("first", "Chairs/chair.dwg", "Doors/door.dwg"), "--quiet");
        File.AppendAllLines(List, new[] { ".." });
        Assert.Equal(0, Run(App("second", "Doors/door.dwg", "Lamps/lamp.dwg"), "--quiet"));
        // The first list's order and its ".." line are kept; Doors, in both apps, is not added
        // twice, and only Lamps is appended.
        Assert.Equal(new[] { "Chairs", "Doors", "..", "Lamps" }, File.ReadAllLines(List));
        Assert.Equal("3", Entry("EstimatedSize"));   // the ".." line counts nothing above the root
        foreach (string db in Cats) Assert.Equal(Registered("Chairs", "Doors", "Lamps"), Rows(db));
    }

    [Fact]
    public void ChooserInstallsTheCheckedLibrariesOnly()
    {
        string exe = App("app", "Chairs/chair.dwg", "Doors/door.dwg", "Lamps/lamp.dwg");
        Assert.Equal(66, Run(exe, "", "Escape"));                                       // Cancel: 1602
        // Each space toggles one row, so three toggles leave nothing checked; the second step
        // closes the window that follows.
        Assert.Equal(66, Run(exe, "", "space Down space Down space Return", "Return")); // nothing checked
        Assert.False(Directory.Exists(Root));

        // A single space unchecks only the first row, Chairs.
        Assert.Equal(0, Run(exe, "", "space Return", "Return"));
        Assert.Equal(new[] { "Doors", "Lamps" }, File.ReadAllLines(List));
        Assert.False(Directory.Exists(Path.Combine(Root, "Chairs")));
        foreach (string db in Cats) Assert.Equal(Registered("Doors", "Lamps"), Rows(db));
    }

    [Fact]
    public void QuietUninstallRemovesWhatTheInstallerMade()
    {
        Run(App("app", "Chairs/chair.dwg", "Doors/door.dwg"), "--quiet");
        foreach (string db in Cats)
            Sh("sqlite3", db, "INSERT INTO names (type, livello, filename, archive_type, path, archive) VALUES (0, 1, 'Mine', 2, '/', '/home/Mine');" +
                              "INSERT INTO info VALUES (last_insert_rowid(), 1, 2, '', 1, 0, 'Mine', '')");
        File.AppendAllLines(List, new[] { ".." });

        Assert.Equal(0, Run(Path.Combine(Root, "FreeBlocks-uninstall.exe"), "--uninstall --quiet"));
        Assert.True(Directory.Exists(Path.Combine(work, "app")));   // the ".." line deletes nothing above the root
        foreach (string db in Cats) Assert.Equal("Mine|1|2|/|/home/Mine|2|Mine", Rows(db));
        Assert.False(Directory.Exists(Path.Combine(Root, "Chairs")) || Directory.Exists(Path.Combine(Root, "Doors")));
        Assert.False(File.Exists(List));
        Assert.False(Directory.Exists(Key));
        // The uninstaller and the root go a few seconds later, through cmd.exe.
        for (int i = 0; i < 50 && Directory.Exists(Root); i++) Thread.Sleep(200);
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void UninstallAsksFirst()
    {
        Run(App("app", "Chairs/chair.dwg"), "--quiet");
        string uninstaller = Path.Combine(Root, "FreeBlocks-uninstall.exe");
        // Tab moves focus to the second button before Return presses it.
        Assert.Equal(66, Run(uninstaller, "--uninstall", "Tab Return"));   // No
        Assert.True(File.Exists(List));
        foreach (string db in Cats) Assert.Equal(Registered("Chairs"), Rows(db));

        Assert.Equal(0, Run(uninstaller, "--uninstall", "Return", "Return")); // Yes, then its message
        Assert.False(File.Exists(List));
        foreach (string db in Cats) Assert.Equal("", Rows(db));
    }

    [Fact]
    public void MissingLibrariesFolderFails()
    {
        // With no drawings no Libraries folder is made, so the installer exits with 1 and creates
        // no root.
        Assert.Equal(1, Run(App("app"), "--quiet"));
        Assert.False(Directory.Exists(Root));
    }

    // A copy of the exe in a folder of its own, beside a Libraries folder of 1 KB drawings.
    private string App(string name, params string[] drawings)
    {
        // Each name gets its own folder, so two apps in one test do not share a Libraries folder.
        string exe = Path.Combine(work, name, "FreeBlocks.exe");
        foreach (string d in drawings.Select(d => Path.Combine(work, name, "Libraries", d)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(d));
            // Zero-filled 1 KB files, which is what makes EstimatedSize equal the count of
            // distinct drawings.
            File.WriteAllBytes(d, new byte[1024]);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.Copy(Path.Combine(Repo, "src/bin/Debug/net48/FreeBlocks.exe"), exe);
        return exe;
    }

    // Runs the exe; each step is the keys for one window, which they close.
    private int Run(string exe, string args, params string[] steps)
    {
        ProcessStartInfo psi = Info("mono");
        psi.Arguments = "\"" + exe + "\" " + args;
        // The app's output is never read here, and leaving it unredirected keeps a full pipe from
        // stalling it.
        psi.RedirectStandardOutput = false;
        using (Process p = Process.Start(psi))
        {
            foreach (string keys in steps)
            {
                // Waits up to 30 seconds for a window; with none, the search prints nothing and
                // the split yields [""].
                string w = Windows("--sync")[0];
                Assert.NotEqual("", w);
                Sh("xdotool", new[] { "windowfocus", "--sync", w, "key" }.Concat(keys.Split(' ')).ToArray());
                // Polls up to 150 × 200 ms, 30 seconds, for that window to close before sending
                // the next step.
                for (int i = 0; i < 150 && Windows().Contains(w); i++) Thread.Sleep(200);
            }
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }
    }

    // The visible windows of the program; --sync waits until there is one.
    private string[] Windows(params string[] sync)
    {
        // The name is anchored at both ends so only windows titled exactly Title match, and
        // timeout caps the search at 30 seconds.
        string[] search = new[] { "30", "xdotool", "search" }.Concat(sync).Concat(new[] { "--onlyvisible", "--name", "^" + Title + "$" }).ToArray();
        return Sh("timeout", search).Split('\n');
    }

    private static string Registered(params string[] packs)
    {
        // Each library yields two rows, info types 2 then 10, joined with "|" as sqlite3 prints
        // them. Registered("Chairs") gives the Chairs row with type 2 and then the same row with
        // type 10.
        return string.Join("\n", packs.SelectMany(p => new[] { 2, 10 }.Select(t => p + "|1|2|/|progeCAD USA Libraries/" + p + "|" + t + "|" + p)));
    }

    private string Rows(string db)
    {
        // Ordered by id and then type, so the rows come out in the same order Registered builds
        // them.
        return Sh("sqlite3", db, "SELECT n.filename, n.livello, n.archive_type, n.path, n.archive, i.type, i.label " +
                                 "FROM names n JOIN info i ON i.id = n.id ORDER BY n.id, i.type");
    }

    private string Entry(string name)
    {
        // Single throws if the value is missing or appears twice.
        return XDocument.Load(Path.Combine(Key, "values.xml")).Root.Elements().Single(e => (string)e.Attribute("name") == name).Value;
    }

    private ProcessStartInfo Info(string file)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file) { WorkingDirectory = work, RedirectStandardOutput = true };
        psi.Environment["HOME"] = work;
        // Programs in the stubs folder are found before any of the same name on the system.
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + psi.Environment["PATH"];
        return psi;
    }

    private string Sh(string file, params string[] args)
    {
        ProcessStartInfo psi = Info(file);
        foreach (string a in args) psi.ArgumentList.Add(a);
        using (Process p = Process.Start(psi))
        {
            // Reads all output before waiting so a full pipe cannot block the child; Trim drops
            // sqlite3's final newline.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }
    }
}
