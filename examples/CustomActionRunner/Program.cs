using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CustomActionRunner
{
    /// <summary>
    /// The installer engine's part: creates a public class of the project's libraries by its name
    /// and calls one of its public methods with string arguments, as the engine does on Windows.
    /// Usage: CustomActionRunner.exe &lt;Class&gt; &lt;Method&gt; [arg ...]
    /// </summary>
    public static class Program
    {
        private static readonly Assembly[] Libraries = { typeof(Installer.InstallTools.Versioning).Assembly, typeof(Security.Configuration.ProductLoginHelper).Assembly };

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: CustomActionRunner.exe <Class> <Method> [arg ...]");
                return 2;
            }

            Type type = Libraries.SelectMany(library => library.GetExportedTypes()).FirstOrDefault(t => t.Name == args[0] && t.IsClass);
            if (type == null)
            {
                Console.Error.WriteLine("No public class named {0}.", args[0]);
                return 2;
            }

            string[] values = args.Skip(2).ToArray();
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == args[1] && m.GetParameters().Count(p => p.ParameterType != typeof(BackgroundWorker)) == values.Length);
            if (method == null)
            {
                Console.Error.WriteLine("{0} has no public method {1} that takes {2} arguments.", type.Name, args[1], values.Length);
                return 2;
            }

            int next = 0;
            object[] arguments = method.GetParameters().Select(p => p.ParameterType == typeof(BackgroundWorker) ? ProgressPrinter() : Convert(values[next++], p.ParameterType)).ToArray();
            object result;
            try
            {
                result = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), arguments);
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
            return 0;
        }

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
