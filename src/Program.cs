/*
 * Installs the block folders found in a "Libraries" folder beside the executable into a shared
 * documents folder. Each one is registered in every SQLite block catalogue found on the machine,
 * and a per-user Add/Remove Programs entry is added; run with --uninstall, it reverses those
 * steps. Main picks the mode from the arguments. Install and Remove share the installed.lst file
 * in Root as the record of what was copied, and both reach the catalogues through Catalogues and
 * the small Sqlite wrapper. Install leaves a copy of the executable in Root for the registry
 * uninstall command, so Remove must delete that copy from a separate process after it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// Free block libraries for iCADLib.
// Installs blocks to %CommonDocuments%\progeCAD USA Libraries and registers
// them in iCADLib's catalogue.
internal static class Program
{
    private const string Name        = "progeCAD USA Free Block Libraries";
    private const string Key         = "progeCAD USA Free Block Libraries";
    private const string Version     = "1.0.0";
    private const string Uninstaller = "FreeBlocks-uninstall.exe";

    /// <summary>
    /// Recomputed on every read. Each installed library's path is Root joined with its folder name,
    /// so the catalogue rows, the list file and the deletions all agree on it.
    /// </summary>
    private static string Root
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                "progeCAD USA Libraries");
        }
    }

    /// <summary>
    /// Returns 0 on success, 1 on any exception, and 1602 whenever the user declines, cancels or
    /// picks nothing; with --quiet no dialog is shown and every library is installed.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        // Flags are matched as whole arguments, so their order does not matter and any other
        // arguments are ignored.
        bool quiet     = args.Contains("--quiet");
        bool uninstall = args.Contains("--uninstall");
        try
        {
            if (uninstall)
            {
                if (!quiet)
                {
                    DialogResult r = MessageBox.Show(
                        "Remove the " + Name + " from this computer?\n\n" +
                        "The libraries are also removed from iCADLib. Your drawings are not touched.",
                        Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) return 1602;
                }

                Remove();

                if (!quiet)
                    MessageBox.Show("The block libraries have been removed.",
                        Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // A missing Libraries folder makes GetDirectories throw, which lands in the catch
            // below and reports a failed install.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Libraries");
            List<string> packs = Directory.GetDirectories(src)
                .Select(Path.GetFileName).OrderBy(s => s).ToList();

            // Choose returns null for Cancel and an empty list when every box is unchecked; the
            // two cases are told apart below.
            List<string> chosen = quiet ? packs : Choose(src, packs);
            if (chosen == null) return 1602;                 // cancelled
            if (chosen.Count == 0)
                return Say("No libraries were chosen, so nothing was installed.",
                           MessageBoxIcon.Information, 1602, quiet);

            // The result counts catalogues written to, not libraries, so zero means the files were
            // copied but no catalogue was found.
            int added = Install(src, chosen);

            if (quiet) return 0;

            string where = "The blocks are in:\n" + Root;
            string msg = added > 0
                ? "Installed " + chosen.Count + (chosen.Count == 1 ? " library" : " libraries") +
                  ".\n\nIn progeCAD open iCADLib (type ICADLIB, or Add-on > Library > iCADLib - Block Manager), " +
                  "expand \"User folders\" and click a library. When iCADLib asks \"Load files in folder?\", click Yes.\n\n" + where
                : "Installed " + chosen.Count + (chosen.Count == 1 ? " library" : " libraries") +
                  ", but progeCAD's iCADLib was not found on this computer.\n\n" +
                  "After you install progeCAD, run this installer again, or add the folders " +
                  "yourself in iCADLib with the Select folder button.\n\n" + where;
            MessageBox.Show(msg, Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            // Say still returns the code when quiet, so scripted runs get 1 without a dialog.
            return Say("The block libraries could not be " + (uninstall ? "removed" : "installed") + ":\n\n" + ex.Message,
                       MessageBoxIcon.Error, 1, quiet);
        }
    }

    // ---------- Chooser dialog ------------------------------------------
    private static List<string> Choose(string src, List<string> packs)
    {
        // Builds the dialog in code. Every pack starts checked, and the list keeps the same order
        // as packs so checked positions map straight back to folder names.
        Form f = new Form();
        f.Text = Name;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ClientSize = new Size(520, 360);
        f.Font = new Font("Segoe UI", 9F);
        f.BackColor = Color.White;
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label { Text = "Choose the libraries to install",
            Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(18, 14), Size = new Size(480, 26) };
        Label sub = new Label { Text = "Each library appears in progeCAD's iCADLib under \"User folders\".",
            Location = new Point(20, 42), Size = new Size(480, 20), ForeColor = Color.FromArgb(80, 80, 80) };
        f.Controls.Add(title); f.Controls.Add(sub);

        CheckedListBox list = new CheckedListBox
        { Location = new Point(20, 70), Size = new Size(480, 220), CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle };
        foreach (string p in packs)
        {
            // The count in parentheses includes .dwg files in subfolders, so a pack folder named
            // "Doors" holding 12 drawings shows as "Doors  (12)".
            int n = Directory.GetFiles(Path.Combine(src, p), "*.dwg", SearchOption.AllDirectories).Length;
            list.Items.Add(p + "  (" + n + ")", true);
        }
        f.Controls.Add(list);

        Panel bar = new Panel { Location = new Point(0, 306), Size = new Size(520, 54),
                                BackColor = Color.FromArgb(243, 243, 243) };
        Button ok = new Button { Text = "Install", DialogResult = DialogResult.OK, Location = new Point(320, 13), Size = new Size(88, 28) };
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(416, 13), Size = new Size(88, 28) };
        bar.Controls.Add(ok); bar.Controls.Add(cancel);
        f.Controls.Add(bar);
        f.AcceptButton = ok; f.CancelButton = cancel;

        if (f.ShowDialog() != DialogResult.OK) return null;
        // Returns folder names, not the display text, by indexing packs with the checked
        // positions.
        return list.CheckedIndices.Cast<int>().Select(i => packs[i]).ToList();
    }

    // ---------- Install -------------------------------------------------
    private static int Install(string src, List<string> chosen)
    {
        // Created first because every later step writes into Root; an existing folder is left as
        // it is.
        Directory.CreateDirectory(Root);

        // 1) Copy the blocks.
        List<string> installed = ReadList();
        foreach (string p in chosen)
        {
            string dest = Path.Combine(Root, p);
            CopyTree(Path.Combine(src, p), dest);
            if (!installed.Contains(p)) installed.Add(p);
        }
        // The list is the union of earlier installs and this one, so a later uninstall removes
        // libraries from both runs; it is written before any catalogue is touched.
        File.WriteAllLines(Path.Combine(Root, "installed.lst"), installed);

        // Keep a copy as the uninstaller, so removal still works if this installer is moved away.
        File.Copy(Application.ExecutablePath,
                  Path.Combine(Root, Uninstaller), true);

        // 2) Register each library with every iCADLib catalogue this machine has.
        int cats = 0;
        // Each catalogue gets its own connection and transaction, so an exception stops the loop
        // and leaves catalogues handled earlier committed.
        foreach (string db in Catalogues())
        {
            using (var s = new Sqlite(db))
            {
                // IMMEDIATE takes the write lock before the existence check, so the check and the
                // inserts below see one consistent catalogue. If anything throws before COMMIT,
                // disposing the connection closes it and SQLite discards the open transaction.
                s.Exec("BEGIN IMMEDIATE");
                foreach (string p in chosen)
                {
                    string dir = Path.Combine(Root, p);

                    // A library that is already registered is left alone.
                    if (s.Scalar("SELECT count(*) FROM names WHERE archive_type = 2 AND livello = 1 AND archive = " + Q(dir)) > 0)
                        continue;

                    // Q quotes both values, so a folder name containing an apostrophe stays one
                    // string literal.
                    s.Exec("INSERT INTO names (type, livello, filename, archive_type, path, archive) " +
                           "VALUES (0, 1, " + Q(p) + ", 2, '/', " + Q(dir) + ")");
                    long id = s.LastId();
                    // LastId must be read right after the names insert, before any other insert on
                    // this connection changes it; the same id then keys both info rows.
                    foreach (int type in new int[] { 2, 10 })
                        s.Exec("INSERT INTO info VALUES (" + id + ", 1, " + type + ", '', 1, 0, " + Q(p) + ", '')");
                }
                s.Exec("COMMIT");
            }
            cats++;
        }

        // 3) Add/Remove Programs entry.
        long bytes = installed.Sum(p => InRoot(p) && Directory.Exists(Path.Combine(Root, p))
            ? new DirectoryInfo(Path.Combine(Root, p)).GetFiles("*", SearchOption.AllDirectories).Sum(x => x.Length)
            : 0L);
        // Written under the current user's hive, so the entry appears only for the user who ran
        // the install.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key))
        {
            string unin = Path.Combine(Root, Uninstaller);
            k.SetValue("DisplayName", Name);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "progeCAD USA");
            k.SetValue("DisplayIcon", unin + ",0");
            k.SetValue("InstallLocation", Root);
            k.SetValue("UninstallString", "\"" + unin + "\" --uninstall");
            k.SetValue("QuietUninstallString", "\"" + unin + "\" --uninstall --quiet");
            k.SetValue("URLInfoAbout", "https://freeblocks.example/free-cad-tools#blocks");
            // Sizes are stored in kilobytes: 3,000,000 bytes across the listed folders becomes
            // 2929.
            k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        return cats;
    }

    // ---------- Uninstall ----------------------------------------------
    private static void Remove()
    {
        // Only libraries named in the list are removed; with no list file the catalogues and
        // folders are left as they are.
        List<string> installed = ReadList();

        foreach (string db in Catalogues())
        {
            using (var s = new Sqlite(db))
            {
                s.Exec("BEGIN IMMEDIATE");
                foreach (string p in installed)
                {
                    string dir = Q(Path.Combine(Root, p));
                    // info rows go first because their ids are found through names; deleting names
                    // first would leave nothing to match.
                    s.Exec("DELETE FROM info WHERE id IN (SELECT id FROM names WHERE archive_type = 2 AND archive = " + dir + ")");
                    s.Exec("DELETE FROM names WHERE archive_type = 2 AND archive = " + dir);
                }
                s.Exec("COMMIT");
            }
        }

        foreach (string p in installed)
        {
            string t = Path.Combine(Root, p);
            // Lines come from a file, so only plain, non-empty folder names directly in Root are
            // deleted; a separator, a drive colon or a name such as ".." could reach outside Root.
            // A folder that can't be deleted fails the uninstall before the list and entry go.
            if (p.Length > 0 && p.IndexOfAny(new char[] { '\\', '/', ':' }) < 0 && InRoot(p) && Directory.Exists(t))
                Directory.Delete(t, true);
        }
        // Both steps ignore failures, so a missing list or registry entry does not fail an
        // uninstall whose folders are already gone.
        try { File.Delete(Path.Combine(Root, "installed.lst")); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key, false); } catch { }

        // The uninstaller is running out of the folder we delete, so go after it.
        string cmd = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + Path.Combine(Root, Uninstaller) + "\" & rmdir \"" + Root + "\"";
        // ping waits about two seconds for this process to exit before del runs, and rmdir without
        // /s removes Root only if nothing else is left in it. Process.Start returns at once, so
        // Remove and Main finish while cmd is still waiting.
        var psi = new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
        Process.Start(psi);
    }

    // ---------- iCADLib catalogues -------------------------------------
    private static IEnumerable<string> Catalogues()
    {
        // Catalogues are looked for exactly three folder levels below PSOFT in the common
        // application data folder; copies at any other depth are not found.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PSOFT");
        if (!Directory.Exists(root)) yield break;

        foreach (string site in SafeDirs(root))
            foreach (string user in SafeDirs(site))
                foreach (string prog in SafeDirs(user))
                {
                    string db = Path.Combine(prog, "Library", "iCADLib.db");
                    // Zero-length files are skipped, as they hold no tables to insert into.
                    // Because results are yielded lazily, each folder is walked only when the
                    // caller's loop reaches it.
                    if (File.Exists(db) && new FileInfo(db).Length > 0) yield return db;
                }
    }

    /// <summary>
    /// Folders that can't be listed, for example for lack of access, count as empty, so one locked
    /// branch does not stop the search.
    /// </summary>
    private static string[] SafeDirs(string d) { try { return Directory.GetDirectories(d); } catch { return new string[0]; } }

    // ---------- Files ---------------------------------------------------
    private static List<string> ReadList()
    {
        string l = Path.Combine(Root, "installed.lst");
        // Lines are trimmed and blank lines dropped; duplicates are kept, so a repeated line is
        // simply processed twice.
        return File.Exists(l) ? File.ReadAllLines(l).Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
                              : new List<string>();
    }
    // True when list line p names a folder directly in Root; "." and ".." resolve to Root or above it.
    private static bool InRoot(string p)
    {
        // Compares the parent of the resolved path with Root. "Doors" gives Root and passes; "."
        // resolves to Root itself, whose parent lies above it, and ".." resolves to Root's parent,
        // so both fail.
        return Path.GetDirectoryName(Path.GetFullPath(Path.Combine(Root, p))) == Path.GetFullPath(Root);
    }
    private static void CopyTree(string from, string to)
    {
        // Existing files in the target are overwritten, and files there that the source lacks stay
        // in place.
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from))
            CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }
    /// <summary>
    /// Doubles each single quote and wraps the text, so Kid's Room becomes 'Kid''s Room'.
    /// </summary>
    private static string Q(string s) { return "'" + s.Replace("'", "''") + "'"; }

    private static int Say(string text, MessageBoxIcon icon, int code, bool quiet)
    {
        if (!quiet) MessageBox.Show(text, Name, MessageBoxButtons.OK, icon);
        return code;
    }
}

// Minimal sqlite3 access through winsqlite3.dll, which ships with Windows,
// so there is nothing to bundle.
internal sealed class Sqlite : IDisposable
{
    /// <summary>
    /// The two sqlite3_step results the wrapper accepts: a row is ready, or the statement ran to
    /// completion.
    /// </summary>
    private const int ROW = 100, DONE = 101;
    private IntPtr db;
    private readonly string file;

    /// <summary>
    /// The wide-character entry points let .NET strings pass as UTF-16 with no conversion.
    /// </summary>
    [DllImport("winsqlite3.dll", CharSet = CharSet.Unicode, EntryPoint = "sqlite3_open16")]          private static extern int open(string f, out IntPtr db);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_close")]                                      private static extern int close(IntPtr db);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_busy_timeout")]                               private static extern int busy(IntPtr db, int ms);
    [DllImport("winsqlite3.dll", CharSet = CharSet.Unicode, EntryPoint = "sqlite3_prepare16_v2")]    private static extern int prep(IntPtr db, string sql, int nbytes, out IntPtr stmt, IntPtr tail);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_step")]                                       private static extern int step(IntPtr stmt);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_column_int64")]                               private static extern long colInt(IntPtr stmt, int col);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_finalize")]                                   private static extern int fin(IntPtr stmt);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_last_insert_rowid")]                          private static extern long lastId(IntPtr db);
    [DllImport("winsqlite3.dll", EntryPoint = "sqlite3_errmsg16")]                                   private static extern IntPtr errmsg(IntPtr db);

    public Sqlite(string path)
    {
        file = path;
        // A nonzero result code means the open failed; the message is read from the handle that
        // sqlite3_open16 set.
        if (open(path, out db) != 0) throw new Exception("cannot open " + path + ": " + Err());
        busy(db, 8000);                // iCADLib keeps the catalogue open while you work
    }

    /// <summary>
    /// Returns an empty string when there is no handle, since errmsg needs a connection.
    /// </summary>
    private string Err() { return db == IntPtr.Zero ? "" : Marshal.PtrToStringUni(errmsg(db)); }

    /// <summary>
    /// Prepares, steps once and finalizes. Only the first statement in sql is compiled, and for a
    /// query only the first column of the first row is read, as a 64-bit integer.
    /// </summary>
    private long Run(string sql, bool wantScalar)
    {
        IntPtr st;
        // A length of -1 tells SQLite to read up to the string's terminator.
        if (prep(db, sql, -1, out st, IntPtr.Zero) != 0) throw new Exception(file + ": " + Err());
        try
        {
            int rc = step(st);
            // A query that returns no rows yields 0, the same as a count of zero.
            if (rc == ROW) return wantScalar ? colInt(st, 0) : 0;
            if (rc != DONE) throw new Exception(file + ": " + Err());
            return 0;
        }
        finally { fin(st); }
    }

    public void   Exec(string sql)   { Run(sql, false); }
    public long   Scalar(string sql) { return Run(sql, true); }
    public long   LastId()           { return lastId(db); }

    /// <summary>
    /// Zeroing the handle makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { if (db != IntPtr.Zero) { close(db); db = IntPtr.Zero; } }
}
