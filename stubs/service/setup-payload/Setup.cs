// Stand-in for the product's installer, used for development and tests of the update path
// (the stand-in product site serves it). It installs nothing: it appends the line
// "installed <version>" to the file named by LANVANO_STUB_INSTALL_LOG, or to
// $LANVANO_STUB_STATE/installed.log (default state directory /var/lib/lanvano-stub), so a
// test can see that the client started it. setup.sh adds the version attribute when it builds.
using System;
using System.IO;
using System.Reflection;

internal static class Setup
{
    private static int Main(string[] args)
    {
        var attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
            typeof(Setup).Assembly, typeof(AssemblyInformationalVersionAttribute));
        var version = attribute != null ? attribute.InformationalVersion : "0.0.0";

        var logPath = Environment.GetEnvironmentVariable("LANVANO_STUB_INSTALL_LOG");
        if (string.IsNullOrEmpty(logPath))
        {
            var state = Environment.GetEnvironmentVariable("LANVANO_STUB_STATE");
            logPath = Path.Combine(string.IsNullOrEmpty(state) ? "/var/lib/lanvano-stub" : state, "installed.log");
        }

        try
        {
            File.AppendAllText(logPath, "installed " + version + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("cannot write " + logPath + ": " + ex.Message);
            return 1;
        }

        Console.WriteLine("installed " + version + " (logged to " + logPath + ")");
        return 0;
    }
}
