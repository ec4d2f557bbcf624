// Stand-in for the Windows service control manager: Mono has no SCM, and mono-service leaves the
// trailing "/" off AppDomain.BaseDirectory, which breaks every path built as BaseDirectory + "Log".
// This runs the service exe's own Main in a domain based on the exe's folder, hooks ServiceBase.Run
// to call OnStart, and calls OnStop when standard input closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ServiceHost.exe <service.exe>");
                return 2;
            }
            string exe = Path.GetFullPath(args[0]);
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(exe) + "/";
            setup.ConfigurationFile = exe + ".config";
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileNameWithoutExtension(exe), null, setup);

            Hook hook = (Hook)domain.CreateInstanceFromAndUnwrap(typeof(Hook).Assembly.Location, typeof(Hook).FullName);
            hook.Install();
            domain.ExecuteAssembly(exe);
            Console.WriteLine("started " + hook.Names() + "; close standard input to stop");

            Console.In.ReadToEnd();
            hook.Stop();
            Console.WriteLine("stopped");
            Environment.Exit(0);
            return 0;
        }
    }

    // Lives in the service's domain: holds the services that ServiceBase.Run was given.
    public class Hook : MarshalByRefObject
    {
        private static readonly List<ServiceBase> services = new List<ServiceBase>();

        // No lease: the host may wait for days before it calls Stop.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Install()
        {
            FieldInfo field = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo run = typeof(Hook).GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic);
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, run));
        }

        private static void Run(ServiceBase[] servicesToRun)
        {
            MethodInfo onStart = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                services.Add(service);
                onStart.Invoke(service, new object[] { new string[0] });
            }
        }

        public string Names()
        {
            List<string> names = new List<string>();
            foreach (ServiceBase service in services)
                names.Add(service.GetType().Name);
            return string.Join(", ", names);
        }

        public void Stop()
        {
            MethodInfo onStop = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in services)
                onStop.Invoke(service, null);
        }
    }
}
