// The start of the device-connector plug-ins (008, 013): the device-connector host stand-in reads
// $VANTAGE_ROOT/UdcHost.json, creates the plug-in, calls Init, hands it each notification and
// prints each answer, then calls Stop.
//   Example.exe udc [user] <plug-in.dll> <command> [<data>] [<command> <data>]...
// With "user" the plug-in runs as a user instance (a child process of an unprivileged user).
using System;
using System.Linq;
using System.Reflection;
using ServiceHost;

namespace Example
{
    public static class Udc
    {
        public static int Run(string[] args)
        {
            var user = args.FirstOrDefault() == "user";
            var rest = user ? args.Skip(1).ToArray() : args;
            if (rest.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe udc [user] <plug-in.dll> <command> [<data>] [<command> <data>]...");
                return 2;
            }
            using (var host = new UdcHost(UdcHost.DefaultConfigPath))
            {
                if (user)
                {
                    return host.RunAsUser(Assembly.GetEntryAssembly().Location, new[] { "udc" }.Concat(rest), Console.WriteLine);
                }
                var notifications = Enumerable.Range(0, rest.Length / 2).Select(i => (rest[1 + 2 * i], 2 + 2 * i < rest.Length ? rest[2 + 2 * i] : "")).ToList();
                host.Run(rest[0], notifications, answer => Console.WriteLine("answer: " + answer));
            }
            return 0;
        }
    }
}
