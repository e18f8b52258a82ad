using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>Starts the project's programs under Mono and builds small programs that stand in for the tools they run.</summary>
    static class TestRun
    {
        public static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a program of the output folder as `mono program args`, with TMPDIR set when tempFolder is given.</summary>
        public static string Mono(string program, string args, string tempFolder = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (tempFolder != null)
                start.EnvironmentVariables["TMPDIR"] = tempFolder;
            using (var process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the program did not end: " + program);
                return output + error;
            }
        }

        /// <summary>
        /// Builds an exe that prints its arguments, one line, and writes them joined by '|' to args.txt
        /// beside itself.
        /// </summary>
        public static string ArgumentEcho(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "class Echo { static void Main(string[] a) { System.Console.WriteLine(string.Join(\" \", a)); " +
                "System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"args.txt\"), string.Join(\"|\", a)); } }");
            Assert.False(results.Errors.HasErrors);
            return path;
        }
    }
}
