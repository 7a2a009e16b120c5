/*
 * Exercises the converter's console entry point from end to end. Each test builds input files in
 * its own temporary directory, then calls Program.Main or Program.ProcessReport while Run captures
 * console output. It then checks the files on disk, the captured text and the shared log file. The
 * copy test feeds an XML report in which each file element pairs a local path (lf) with an
 * archive-relative path (pf), while the md5 test feeds semicolon-separated lines. The theory feeds
 * bad argument lists and proves that nothing on disk changes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Welletec.Pilot.Converter.FilesCopy.Tests
{
    // Every test here swaps Console.Out, so they share one collection and never run in parallel.
    [Collection("Console")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own fresh directory
        /// and never sees another test's files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // Deletes recursively because tests create nested archive folders and rewrite reports
            // inside this directory.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Returns whatever the action wrote to Console.Out. The finally block restores the
        /// previous writer even when the action throws, so a failing test cannot leave later tests
        /// writing into this StringWriter.
        /// </summary>
        private static string Run(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string Write(string name, string text)
        {
            // Returns the full path so that tests can embed it in report contents and assertions.
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        // The log file that log4net.config names, beside the program; log4net keeps it open.
        private static string ReadLog()
        {
            // FileShare.ReadWrite is needed because the file is still open for writing, and
            // opening it without that share mode fails. The log keeps entries from earlier tests,
            // so callers only check that a line is contained in it.
            using (var stream = new FileStream(Path.Combine(AppContext.BaseDirectory, "Converter.FilesCopy.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            // No arguments, "?" and "help" must each print the same usage line.
            foreach (var args in new[] { new string[0], new[] { "?" }, new[] { "help" } })
            {
                Assert.Contains("Использование: Converter.FileCopy md5 <report filename>", Run(() => Program.Main(args)));
            }
        }

        [Fact]
        public void CopyCopiesEveryFileAndReportsAMissingSource()
        {
            var a = Write("a.txt", "aaa");
            var b = Write("b.txt", "bbb");
            var missing = Path.Combine(_dir, "missing.txt");
            // archive/x/a.txt already holds "old", so the first entry checks that an existing
            // target is overwritten. y/z does not exist yet, so the second entry checks that
            // missing folders are created.
            var archive = Directory.CreateDirectory(Path.Combine(_dir, "archive")).FullName;
            Directory.CreateDirectory(Path.Combine(archive, "x"));
            File.WriteAllText(Path.Combine(archive, "x", "a.txt"), "old");
            // One line with no whitespace between elements: each <file> follows another directly.
            var report = Write("report.xml",
                $"<report><file lf=\"{a}\" pf=\"x/a.txt\"/><file lf=\"{b}\" pf=\"y/z/b.txt\"/>" +
                $"<file lf=\"{missing}\" pf=\"m.txt\"/><file lf=\"{a}\" pf=\"a2.txt\"/></report>");

            var output = Run(() => Program.ProcessReport(report, archive));

            Assert.Equal("aaa", File.ReadAllText(Path.Combine(archive, "x", "a.txt")));
            Assert.Equal("bbb", File.ReadAllText(Path.Combine(archive, "y", "z", "b.txt")));
            // a.txt is listed twice, so one source may be copied to several targets.
            Assert.Equal("aaa", File.ReadAllText(Path.Combine(archive, "a2.txt")));
            Assert.False(File.Exists(Path.Combine(archive, "m.txt")));
            // The missing source must not stop the later entries. It is named on the console and
            // its element is logged at DEBUG.
            Assert.Contains(missing, output);
            var log = ReadLog();
            Assert.Contains($"INFO  Copy {b} to {Path.Combine(archive, "y/z/b.txt")}", log);
            Assert.Contains($"DEBUG <file lf=\"{missing}\"", log);
        }

        [Fact]
        public void Md5AppendsHashesAndLeavesOutMissingFiles()
        {
            var a = Write("a.txt", "abc");
            var missing = Path.Combine(_dir, "missing.txt");
            var report = Write("report.txt", $"1;{a}\n2;{missing}\n");

            var output = Run(() => Program.Main(new[] { "md5", report }));

            // Only the line for the existing file survives, with the hex digest of "abc" appended
            // after a further semicolon. The line for the missing file is dropped.
            Assert.Equal(new[] { $"1;{a};900150983cd24fb0d6963f7d28e17f72" }, File.ReadAllLines(report));
            Assert.Contains($"Файл {missing} не найден", output);
            Assert.Contains($"ERROR Файл {missing} не найден", ReadLog());
        }

        [Theory]
        [InlineData("Синтаксическая ошибка.", "report.xml", "archive", "extra")]
        [InlineData("Синтаксическая ошибка.", "md5")]
        [InlineData("Файл отчета не найден.", "missing.xml", "archive")]
        [InlineData("Файл отчета не найден.", "md5", "missing.txt")]
        [InlineData("Директория файлового архива не найдена.", "report.xml", "missing")]
        public void ArgumentErrorsPrintTheirMessageAndTouchNoFile(string message, params string[] args)
        {
            var a = Write("a.txt", "aaa");
            Write("report.xml", $"<report><file lf=\"{a}\" pf=\"a.txt\"/></report>");
            Directory.CreateDirectory(Path.Combine(_dir, "archive"));
            // Snapshot of every path under the directory, compared afterwards to prove that the
            // error path neither created nor removed anything.
            var before = Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories);

            // Every argument except the literal md5 becomes a path under the test directory, so
            // "missing" names paths that were never created.
            var output = Run(() => Program.Main(args.Select(arg => arg == "md5" ? arg : Path.Combine(_dir, arg)).ToArray()));

            // The message must be the very first thing printed.
            Assert.StartsWith(message, output);
            Assert.Equal(before, Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories));
        }
    }
}
