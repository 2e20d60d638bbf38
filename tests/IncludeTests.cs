/*
 * End-to-end xUnit tests for the include tool. Each test uses Folder to write sources into a new
 * temp directory, then Run to start include.dll as a separate dotnet process with an input folder,
 * filter, output file and optional -r. It then checks either the generated out.h, read through
 * Output, or the text the tool printed to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConsoleApplication2.Tests
{
    public class IncludeTests
    {
        // Writes the given files (name, text, name, text, ...) into a fresh folder.
        static string Folder(params string[] files)
        {
            // A new GUID per call gives every test its own directory, so tests never read each
            // other's out.h.
            string dir = Path.Combine(Path.GetTempPath(), "include-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Arguments are taken as name/text pairs, so i advances by two and files[i + 1] is the
            // content for files[i].
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            return dir;
        }

        // Runs the built include.dll in its own process, working directory at dir, with standard
        // input redirected and closed, and returns what it printed.
        static string Run(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // The tool is expected beside the test assembly, and each arg follows it as a separate
            // argument without shell quoting.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "include.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Closing input means a prompt waiting for ENTER reads end of input instead of
                // blocking forever; ExistingOutputStaysWithoutEnter depends on this.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall
                // the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string[] Output(string dir)
        {
            return File.ReadAllLines(Path.Combine(dir, "out.h"));
        }

        [Fact]
        public void FlattenListsHeadersInDependencyOrderOnce()
        {
            string dir = Folder(
                "main.cpp", "    #include \"a.h\"\n#include \"b.h\"\nint main() { return 0; }\n",
                "a.h", "#include <stdio.h>\n#include \"b.h\"\n",
                "b.h", "int b;\n");
            Run(dir, ".", "*.cpp", "out.h");
            // Expected order: the angle-bracket include is kept only as a comment, b.h comes
            // before a.h because a.h includes it, and b.h appears once although two files include
            // it.
            Assert.Equal(new[] {
                "// #include <stdio.h>",
                "#include \"b.h\"",
                "#include \"a.h\"",
                "",
                "#include \"./main.cpp\"",
            }, Output(dir));
        }

        [Fact]
        public void CircularIncludeIsReportedAsChain()
        {
            string dir = Folder(
                "main.cpp", "#include \"a.h\"\n",
                "a.h", "#include \"b.h\"\n",
                "b.h", "#include \"a.h\"\n#include <string.h>\n");
            Run(dir, ".", "*.cpp", "out.h");
            // The a.h to b.h to a.h loop still yields a flat list, followed by the include chain,
            // with the repeated file marked by '!'.
            Assert.Equal(new[] {
                "// #include <string.h>",
                "#include \"b.h\"",
                "#include \"a.h\"",
                "",
                "#include \"./main.cpp\"",
                "",
                "// circular reference detected:",
                "//    ./main.cpp",
                "// !   a.h",
                "//      b.h",
                "// !    -> a.h",
            }, Output(dir));
        }

        [Fact]
        public void MissingIncludeIsReportedWithFileAndLine()
        {
            string dir = Folder("main.cpp", "#include <stdio.h>\nint x;\n#include \"nope.h\"\n");
            Run(dir, ".", "*.cpp", "out.h");
            Assert.Equal("// not found! \"nope.h\" (referenced in './main.cpp', line 3)", Output(dir)[^1]);
        }

        [Fact]
        public void ReferencesListTheIncludingFilesOfEachHeader()
        {
            string dir = Folder(
                "main.cpp", "#include \"b.h\"\n#include \"a.h\"\n",
                "a.h", "#include \"b.h\"\n",
                "b.h", "int b;\n");
            Run(dir, ".", "*.cpp", "out.h", "-r");
            string[] lines = Output(dir);
            // With -r the report makes up the final six lines; b.h lists both files that include
            // it.
            Assert.Equal(new[] {
                "",
                "// a.h referenced in:",
                "//    ./main.cpp",
                "// b.h referenced in:",
                "//    ./main.cpp",
                "//    a.h",
            }, lines[^6..]);
        }

        [Fact]
        public void ExistingOutputStaysWithoutEnter()
        {
            string dir = Folder("main.cpp", "int x;\n", "out.h", "old\n");
            string console = Run(dir, ".", "*.cpp", "out.h");
            Assert.Contains("output file 'out.h' exists. press ENTER to overwrite", console);
            Assert.Equal("old\n", File.ReadAllText(Path.Combine(dir, "out.h")));
        }

        [Fact]
        public void ArgumentErrorsPrintUsage()
        {
            string dir = Folder();
            const string usage = "usage: include.exe <input folder> <filter> <output file> [-r]";
            // Three arguments make the tool print only the usage line.
            Assert.Equal(usage, Run(dir, ".", "*.cpp").Trim());
            // A missing input folder prints an error plus usage, and no out.h is created.
            string console = Run(dir, "nothere", "*.cpp", "out.h");
            Assert.Equal("input folder 'nothere' not found.\n" + usage, console.Trim());
            Assert.False(File.Exists(Path.Combine(dir, "out.h")));
        }
    }
}
