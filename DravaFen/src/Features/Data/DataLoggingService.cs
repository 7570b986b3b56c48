/*
 * Writes each notification from the injected notifier to a log file as one timestamped line, but
 * only while logging is switched on. StartLogging stores the target path and turns logging on, and
 * StopLogging turns it off. Every notification raises DataReceived whether or not logging is on.
 * When logging is on and the path is fully qualified, the write runs on a background task, and
 * DataLogged then reports the file.
 */
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Attributes;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Data
{
	public class DataLoggingService
	{
		private readonly ILogger logger;
		private readonly ITimeSourceService timeSourceService;

		/// <summary>
		/// Parameterless constructor for deserialization: no notifier is subscribed, so this
		/// instance never receives notifications.
		/// </summary>
		[JsonConstructor]
		public DataLoggingService()
		{
		}

		[PreferredConstructor]
		public DataLoggingService(INotifier dataRelayService, ILogger logger, ITimeSourceService timeSourceService)
		{
			dataRelayService.Notify += (s, _) => DataReceived?.Invoke(s, EventArgs.Empty);
			dataRelayService.Notify += ReceiveNotification;

			this.logger = logger;
			this.timeSourceService = timeSourceService;
		}

		public event EventHandler<FileInfo> DataLogged;
		public event EventHandler DataReceived;

		public bool IsLogging { get; private set; }
		public string Path { get; private set; }

		public void StartLogging(string parsedPath)
		{
			if (string.IsNullOrEmpty(parsedPath))
				throw new ArgumentException("'parsedPath' cannot be null or empty.", nameof(parsedPath));

			Path = parsedPath;

			IsLogging = true;
		}

		public void StopLogging()
		{
			IsLogging = false;
		}

		private void ReceiveNotification(object sender, NotifyEventArgs e)
		{
			if (string.IsNullOrEmpty(Path) || !IsLogging)
				return;

			// A relative path is dropped without error, so logging counts as on but nothing is
			// written.
			if (!System.IO.Path.IsPathFullyQualified(Path))
				return;

			var logFile = new FileInfo(Path);

			// The folder is created on the calling thread before the background write, so the
			// write always targets an existing directory.
			if (!logFile.Directory.Exists)
				logFile.Directory.Create();

			Task.Run(async () =>
			{
				await logger.LogAsync($"{timeSourceService.Now():yyyy-MM-dd HHmmss.fff},{e.Message.TrimEnd()}", logFile);

				// Raised on the thread-pool thread that did the write, not on the thread that
				// received the notification.
				DataLogged?.Invoke(sender, logFile);
			});
		}
	}
}
