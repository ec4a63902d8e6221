/*
 * Tests diffcp by calling its non-public static Main through reflection on fresh temp directory
 * trees, then checking the returned exit code and which files appear in the output folder. The
 * helpers create a unique directory and write text files at relative paths. One test compares an
 * old and a new tree; the other checks the exit codes for bad arguments, missing inputs and a
 * repeated run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace diffcp.Tests
{
    public class ProgramTests
    {
        static int Run(params string[] args)
        {
            // Main is looked up by assembly and type name; its int return value is treated as the
            // process exit code.
            MethodInfo main = Assembly.Load("diffcp").GetType("diffcp.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        static void Write(string sRoot, string sRel, string sText)
        {
            string sPath = Path.Combine(sRoot, sRel);
            // Creating the parent folders first lets relative names such as "b/c/added.txt" be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
        }

        static string TempDir()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each test works in its
            // own tree.
            string sDir = Path.Combine(Path.GetTempPath(), "diffcp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        [Fact]
        public void CopiesOnlyNewAndChangedFiles()
        {
            string sRoot = TempDir();
            string sOld = Path.Combine(sRoot, "old"), sNew = Path.Combine(sRoot, "new"), sOut = Path.Combine(sRoot, "out");
            Write(sOld, "same.txt", "same");
            Write(sNew, "same.txt", "same");
            Write(sOld, "a/sized.txt", "abc");
            Write(sNew, "a/sized.txt", "abd");
            Write(sOld, "grown.txt", "ab");
            Write(sNew, "grown.txt", "abc");
            Write(sNew, "b/c/added.txt", "new");
            Write(sOld, "gone.txt", "old");
            // This file name repeats the new tree's own path without its leading separator, so it
            // sits deep inside that tree.
            string sNested = sNew.TrimStart(Path.DirectorySeparatorChar) + ".txt";
            Write(sNew, sNested, "nested");

            // Expected copies: sized.txt (same length, different bytes), grown.txt, added.txt and
            // the nested file. same.txt is unchanged and gone.txt exists only in old, so neither
            // is copied.
            Assert.Equal(0, Run(sOld, sNew, sOut));

            // Paths use '/' and ordinal sorting so the comparison does not depend on the platform.
            string[] sCopied = Directory.GetFiles(sOut, "*", SearchOption.AllDirectories)
                .Select(s => Path.GetRelativePath(sOut, s).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "a/sized.txt", "b/c/added.txt", "grown.txt", sNested }.OrderBy(s => s, StringComparer.Ordinal), sCopied);
            Assert.Equal("abd", File.ReadAllText(Path.Combine(sOut, "a", "sized.txt")));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(sOut, "grown.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(sOut, "b", "c", "added.txt")));
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void ErrorPathsGiveTheirExitCodes()
        {
            string sRoot = TempDir();
            string sOld = Path.Combine(sRoot, "old"), sNew = Path.Combine(sRoot, "new"), sOut = Path.Combine(sRoot, "out");
            Write(sOld, "x.txt", "x");
            Write(sNew, "x.txt", "y");

            Assert.Equal(1, Run(sOld, sNew));
            Assert.Equal(2, Run(Path.Combine(sRoot, "none"), sNew, sOut));
            Assert.Equal(2, Run(sOld, Path.Combine(sRoot, "none"), sOut));
            Assert.Equal(0, Run(sOld, sNew, sOut));
            // The same call that returned 0 now returns 3, because out was created by that run.
            Assert.Equal(3, Run(sOld, sNew, sOut));
            Directory.Delete(sRoot, true);
        }
    }
}
