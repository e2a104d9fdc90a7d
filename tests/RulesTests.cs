/*
 * Checks the rules below the command line in-process. ScanProject saves and loads projects with
 * page and workspace histories, and rejects damaged archives. AtomicFile.WriteBatch rolls back.
 * PageOrder moves blocks of pages, L picks a supported language, and AppSettings falls back to its
 * backup copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace WelsaTec.Scan.Tests
{
    public class RulesTests
    {
        private readonly string folder = Cli.TempFolder();

        /// <summary>
        /// The bitmap is disposed as soon as the constructor returns, so the test depends on
        /// PageDocument keeping what it needs.
        /// </summary>
        private static PageDocument Page(string name)
        {
            using (var bitmap = TestImages.Page(name, 400, 200)) return new PageDocument(bitmap, name);
        }

        [Fact]
        public void ProjectKeepsPagesAndBothHistoriesAndRefusesADamagedArchive()
        {
            var pages = new List<PageDocument> { Page("A"), Page("B") };
            // Replacing page A's image gives it an edit that can be undone.
            using (var edited = TestImages.Page("edited", 400, 200)) pages[0].Replace(edited);
            var history = new WorkspaceHistory();
            // The checkpoint records the order A, B before the list is reversed.
            history.Checkpoint(pages);
            pages.Reverse();
            string path = Path.Combine(folder, "p.uvscan");
            // The project is saved with the pages as B, A, and with a workspace history that can
            // undo back to A, B.
            ScanProject.Save(path, pages, history);

            var session = ScanProject.LoadSession(path);
            Assert.Equal(new[] { "B", "A" }, session.Pages.Select(x => x.SourceName));
            // Page A is now at index 1. Its edit survived the round trip, and undoing it clears
            // Modified.
            Assert.True(session.Pages[1].Modified);
            Assert.True(session.Pages[1].Undo());
            Assert.False(session.Pages[1].Modified);
            Assert.Equal(new[] { "A", "B" }, session.History.Undo(session.Pages).Select(x => x.SourceName));

            string damaged = Path.Combine(folder, "damaged.uvscan");
            // Copies the project archive but drops every entry whose name ends in "-current.png",
            // producing a damaged project.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Read))
            using (var copy = ZipFile.Open(damaged, ZipArchiveMode.Create))
                foreach (var entry in archive.Entries.Where(x => !x.FullName.EndsWith("-current.png")))
                    using (var from = entry.Open()) using (var to = copy.CreateEntry(entry.FullName).Open()) from.CopyTo(to);
            Assert.Contains("Project payload is missing", Assert.Throws<InvalidDataException>(() => ScanProject.LoadSession(damaged)).Message);
            File.WriteAllText(damaged, "not a zip");
            // A file that is not a ZIP archive at all must also fail to load, with any exception.
            Assert.ThrowsAny<Exception>(() => ScanProject.LoadSession(damaged));
        }

        [Fact]
        public void WriteBatchRollsBackAndKeepsTheOriginals()
        {
            string first = Path.Combine(folder, "1.png"), blocked = Path.Combine(folder, "2.png");
            File.WriteAllText(first, "original");
            // A folder where the second file should go makes its swap fail after the first one.
            Directory.CreateDirectory(blocked);
            // The first item should replace the existing file and the second should land on the
            // folder, which fails.
            var items = new List<AtomicFile.BatchItem> { new AtomicFile.BatchItem(first, new byte[] { 1 }), new AtomicFile.BatchItem(blocked, new byte[] { 2 }) };
            Assert.ThrowsAny<IOException>(() => AtomicFile.WriteBatch(items, CancellationToken.None));
            Assert.Equal("original", File.ReadAllText(first));
            // GetFiles lists files only. Seeing just the first file shows that no temporary files
            // were left behind.
            Assert.Equal(new[] { first }, Directory.GetFiles(folder));
        }

        [Fact]
        public void PageOrderMovesSelectionsAsBlocks()
        {
            var values = new[] { "A", "B", "C", "D" };
            // C and D move up together as one block: A C D B.
            Assert.Equal("ACDB", string.Concat(PageOrder.MoveByOne(values, new[] { "C", "D" }, -1)));
            // D is already last, so moving it down changes nothing.
            Assert.Equal("ABCD", string.Concat(PageOrder.MoveByOne(values, new[] { "D" }, 1)));
            // D is placed before B: A D B C.
            Assert.Equal("ADBC", string.Concat(PageOrder.MoveBefore(values, new[] { "D" }, "B")));
            // Moving a page before itself leaves the order unchanged.
            Assert.Equal("ABCD", string.Concat(PageOrder.MoveBefore(values, new[] { "B" }, "B")));
        }

        [Fact]
        public void InitializeChoosesASupportedLanguage()
        {
            // Select is lazy, so each Initialize call runs during ToArray, immediately before its
            // own read of L.Language.
            var chosen = new[] { "de-AT", "zh-HK", "zh-Hans", "PT-pt", "xx-YY", "fr" }.Select(x => { L.Initialize(x); return L.Language; });
            // Regional variants map to a supported language, case is ignored, and an unknown tag
            // falls back to "en". For example, "PT-pt" becomes "pt-BR" and "xx-YY" becomes "en".
            Assert.Equal(new[] { "de", "zh-TW", "zh-CN", "pt-BR", "en", "fr" }, chosen.ToArray());
            L.Initialize("de");
            Assert.Equal("Profil speichern", L.T("save_profile"));
        }

        [Fact]
        public void SettingsFallBackToTheBackupCopy()
        {
            // The variable is set for the whole test process, and SettingsPath must then lie
            // inside the test folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Assert.StartsWith(folder, AppSettings.SettingsPath);
            new AppSettings { JpegQuality = 90, Language = "fr" }.Save();
            // The second save overwrites the main file. The next steps show that the previous
            // settings (90, "fr") remain as a backup.
            new AppSettings { JpegQuality = 70 }.Save();
            Assert.Equal(70, AppSettings.Load().JpegQuality);
            File.Delete(AppSettings.SettingsPath);
            // With the main file deleted, Load falls back to the backup and returns the first
            // save's quality and language.
            var loaded = AppSettings.Load();
            Assert.Equal(90, loaded.JpegQuality);
            Assert.Equal("fr", loaded.Language);
        }
    }
}
