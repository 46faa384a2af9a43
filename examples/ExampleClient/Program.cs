/*
 * Example client: does what an astronomy program does with the driver and no more. It loads
 * ASCOM.GarvoTia.Telescope.dll from its own folder, finds the class whose ProgId is
 * ASCOM.GarvoTia.Telescope and creates it on its one STA main thread, as COM would. With /register
 * or /unregister it calls the class's COM registration function, as regasm does, and exits.
 * Otherwise it reads lines from standard input:
 *   Name            reads a property, or calls a method that takes no arguments
 *   Name=value      sets a property
 *   Name a b ...    calls a method, each argument converted to its parameter's type
 * and prints each result, or the exception's type and message. At the end of input it disposes the
 * driver.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObvaNex.ExampleClient
{
    internal static class Program
    {
        private const string ProgId = "ASCOM.GarvoTia.Telescope";

        [STAThread]
        private static int Main(string[] args)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, "ASCOM.GarvoTia.Telescope.dll"));
            Type type = assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Cast<ProgIdAttribute>().Any(a => a.Value == ProgId));

            if (args.Length > 0)
            {
                Type attribute = args[0] == "/register" ? typeof(ComRegisterFunctionAttribute)
                    : args[0] == "/unregister" ? typeof(ComUnregisterFunctionAttribute) : null;
                if (attribute == null)
                {
                    Console.Error.WriteLine("Usage: ObvaNex.ExampleClient [/register | /unregister] < commands");
                    return 2;
                }
                type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { type });
                Console.WriteLine(args[0].Substring(1) + "ed " + ProgId);
                return 0;
            }

            object driver = Activator.CreateInstance(type);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    Console.WriteLine(line + " -> " + Describe(Run(driver, line)));
                }
                catch (Exception ex)
                {
                    Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Console.WriteLine(line + " -> " + cause.GetType().Name + ": " + cause.Message);
                }
            }
            ((IDisposable)driver).Dispose();
            return 0;
        }

        private static object Run(object driver, string line)
        {
            Type type = driver.GetType();
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                PropertyInfo property = type.GetProperty(line.Substring(0, equals).Trim());
                property.SetValue(driver, Convert(line.Substring(equals + 1).Trim(), property.PropertyType));
                return "set";
            }

            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            PropertyInfo getter = words.Length == 1 ? type.GetProperty(words[0]) : null;
            if (getter != null)
            {
                return getter.GetValue(driver);
            }
            MethodInfo method = type.GetMethods().First(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = Convert(words[i + 1], parameters[i].ParameterType);
            }
            object result = method.Invoke(driver, values);
            return method.ReturnType == typeof(void) ? "done" : result;
        }

        private static object Convert(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists the items of a collection result, and a rate as its range.
        /// </summary>
        private static string Describe(object value)
        {
            if (value is IEnumerable && !(value is string))
            {
                return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Describe)) + "]";
            }
            PropertyInfo minimum = value == null ? null : value.GetType().GetProperty("Minimum");
            if (minimum != null)
            {
                return Describe(minimum.GetValue(value)) + ".." + Describe(value.GetType().GetProperty("Maximum").GetValue(value));
            }
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
