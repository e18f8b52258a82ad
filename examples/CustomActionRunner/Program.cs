/*
 * Runs named public methods of a class from the two libraries, driven by the command line. The
 * first argument picks the class by its simple name. The remaining arguments are split at each
 * "--" into calls, each a method name followed by its string arguments, which are converted to the
 * parameters' types. All instance calls share one object made on first need, so state set by one
 * call is seen by the next. Results are printed; exit code 0 means every call ran, 1 that a method
 * threw, and 2 a usage or lookup error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CustomActionRunner
{
    /// <summary>
    /// The installer engine's part: creates a public class of the project's libraries by its name
    /// and calls its public methods with string arguments, as the engine does on Windows. Calls
    /// separated by "--" go to the same object, as the engine's calls do.
    /// Usage: CustomActionRunner.exe &lt;Class&gt; &lt;Method&gt; [arg ...] [-- &lt;Method&gt; [arg ...]] ...
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Searched in this order, so a class name found in both assemblies resolves to the first
        /// one's class.
        /// </summary>
        private static readonly Assembly[] Libraries = { typeof(Installer.InstallTools.Versioning).Assembly, typeof(Security.Configuration.ProductLoginHelper).Assembly };

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CustomActionRunner.exe <Class> <Method> [arg ...] [-- <Method> [arg ...]] ...");
                return 2;
            }

            Type type = Libraries.SelectMany(library => library.GetExportedTypes()).FirstOrDefault(t => t.Name == args[0] && t.IsClass);
            if (type == null)
            {
                Console.Error.WriteLine("No public class named {0}.", args[0]);
                return 2;
            }

            object target = null;
            var call = new List<string>();
            // The appended "--" ends the last call. Example: ConfigureSQL SetConnectionString cs
            // -- DatabaseExists db gives the calls [SetConnectionString, cs] and [DatabaseExists,
            // db], both on one object.
            foreach (string arg in args.Skip(1).Concat(new[] { "--" }))
            {
                if (arg != "--")
                {
                    call.Add(arg);
                    continue;
                }

                // BackgroundWorker parameters are not counted, since the runner supplies them.
                // Optional parameters are counted, so their values must be given.
                MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == call[0] && m.GetParameters().Count(p => p.ParameterType != typeof(BackgroundWorker)) == call.Count - 1);
                if (method == null)
                {
                    Console.Error.WriteLine("{0} has no public method {1} that takes {2} arguments.", type.Name, call[0], call.Count - 1);
                    return 2;
                }

                int next = 1;
                // next walks the call's arguments in parameter order and skips each worker slot.
                object[] arguments = method.GetParameters().Select(p => p.ParameterType == typeof(BackgroundWorker) ? ProgressPrinter() : Convert(call[next++], p.ParameterType)).ToArray();
                if (!method.IsStatic && target == null)
                    target = Activator.CreateInstance(type);
                object result;
                try
                {
                    result = method.Invoke(method.IsStatic ? null : target, arguments);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine(ex.InnerException);
                    return 1;
                }

                if (result is ArrayList)
                {
                    foreach (object item in (ArrayList)result)
                        Console.WriteLine(item);
                }
                else if (method.ReturnType != typeof(void))
                {
                    Console.WriteLine(result);
                }
                call.Clear();
            }
            return 0;
        }

        /// <summary>
        /// Enum names match case-insensitively. bool.Parse takes true or false but not 1. Other
        /// types go through ChangeType in the current culture.
        /// </summary>
        private static object Convert(string value, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            if (type == typeof(bool))
                return bool.Parse(value);
            return System.Convert.ChangeType(value, type);
        }

        private static BackgroundWorker ProgressPrinter()
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (sender, e) => Console.WriteLine("Progress {0}%: {1}", e.ProgressPercentage, e.UserState);
            return worker;
        }
    }
}
