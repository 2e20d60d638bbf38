/*
 * Builds one combined include file from the files in a folder that match a filter, following
 * quoted #include lines recursively and writing every header it finds in dependency order. Main
 * reads the arguments, asks before replacing an existing output file, then calls ProcessFile once
 * per matched file. ProcessFile and Main share static lists: the output lines, the headers already
 * expanded, a stack of files being read, and report lines for circular, missing and (with -r)
 * referencing includes. The output is written in sections: the gathered includes, then one
 * #include line per matched file, then the circular, missing and reference sections when they have
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ConsoleApplication2
{
    /// <summary>
    /// Pairs a quoted header name with the name of a file that includes it; with -r, each distinct
    /// pair is stored once.
    /// </summary>
    class DoubleString
    {
        public string Include;
        public string Reference;
    }
    class Program
    {
        static void Main(string[] args)
        {

            // Fewer than three arguments prints usage and stops; a fourth argument only counts if
            // it is "-r", in any case, and further arguments are ignored.
            if (args.Count() < 3)
            {
                Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r]");
                return;
            }

            InputFolderName = args[0];
            FileFilter = args[1];
            OutputFileName = args[2];

            if (args.Count() > 3)
            {
                if (args[3].ToLower() == "-r") DoReferences = true;
            }

            if (!Directory.Exists(InputFolderName))
            {
                Console.WriteLine(String.Format("input folder '{0}' not found.", InputFolderName));
                Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r]");
                return;
            }

            // Any failure here other than the delete, which has its own handler, is reported as an
            // invalid output file name.
            try
            {
                if (File.Exists(OutputFileName))
                {
                    Console.WriteLine("output file '" + OutputFileName + "' exists. press ENTER to overwrite");
                    // Any key other than Enter leaves the existing file untouched and ends the
                    // run.
                    if (Console.ReadKey().Key != ConsoleKey.Enter)
                    {
                        return;
                    }
                    try
                    {
                        File.Delete(OutputFileName);
                    }
                    catch
                    {
                        Console.WriteLine("output file '" + OutputFileName + "' is in use.");
                        return;
                    }
                }
            }
            catch
            {
                Console.WriteLine("invalid output file '" + OutputFileName + "'.");
                return;
            }

            // Only the top level of the folder is searched, since EnumerateFiles is called without
            // a search option.
            foreach (string filename in Directory.EnumerateFiles(InputFolderName, FileFilter))
            {
                // Keeps the part after the last backslash, or the whole path when there is none.
                string fname = filename.Substring(filename.LastIndexOf("\\") + 1);
                Files.Add("#include \"" + fname + "\"");
                // The stack of open files is reset so each matched file starts its own chain for
                // cycle detection.
                Recursion.Clear();
                foreach (string include in ProcessFile(filename))
                {
                    // Lines already in the output are dropped, so repeated system includes appear
                    // once.
                    if (!IncludeLines.Contains(include))
                    {
                        Console.WriteLine("   " + include);
                        IncludeLines.Add(include);
                    }
                }
            }

            IncludeLines.Add("");
            IncludeLines.AddRange(Files);

            // Sections are separated by one empty line, and an empty section adds nothing.
            if (Circular.Count() > 0)
            {
                IncludeLines.Add("");
                IncludeLines.AddRange(Circular);
            }

            if (Missing.Count() > 0)
            {
                IncludeLines.Add("");
                IncludeLines.AddRange(Missing);
            }

            if (DoReferences)
            {
                IncludeLines.Add("");
                // Header names are sorted so the reference listing is alphabetical; files are
                // listed under each header in the order they were recorded.
                Includes.Sort();
                foreach (string include in Includes)
                {
                    IncludeLines.Add("// " + include + " referenced in:");
                    foreach (DoubleString references in References.Where(s => s.Include == include))
                    {
                        IncludeLines.Add("//    " + references.Reference);
                    }
                }
            }

            Console.Write("Writing: " + OutputFileName);
            try
            {
                File.WriteAllLines(OutputFileName, IncludeLines);
                Console.WriteLine(" (" + IncludeLines.Count + " lines)");
            }
            catch
            {
                Console.WriteLine(" ... failed!");
            }
        }
        /// <summary>
        /// Set only by a fourth argument of -r.
        /// </summary>
        static bool DoReferences = false;
        /// <summary>
        /// Every quoted header found on disk and expanded; shared across the whole run, so a header
        /// is expanded only the first time it is reached.
        /// </summary>
        static List<string> Includes = new List<string>();
        /// <summary>
        /// The lines of the output file, in the order they will be written.
        /// </summary>
        static List<string> IncludeLines = new List<string>();
        static List<string> Missing = new List<string>();
        static List<string> Files = new List<string>();
        static List<DoubleString> References = new List<DoubleString>();
        static string InputFolderName;
        static string FileFilter;
        static string OutputFileName;
        /// <summary>
        /// Names of the files currently being read, innermost last; used to detect cycles.
        /// </summary>
        static List<string> Recursion = new List<string>();
        static List<string> Circular = new List<string>();
        /// <summary>
        /// File names whose later ProcessFile calls return an empty list.
        /// </summary>
        static List<string> Ban = new List<string>();
        /// <summary>
        /// Returns the output lines for one file: commented-out system includes and the expanded
        /// lines of quoted headers, followed by the file itself unless it is a .cpp file.
        /// </summary>
        static List<string> ProcessFile(string filename)
        {
            string fname = filename.Substring(filename.LastIndexOf("\\") + 1);
            // The ban check comes before the push, so an early return leaves the stack unchanged.
            if (Ban.Contains(fname)) return new List<string>();
            Recursion.Add(fname);
            Console.Write("processing: " + fname + " (");
            string[] lines = File.ReadAllLines(filename);
            Console.WriteLine(lines.Count() + " lines)...");

            List<string> retlines = new List<string>();

            for (int line = 0; line < lines.Count(); line++)
            {
                string cline = lines[line];

                if (cline.Contains("#include"))
                {
                    // Takes the text after "#include" with leading spaces and tabs removed; the
                    // line only needs to contain "#include" somewhere.
                    string include = cline.Substring(cline.IndexOf("#include") + "#include".Length).TrimStart(new char[] { ' ', '\t' });
                    // Text after the closing quote, such as a trailing comment, is ignored.
                    if (include.StartsWith("\"") && include.IndexOf('\"', 1) > 0)
                    {
                        // For text such as "foo.h" // note, this gives foo.h.
                        string fn = include.Substring(1, include.IndexOf('\"', 1) - 1);
                        if (DoReferences)
                        {
                            // Scans the stored pairs so that the same header included by the same
                            // file is recorded once.
                            bool kill = false;
                            foreach (DoubleString references in References)
                            {
                                if (references.Include == fn)
                                {
                                    if (references.Reference == fname)
                                    {
                                        kill = true;
                                    }
                                }
                            }
                            if (!kill)
                            {
                                DoubleString drref = new DoubleString();
                                drref.Include = fn;
                                drref.Reference = fname;
                                References.Add(drref);
                            }
                        }
                        // The name is checked as written, so a relative name is looked up from the
                        // current working directory.
                        if (File.Exists(fn))
                        {
                            // With the stack a.cpp, b.h, c.h and c.h including b.h, the report
                            // lists a.cpp, then b.h marked with ! and c.h, each indented one more
                            // space, ends with "-> b.h", and c.h is banned.
                            if (Recursion.Contains(fn))
                            {
                                Circular.Add("// circular reference detected:");
                                int idx = 0;
                                foreach (string r in Recursion)
                                {
                                    if (r == fn)
                                    {
                                        Circular.Add("// !  " + new string(' ', idx++) + r);
                                    }
                                    else
                                    {
                                        Circular.Add("//    " + new string(' ', idx++) + r);
                                    }
                                }
                                Circular.Add("// ! " + new string(' ', idx) + "-> " + fn);
                                // The file that closed the cycle is banned from being read again;
                                // only this include is skipped, and the rest of the file is kept.
                                Ban.Add(Recursion[Recursion.Count - 1]);
                                continue;
                            }

                            if (!Includes.Contains(fn))
                            {
                                Includes.Add(fn);
                                // Child lines come before this file's own line, which is added at
                                // the end, so headers precede the files that include them.
                                foreach (string ln in ProcessFile(fn))
                                {
                                    // Lines already in the output are dropped.
                                    if (!IncludeLines.Contains(ln))
                                        retlines.Add(ln);
                                }
                            }
                        }
                        else
                        {
                            // The same header missing at different lines gives separate entries.
                            string mstr = "// not found! \"" + fn + "\" (referenced in '" + fname + "', line " + (line + 1) + ")";
                            // The message holds the file name and line number, so only an
                            // identical missing reference is skipped.
                            if (!Missing.Contains(mstr)) Missing.Add(mstr);
                        }
                    }
                    else if (include.StartsWith("<") && include.IndexOf('>') > 0)
                    {
                        string fn = include.Substring(1, include.IndexOf('>') - 1);
                        // System includes are kept as comments and are not searched for on disk.
                        retlines.Add("// #include <" + fn + ">");
                    }
                }
            }
            // Non-.cpp files are written with the name as they were reached, which is the full
            // path for files matched in the folder.
            if (!filename.ToLower().EndsWith(".cpp"))
            {
                retlines.Add("#include \"" + filename + "\"");
            }
            // Pops the name pushed on entry so the stack matches the caller's chain again.
            Recursion.RemoveAt(Recursion.Count - 1);
            return retlines;
        }
    }
}
