// Weaving step of the Mirror stand-in (see README): the command line entry point; reads one assembly (and its PDB) fully into memory, weaves it and writes it back in place.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mirror.Weaver
{
    internal static class Program
    {
        private const string Usage =
            "usage: Mirror.Weaver <assembly.dll> [--ref-dir <directory>]... [@<response file>]\n" +
            "  Weaves <assembly.dll> in place (and its portable PDB, beside it or embedded).\n" +
            "  --ref-dir   a directory in which referenced assemblies (Mirror.dll, UnityEngine.dll, the framework) are looked up; repeatable\n" +
            "  @file       reads further arguments from file, one a line (blank lines ignored)\n" +
            "  An assembly that already carries the weaver's marker type is left untouched.\n" +
            "  Exit code: 0 woven or nothing to do, 1 weaving errors, 2 bad command line.";

        private static int Main(string[] args)
        {
            string assemblyPath;
            List<string> referenceDirectories;
            try
            {
                ParseArguments(ExpandResponseFiles(args), out assemblyPath, out referenceDirectories);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("Mirror.Weaver: " + e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (assemblyPath == null) { Console.WriteLine(Usage); return 0; }

            try
            {
                return WeaveFile(assemblyPath, referenceDirectories);
            }
            catch (Exception e)
            {
                // Canonical MSBuild form, so the build shows it as an error.
                Console.Error.WriteLine("Mirror.Weaver : error MWV000: weaving " + assemblyPath + " failed: " + e.ToString().Replace(Environment.NewLine, " | "));
                return 1;
            }
        }

        private static List<string> ExpandResponseFiles(string[] args)
        {
            var result = new List<string>();
            foreach (string arg in args)
            {
                if (arg.Length > 1 && arg[0] == '@')
                {
                    string file = arg.Substring(1);
                    if (!File.Exists(file)) throw new ArgumentException("response file not found: " + file);
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string trimmed = line.Trim();
                        if (trimmed.Length > 0) result.Add(trimmed);
                    }
                }
                else
                {
                    result.Add(arg);
                }
            }
            return result;
        }

        private static void ParseArguments(List<string> args, out string assemblyPath, out List<string> referenceDirectories)
        {
            assemblyPath = null;
            referenceDirectories = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i];
                if (arg == "-h" || arg == "--help") { assemblyPath = null; return; }
                if (arg == "--ref-dir" || arg == "-r")
                {
                    if (i + 1 >= args.Count) throw new ArgumentException(arg + " needs a directory");
                    referenceDirectories.Add(args[++i]);
                }
                else if (arg.StartsWith("--ref-dir=", StringComparison.Ordinal))
                {
                    referenceDirectories.Add(arg.Substring("--ref-dir=".Length));
                }
                else if (arg.StartsWith("-", StringComparison.Ordinal) && !File.Exists(arg))
                {
                    throw new ArgumentException("unknown option " + arg);
                }
                else
                {
                    if (assemblyPath != null) throw new ArgumentException("only one assembly can be woven per run (got " + assemblyPath + " and " + arg + ")");
                    assemblyPath = arg;
                }
            }
            if (assemblyPath == null && args.Count > 0) throw new ArgumentException("no assembly given");
        }

        private static int WeaveFile(string assemblyPath, List<string> referenceDirectories)
        {
            assemblyPath = Path.GetFullPath(assemblyPath);
            if (!File.Exists(assemblyPath))
            {
                Console.Error.WriteLine("Mirror.Weaver : error MWV001: assembly not found: " + assemblyPath);
                return 1;
            }

            using var resolver = new DefaultAssemblyResolver();
            foreach (string directory in resolver.GetSearchDirectories()) resolver.RemoveSearchDirectory(directory);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string directory in referenceDirectories)
            {
                string full = Path.GetFullPath(directory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar);
                if (Directory.Exists(full) && seen.Add(full)) resolver.AddSearchDirectory(full);
            }
            string ownDirectory = Path.GetDirectoryName(assemblyPath);
            if (seen.Add(Path.GetFullPath(ownDirectory + Path.DirectorySeparatorChar))) resolver.AddSearchDirectory(ownDirectory);

            // The whole assembly and the PDB are read into memory first, so writing back in place is safe.
            string pdbPath = Path.ChangeExtension(assemblyPath, ".pdb");
            bool pdbFile = File.Exists(pdbPath) && IsPortablePdb(pdbPath);
            bool windowsPdb = File.Exists(pdbPath) && !pdbFile;
            var readerParameters = new ReaderParameters
            {
                AssemblyResolver = resolver,
                ReadingMode = ReadingMode.Immediate,
                InMemory = true,
                ReadSymbols = !windowsPdb,
            };
            if (windowsPdb)
                Console.Error.WriteLine("Mirror.Weaver : warning MWV004: " + pdbPath + " is not a portable PDB; the woven assembly will have no line numbers (use <DebugType>portable</DebugType>).");
            byte[] originalAssembly = File.ReadAllBytes(assemblyPath);
            byte[] originalPdb = null;
            if (pdbFile)
            {
                originalPdb = File.ReadAllBytes(pdbPath);
                readerParameters.SymbolReaderProvider = new PortablePdbReaderProvider();
                readerParameters.SymbolStream = new MemoryStream(originalPdb, writable: false);
            }
            else if (!windowsPdb)
            {
                // Embedded portable PDB when there is one, otherwise no symbols at all.
                readerParameters.SymbolReaderProvider = new DefaultSymbolReaderProvider(throwIfNoSymbol: false);
            }

            using ModuleDefinition module = ModuleDefinition.ReadModule(assemblyPath, readerParameters);
            var diagnostics = new Diagnostics(assemblyPath);
            var weaver = new ModuleWeaver(module, diagnostics);

            if (ModuleWeaver.IsWoven(module))
            {
                Console.WriteLine("Mirror.Weaver: " + assemblyPath + " is already woven; left as it is.");
                return 0;
            }

            bool changed = weaver.Weave();
            diagnostics.Flush();
            if (diagnostics.ErrorCount > 0) return 1;
            if (!changed)
            {
                Console.WriteLine("Mirror.Weaver: nothing to weave in " + assemblyPath + ".");
                return 0;
            }

            // Written in place by path (Cecil then records the PDB's full path in the CodeView entry, as the compiler
            // did). Should writing fail, the original bytes are put back so the next build weaves them again.
            var writerParameters = new WriterParameters();
            if (module.HasSymbols && module.SymbolReader != null)
            {
                writerParameters.WriteSymbols = true;
                writerParameters.SymbolWriterProvider = pdbFile ? new PortablePdbWriterProvider() : module.SymbolReader.GetWriterProvider();
            }
            try
            {
                module.Write(assemblyPath, writerParameters);
            }
            catch
            {
                File.WriteAllBytes(assemblyPath, originalAssembly);
                if (originalPdb != null) File.WriteAllBytes(pdbPath, originalPdb);
                throw;
            }
            Console.WriteLine("Mirror.Weaver: wove " + assemblyPath + " (" + weaver.Summary + ").");
            return 0;
        }

        private static bool IsPortablePdb(string path)
        {
            // Portable PDBs are ECMA-335 metadata: they begin with "BSJB". Windows PDBs begin with "Microsoft C/C++".
            using var stream = File.OpenRead(path);
            var magic = new byte[4];
            return stream.Read(magic, 0, 4) == 4 && magic[0] == (byte)'B' && magic[1] == (byte)'S' && magic[2] == (byte)'J' && magic[3] == (byte)'B';
        }
    }
}
