/*
 * Awaits a task without handing it back and logs any exception with an empty message; being async
 * void, callers cannot observe its completion.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
	public static class TaskExtensions
	{
		public static async void FireAndForgetSafeAsync(this Task task, ILogger logger)
		{
			try {
				await task;
			} catch (Exception e) {
				logger?.LogError(e, string.Empty);
			}
		}
	}
}
