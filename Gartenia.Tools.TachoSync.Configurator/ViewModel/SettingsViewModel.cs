/*
 * Lets the user edit the settings model: the constructor copies it into child view models, and
 * Model builds a new settings object from them on each read, which Save persists. The account
 * collection is watched so that each added account reports its property changes to AccountChanged,
 * and this object's own property changes reach the account's OnParentChanged. When an account's
 * download or upload path changes, CheckPath compares it with the other accounts' paths. On a
 * clash it clears the path and shows a dialog. LoadText drives the busy indicator through IsBusy.
 */
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
	public class SettingsViewModel : NotifyableBase
	{
		private readonly CancellationToken cancellationToken;

		private readonly ILogger logger;

		private TimeSpan updateInterval;

		private string containerFormat;

		private string loadText;

		public ObservableCollection<TachoSyncAccountSettingsViewModel> AccountSettings { get; }

		public SmartStickViewModel SmartStick { get; }

		/// <summary>
		/// False while only one account remains, so at least one is kept. AccountSettingsChanged
		/// re-raises this after every collection change.
		/// </summary>
		public bool CanRemoveAccount => AccountSettings.Count > 1;

		/// <summary>
		/// Derived from LoadText, so the LoadText setter raises change notifications for both
		/// properties.
		/// </summary>
		public Visibility IsBusy => !string.IsNullOrEmpty(LoadText) ? Visibility.Visible : Visibility.Collapsed;

		public string LoadText
		{
			get
			{
				return loadText;
			}
			set
			{
				loadText = value;
				NotifyPropertyChanged(nameof(LoadText));
				NotifyPropertyChanged(nameof(IsBusy));
			}
		}

		public int UpdateInterval
		{
			get
			{
				// Exposed in whole minutes. The cast truncates, so a stored 90.5 minutes shows as
				// 90.
				return (int)updateInterval.TotalMinutes;
			}
			set
			{
				updateInterval = TimeSpan.FromMinutes(value);
				NotifyPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string[] ContainerFormats => new[] { "DLC", "DDD", "C1B", "V1B", "TGD" };

		public string ContainerFormat
		{
			get
			{
				return containerFormat;
			}
			set
			{
				containerFormat = value;
				NotifyPropertyChanged(nameof(ContainerFormat));
			}
		}

		public ProxySettingsViewModel ProxySettings { get; }

		/// <summary>
		/// Rebuilt from the current child view models on every read, so it always reflects unsaved
		/// edits.
		/// </summary>
		internal Models.Settings Model => new Models.Settings
		{
			AccountSettings = AccountSettings.Select(o => o.Model).ToList(),
			ContainerFormat = containerFormat,
			UpdateInterval = updateInterval,
			ProxySettings = ProxySettings.Model,
			SmartStickAccountSettings = SmartStick.AccountSettings.Model
		};

		internal SettingsViewModel(Models.Settings model, CancellationTokenSource cancellationTokenSource, ILogger logger)
		{
			cancellationToken = cancellationTokenSource.Token;
			this.logger = logger;
			ProxySettings = new ProxySettingsViewModel(model.ProxySettings, this);
			AccountSettings = new ObservableCollection<TachoSyncAccountSettingsViewModel>();
			// Subscribed before the accounts are loaded so the Add branch also wires up the
			// initial accounts.
			AccountSettings.CollectionChanged += AccountSettingsChanged;
			foreach (TachoSyncAccountSettings accountSetting in model.AccountSettings)
			{
				TachoSyncAccountSettingsViewModel tachoSyncAccountSettingsViewModel = new TachoSyncAccountSettingsViewModel(accountSetting, ProxySettings, cancellationToken, logger);
				// Loaded accounts report credential validity to the proxy settings, while
				// AddAccount takes its handler from the caller.
				tachoSyncAccountSettingsViewModel.Credentials.IsValidChanged += ProxySettings.Credentials_IsValidChanged;
				AccountSettings.Add(tachoSyncAccountSettingsViewModel);
			}
			// Set through the property, which raises a notification, while containerFormat is
			// assigned directly without one.
			UpdateInterval = (int)model.UpdateInterval.TotalMinutes;
			containerFormat = model.ContainerFormat;
			SmartStick = new SmartStickViewModel(model, new SmartStickAccountSettingsViewModel(model.SmartStickAccountSettings, ProxySettings, cancellationToken, logger), cancellationTokenSource.Token, App.LoggerFactory);
		}

		private void AccountSettingsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
			case NotifyCollectionChangedAction.Add:
				// Only Add and Remove are handled. Remove undoes exactly what Add wires up in both
				// directions.
				foreach (TachoSyncAccountSettingsViewModel newItem in e.NewItems)
				{
					newItem.PropertyChanged += AccountChanged;
					PropertyChanged += newItem.OnParentChanged;
				}
				break;
			case NotifyCollectionChangedAction.Remove:
				{
					foreach (TachoSyncAccountSettingsViewModel oldItem in e.OldItems)
					{
						oldItem.PropertyChanged -= AccountChanged;
						PropertyChanged -= oldItem.OnParentChanged;
					}
					break;
				}
			}
			// Raised for every collection action because any change can move the count across one.
			NotifyPropertyChanged(nameof(CanRemoveAccount));
		}

		internal static void ShowDuplicatedDownloadPathDialog(string account)
		{
			CustomMessageBoxView.Show(string.Format(Properties.Resources.MessageBoxTextDuplicatedDownloadPath, account), string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		internal static void ShowDuplicatedUploadPathDialog(string account)
		{
			CustomMessageBoxView.Show(string.Format(Properties.Resources.MessageBoxTextDuplicatedUploadPath, account), string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		internal void Save()
		{
			Model.Save();
		}

		internal void AddAccount(EventHandler onCredentialValidityChanged)
		{
			TachoSyncAccountSettingsViewModel tachoSyncAccountSettingsViewModel = new TachoSyncAccountSettingsViewModel(ProxySettings, cancellationToken, logger);
			// The Add branch of AccountSettingsChanged subscribes AccountChanged.
			tachoSyncAccountSettingsViewModel.Credentials.IsValidChanged += onCredentialValidityChanged;
			AccountSettings.Add(tachoSyncAccountSettingsViewModel);
		}

		internal void RemoveAccount(TachoSyncAccountSettingsViewModel account)
		{
			// The Remove branch of AccountSettingsChanged also unsubscribes, and removing a
			// handler that is not attached has no effect.
			account.PropertyChanged -= AccountChanged;
			AccountSettings.Remove(account);
		}

		private void AccountChanged(object sender, PropertyChangedEventArgs e)
		{
			TachoSyncAccountSettingsViewModel tachoSyncAccountSettingsViewModel = sender as TachoSyncAccountSettingsViewModel;
			if (tachoSyncAccountSettingsViewModel == null)
			{
				return;
			}
			switch (e.PropertyName)
			{
			// An account asks to be removed through this property, and its removal then runs the
			// Remove branch.
			case "IsMarkedToRemove":
				AccountSettings.Remove(tachoSyncAccountSettingsViewModel);
				break;
			case "IsLoadingCompanies":
				// A null LoadText collapses the busy indicator.
				LoadText = tachoSyncAccountSettingsViewModel.IsLoadingCompanies ? Properties.Resources.LabelLoadingCompanies : null;
				break;
			case "DownloadPath":
				// The account is left out of the comparison so that its own paths never count as
				// duplicates.
				CheckPath(tachoSyncAccountSettingsViewModel.DownloadPath, AccountSettings.Except(new[] { tachoSyncAccountSettingsViewModel }));
				break;
			case "UploadPaths":
				{
					// Only the first upload path not yet validated is checked on each change.
					PathViewModel pathViewModel = tachoSyncAccountSettingsViewModel.UploadPaths.FirstOrDefault(o => !o.IsValidated);
					if (pathViewModel != null)
					{
						CheckPath(pathViewModel, AccountSettings.Except(new[] { tachoSyncAccountSettingsViewModel }));
					}
					break;
				}
			}
		}

		/// <summary>
		/// Empty paths are skipped. The path is matched first against other download paths, then
		/// against other upload paths, ignoring case, so "C:\Tacho" clashes with "c:\tacho". A
		/// clash clears the path and names the owning account's username in a dialog. Without a
		/// clash the path is marked validated, so the UploadPaths branch skips it next time.
		/// </summary>
		private void CheckPath(PathViewModel path, IEnumerable<TachoSyncAccountSettingsViewModel> accounts)
		{
			if (string.IsNullOrEmpty(path.Path))
			{
				return;
			}
			TachoSyncAccountSettingsViewModel tachoSyncAccountSettingsViewModel = accounts.FirstOrDefault(o => path.Path.Equals(o.DownloadPath.Path, StringComparison.OrdinalIgnoreCase));
			if (tachoSyncAccountSettingsViewModel != null)
			{
				path.Path = null;
				ShowDuplicatedDownloadPathDialog(tachoSyncAccountSettingsViewModel.Credentials.Username);
			}
			else
			{
				tachoSyncAccountSettingsViewModel = accounts.FirstOrDefault(o => o.UploadPaths.Any(p => path.Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase)));
				if (tachoSyncAccountSettingsViewModel != null)
				{
					path.Path = null;
					ShowDuplicatedUploadPathDialog(tachoSyncAccountSettingsViewModel.Credentials.Username);
				}
				else
				{
					path.IsValidated = true;
				}
			}
		}
	}
}
