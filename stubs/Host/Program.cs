// The host example: it does the processor's part and no more. It creates the driver's controller
// through ShieldEntryPoint and reads lines from standard input:
//   config NAME=VALUE ...     apply configuration values (IpAddress, Port, LicenseKey)
//   run COMMAND-ID [ARG ...]  run a command by its id
//   get PROPERTY-ID           read a property by its id
//   quit
// Property changes, configuration errors and the driver's log lines are printed as they come.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using CleanShieldTV;
using Crestron.DeviceDrivers.SDK;

if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ROOT")))
    Environment.SetEnvironmentVariable("PROCESSOR_ROOT", Path.Combine(Environment.CurrentDirectory, "processor"));

DriverController controller = new ShieldEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
controller.PropertyChanged += (id, value) => Console.WriteLine("Property " + id + " = " + Show(value));
Console.WriteLine("Ready: config NAME=VALUE ... | run COMMAND-ID [ARG ...] | get PROPERTY-ID | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "config":
                var values = words.Skip(1).Select(word => word.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
                string error = controller.ApplyConfiguration(values);
                Console.WriteLine(error == null ? "Configuration applied" : "Configuration error: " + error);
                break;
            case "run" when words.Length > 1:
                controller.RunCommand(words[1], words.Skip(2).ToArray());
                Console.WriteLine("Done: " + words[1]);
                break;
            case "get" when words.Length > 1:
                Console.WriteLine(words[1] + " = " + Show(controller.GetProperty(words[1])));
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("Unknown line: " + line);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("Failed: " + ex.Message);
    }
}

static string Show(object value) =>
    value is IEnumerable items && !(value is string) ? "[" + string.Join(", ", items.Cast<object>()) + "]" : Convert.ToString(value);
