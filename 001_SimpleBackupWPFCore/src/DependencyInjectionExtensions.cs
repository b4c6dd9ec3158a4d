/*
 * Registers the two backup plan validators and the int converter as transient services, so each
 * resolve gets a new instance, and returns the collection for chaining.
 */
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using SimpleBackupWPF.Core.Converter;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Validator;

namespace SimpleBackupWPF.Core;

public static class DependencyInjectionExtensions
{
	public static IServiceCollection AddValidators(this IServiceCollection serviceCollection)
	{
		serviceCollection.AddTransient<BackupClassBasicValidator>();
		serviceCollection.AddTransient<BackupClassImportantValidator>();
		serviceCollection.AddTransient<CustomIntConverter>();
		return serviceCollection;
	}
}
