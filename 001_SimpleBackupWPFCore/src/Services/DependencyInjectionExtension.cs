/*
 * Registers the backup services. Helpers are transient; the plan manager, task queue, watcher and
 * background services are singletons, so every factory and watcher shares one BackupTaskManager
 * and one BackupPlanManager.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SimpleBackupWPF.Core.Services;

public static class DependencyInjectionExtension
{
    public static IServiceCollection AddBackupServices(this IServiceCollection serviceCollection)
    {
        return serviceCollection
            .AddTransient<BackupPlanLogManager>()
            .AddTransient<BackupTaskFactory>()
            .AddTransient<BackupEncryptionManager>()
            .AddTransient<BackupPlanEditorService>()
            .AddTransient<BackupSystem>()
            .AddSingleton<BackupPlanActivatorService>()
            .AddSingleton<BackupPlanManager>()
            .AddSingleton<BackupTaskManager>()
            .AddSingleton<FileWatcherService>()
            .AddSingleton<BackupBackgroundService>();
    }
}
