/*
 * Registers the four task types as transient, so each resolution yields a new task with its own
 * token, retry counter and size cache.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SimpleBackupWPF.Core.Tasks;

public static class DependencyInjectionExtension
{
    public static IServiceCollection AddTasks(this IServiceCollection serviceCollection)
    {
        serviceCollection.AddTransient<BackupAddTask>();
        serviceCollection.AddTransient<BackupRemoveTask>();
        serviceCollection.AddTransient<BackupSyncTask>();
        serviceCollection.AddTransient<BackupRenameTask>();
        return serviceCollection;
    }
}
