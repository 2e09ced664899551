// Stand-in for Burn, WiX's bundle engine: runs the application's engine calls in order on its own thread and
// keeps the bundle's installed packages in installed.txt.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

class Burn : RealProxy
{
    static readonly string[] Packages = { "QuaratiaRpMsi" };
    readonly Dictionary<string, string> variables = new Dictionary<string, string> { ["WixBundleName"] = "Quaratia RP 10" };
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    IBootstrapperApplication application;
    LaunchAction plannedAction;
    int exitCode;

    Burn() : base(typeof(IBootstrapperEngine)) { }

    static int Main(string[] args)
    {
        object command = new Command();
        SetField(command, "action", args.Contains("-uninstall") ? LaunchAction.Uninstall : args.Contains("-repair") ? LaunchAction.Repair : LaunchAction.Install);
        SetField(command, "display", args.Contains("-quiet") ? Display.None : args.Contains("-passive") ? Display.Passive : Display.Full);
        SetField(command, "wzCommandLine", string.Join(" ", args.Except(new[] { "-quiet", "-passive", "-uninstall", "-repair" }).Select(arg => $"\"{arg}\"")));
        var unboxed = (Command)command;
        var burn = new Burn();
        burn.application = new BootstrapperApplicationFactory().Create((IBootstrapperEngine)burn.GetTransparentProxy(), ref unboxed);
        burn.application.OnStartup();
        foreach (var step in burn.queue.GetConsumingEnumerable())
            step();
        return burn.exitCode;
    }

    static void SetField(object command, string name, object value) =>
        typeof(Command).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);

    public override IMessage Invoke(IMessage message)
    {
        var call = (IMethodCallMessage)message;
        var args = call.Args;
        object result = null;
        switch (call.MethodName)
        {
            // Prints every message to the console whatever its level, where Burn writes it to the
            // bundle's log file.
            case "Log": Console.WriteLine(args[1]); break;
            case "SetVariableString":
                variables[(string)args[0]] = Marshal.PtrToStringUni((IntPtr)args[1]);
                Console.WriteLine($"Setting string variable '{args[0]}' to value '{variables[(string)args[0]]}'");
                break;
            case "GetVariableString":
                // A variable that was never set throws KeyNotFoundException here, where Burn
                // returns E_NOTFOUND.
                var value = variables[(string)args[0]] + "\0";
                result = value.Length > (int)args[2] ? unchecked((int)0x800700EA) : 0; // E_MOREDATA
                if ((int)result == 0)
                    Marshal.Copy(value.ToCharArray(), 0, (IntPtr)args[1], value.Length);
                args[2] = value.Length - 1;
                break;
            case "Detect":
                // Waits for the Application.Run that Application.Exit ends.
                EventHandler idle = null;
                idle = (sender, e) => { Application.Idle -= idle; queue.Add(Detect); };
                Application.Idle += idle;
                break;
            // Reports planning complete at once, without the OnPlanBegin and per-package plan
            // callbacks Burn raises first.
            case "Plan": plannedAction = (LaunchAction)args[0]; queue.Add(() => application.OnPlanComplete(0)); break;
            case "Apply": queue.Add(Apply); break;
            case "Quit": queue.Add(() => { exitCode = (int)args[0]; queue.CompleteAdding(); }); break;
            default: throw new NotSupportedException(call.MethodName);
        }
        return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
    }

    static string[] Installed() => File.Exists("installed.txt") ? File.ReadAllLines("installed.txt") : new string[0];

    void Detect()
    {
        foreach (var package in Packages)
            application.OnDetectPackageComplete(package, 0, Installed().Contains(package) ? PackageState.Present : PackageState.Absent);
        application.OnDetectComplete(0);
    }

    /// <summary>
    /// Only rewrites installed.txt, where Burn also raises OnApplyBegin and progress callbacks
    /// before OnApplyComplete.
    /// </summary>
    void Apply()
    {
        var installed = Installed().Except(Packages);
        var status = 0;
        try { File.WriteAllLines("installed.txt", plannedAction == LaunchAction.Uninstall ? installed : installed.Concat(Packages)); }
        catch (Exception e) { status = e.HResult; }
        application.OnApplyComplete(status, ApplyRestart.None);
    }
}
