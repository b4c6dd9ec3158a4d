/*
 * Keeps a Windows Task Scheduler entry that starts the application when the user logs on, and
 * reports whether that entry exists. IsEnabled is the only public control. Reading it searches the
 * scheduler's root folder by name. Setting it either registers a new task or deletes the existing
 * one, and each step does nothing when the state already matches.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using System.Reflection;
using System.Security.Principal;

namespace SimpleBackupWPF.Core.Services
{
    public class AutoStartService
    {
        private readonly ILogger<AutoStartService> _logger;

        /// <summary>
        /// Name of the scheduled task in the root folder; lookup, registration and deletion all
        /// match on this exact string.
        /// </summary>
        private const string ServiceName = "DorviTro";

        public AutoStartService(ILogger<AutoStartService> logger)
        {
            _logger = logger;
        }

        private void RemoveAutoStart()
        {
            if (!IsEnabled)
            {
                return;
            }
            // Passing false asks the library not to throw if the task is already gone.
            TaskService.Instance.RootFolder.DeleteTask(ServiceName, false);
            _logger.LogInformation("Removed DorviTro task");
        }

        public bool IsEnabled
        {
            get => TaskService.Instance.RootFolder.Tasks.Any(x => x.Name == ServiceName);
            set
            {
                if (value)
                {
                    ApplyAutoStart();
                }
                else
                {
                    RemoveAutoStart();
                }
            }
        }

        private void ApplyAutoStart()
        {
            if (IsEnabled)
            {
                return;
            }
            // Falls back from the process module to the assembly location and then to the working
            // directory, and expects DorviTro.exe in that folder.
            string? path = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ??
                                           Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
            var task = TaskService.Instance.NewTask();
            task.RegistrationInfo.Description = "DorviTroService to run DorviTro on startup";

            // Fires only for the account that runs this code when the task is registered, not for
            // every user.
            var trigger = new LogonTrigger { Enabled = true, UserId = WindowsIdentity.GetCurrent().Name };
            task.Triggers.Add(trigger);

            // Starts the executable with the "/tray" argument and uses the resolved folder as its
            // working directory.
            var action = new ExecAction(Path.Combine(path,
                "DorviTro.exe"), "/tray", path);
            task.Actions.Add(action);

            // The highest run level with an interactive token starts the program elevated in the
            // user's desktop session. IgnoreNew stops a second copy from starting while one is
            // still running.
            task.Principal.RunLevel = TaskRunLevel.Highest;
            task.Principal.LogonType = TaskLogonType.InteractiveToken;
            task.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;

            TaskService.Instance.RootFolder.RegisterTaskDefinition(ServiceName, task);
            _logger.LogInformation("Registered DorviTro task");
        }
    }
}
