/*
 * A WiX Burn bootstrapper application with no window of its own. It works out whether the bundle's
 * MSI package should be installed, repaired or uninstalled, then runs that action and exits. Run
 * subscribes to package detection, starts detection and blocks in a WinForms message loop. The
 * handlers then chain Detect to Plan to Apply, and each failure or skip path ends the loop with
 * Application.Exit. Run finally passes Status to Engine.Quit. OnStartup runs before this and
 * copies selected key=value command-line arguments into engine string variables.
 */
using System;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(FendaDex.QuaratiaInstaller))]

namespace FendaDex
{
    public class QuaratiaInstaller : BootstrapperApplication
    {

        /// <summary>
        /// Only the detection result for this package id sets PlanAction; events for other packages
        /// are only logged.
        /// </summary>
        private string RpMsiPackageId = "QuaratiaRpMsi";
        /// <summary>
        /// Keeps its default value unless OnDetectPackageComplete picks an action. OnDetectComplete
        /// compares it with LaunchAction.Unknown to decide whether to plan anything at all.
        /// </summary>
        private LaunchAction PlanAction;
        /// <summary>
        /// Exit code handed to Engine.Quit. It stays 0 when nothing is planned and is set only
        /// after a failed plan or a finished apply.
        /// </summary>
        private int Status;

        private string ProductName => Engine.StringVariables["WixBundleName"];

        public QuaratiaInstaller()

        {

        }


        protected override void Run()
        {
            LogV($"Starting Quaratia RP Install Bootstrapper. Action {Command.Action}. Display {Command.Display} ...");
            DetectPackageComplete += OnDetectPackageComplete;
            LogV("Detect ...");
            Engine.Detect();
            // Returns only when a completion handler calls Application.Exit, so Quit runs after
            // the whole chain has finished or stopped.
            Application.Run();
            LogV("Quit 3...");
            Engine.Quit(Status);
        }

        private void LogV(string message, params string[] args)
        {
            Engine.Log(LogLevel.Verbose, string.Format($"[AX] {message}", args));
        }

        protected override void OnStartup(StartupEventArgs args)
        {
            base.OnStartup(args);
            var installLocationKey = "InstallLocation";
            string[] keysToLookup =
                {
                    installLocationKey,
                    "LaunchQuaratiaRp"
                };

            foreach (string arg in Command.GetCommandLineArgs())
            {
                foreach (string keyToLookup in keysToLookup)
                {
                    // Matches by prefix, and the value is kept only when splitting on '=' gives
                    // exactly two parts. For example, "InstallLocation=C:\Quaratia RP 10 Beta"
                    // becomes "C:\Quaratia RP 10", while a value that itself contains '=' is
                    // skipped.
                    if (arg.StartsWith(keyToLookup))
                    {
                        try
                        {
                            string[] parts = arg.Split('=');
                            if (parts.Length == 2)
                            {
                                var value = parts[1];
                                if (keyToLookup == installLocationKey)
                                {
                                    var betaName = "Quaratia RP 10 Beta";
                                    if (value.Contains(betaName))
                                    {
                                        LogV($"Santizing from:{value}");
                                        value = value.Replace(betaName, "Quaratia RP 10");
                                        LogV($"to:{value}");
                                    }
                                }
                                Engine.StringVariables[keyToLookup] = value;
                            }
                        }
                        catch
                        {
                            LogV($"Failed parsing {arg}");
                        }
                    }
                }
            }
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            LogV($"Processing package: {e.PackageId}, {e.State}.");

            if (e.PackageId == RpMsiPackageId)
            {
                // An absent package is installed unless an uninstall was requested. A present
                // package is repaired on a repair request and uninstalled otherwise.
                if (e.State == PackageState.Absent && Command.Action != LaunchAction.Uninstall)
                {
                    LogV($"Plan install ...");
                    PlanAction = LaunchAction.Install;
                }
                else if (e.State == PackageState.Present && Command.Action == LaunchAction.Repair)
                {
                    LogV($"Plan repair ...");
                    PlanAction = LaunchAction.Repair;
                }
                else if (e.State == PackageState.Present)
                {
                    // Without a full UI the uninstall goes ahead unasked. Answering No leaves
                    // PlanAction unchanged, so detection completes with nothing planned.
                    var isUninstallOk = true;

                    if (Command.Display == Display.Full)
                    {
                        isUninstallOk = MessageBox.Show($"Are you sure you want to uninstall {ProductName}?", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    }


                    if (isUninstallOk)
                    {
                        LogV($"Plan uninstall A ...");
                        PlanAction = LaunchAction.Uninstall;
                    }
                }
                else if (e.State != PackageState.Unknown)
                {
                    LogV($"Plan uninstall B ...");
                    PlanAction = LaunchAction.Uninstall;
                }
            }
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            base.OnDetectComplete(args);

            LogV($"DetectComplete PlanAction:{PlanAction}");

            if (PlanAction != LaunchAction.Unknown) //We do stuff.
            {
                Engine.Plan(PlanAction);
            }
            else //Action not for us
            {
                LogV("Do nothing.");
                Application.Exit();
            }
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            LogV("Plan Complete ...");
            base.OnPlanComplete(args);

            // A negative status is a failing HRESULT. It becomes the exit code and the loop ends
            // without applying.
            if (args.Status >= 0)
            {
                LogV("Apply ...");
                // A zero window handle is passed because this application shows no window.
                Engine.Apply(IntPtr.Zero);
            }
            else
            {
                Status = args.Status;
                Application.Exit();
            }
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            LogV("Apply Complete ...");
            base.OnApplyComplete(args);
            // Apply's result, success or failure, becomes the bundle's exit code.
            Status = args.Status;
            Application.Exit();
        }
    }
}
