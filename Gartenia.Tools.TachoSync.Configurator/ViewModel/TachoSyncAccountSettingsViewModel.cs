/*
 * Wraps one account's settings for editing by turning the model's credentials, download path and
 * upload paths into child view models and listening to their change events. Model rebuilds a fresh
 * settings object from these children. Each path edit is checked case-insensitively against the
 * other paths of this account: a duplicate shows a dialog and clears the edited path, and an
 * emptied upload row is removed while more than one row remains. The credentials command shows a
 * check dialog, then loads the company list and may pick a fallback company. Whether removal is
 * allowed comes from the parent's CanRemoveAccount change, forwarded through OnParentChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
	public class TachoSyncAccountSettingsViewModel : NotifyableBase
	{
		private readonly TachoSyncAccountSettings model;
		private readonly DelegateCommand addUploadPathCommand;
		private readonly DelegateCommand removeAccountCommand;
		private AsyncCommand checkCredentialsCommand;

		private bool isMarkedToRemove;
		private bool canBeRemoved;

		private bool isLoadingCompanies;
		private string fallbackCompanyIdent;
		private Dictionary<string, string> companies;

		public CredentialsViewModel Credentials { get; }

		public PathViewModel DownloadPath { get; }

		public PathViewModel ErrorPath { get; }

		public ObservableCollection<PathViewModel> UploadPaths { get; }

		/// <summary>
		/// Leads with an empty entry so the list offers a blank choice, followed by the dictionary
		/// values; the array is rebuilt on every read.
		/// </summary>
		public string[] CompanyTokens => new[] { string.Empty }.Concat(companies.Values).ToArray();

		public string FallbackCompany {
			// Maps the stored ident back to its value, or gives null when no ident is set or the
			// ident is missing from the current dictionary.
			get { return fallbackCompanyIdent == null || !companies.TryGetValue(fallbackCompanyIdent, out var name) ? null : name; }
			set {
				// Takes the key of the first entry whose value equals the given one; a value not
				// in the dictionary, such as null, gives a default pair and so clears the ident.
				fallbackCompanyIdent = companies.FirstOrDefault(p => p.Value.Equals(value)).Key;
				NotifyPropertyChanged("FallbackCompany");
			}
		}

		public ICommand AddUploadPathCommand => addUploadPathCommand;

		public ICommand RemoveAccountCommand => removeAccountCommand;

		public IAsyncCommand CheckCredentialsCommand => checkCredentialsCommand;

		internal TachoSyncAccountSettings Model =>
			new TachoSyncAccountSettings(Credentials.Model, DownloadPath.Model,
					UploadPaths.Select(o => o.Model).ToList()) {
				Companies = this.companies,
				CompanyOffsets = this.model.CompanyOffsets,
				FallbackCompanyIdent = this.fallbackCompanyIdent
			};

		public bool IsMarkedToRemove {
			get => isMarkedToRemove;
			set {
				isMarkedToRemove = value;
				NotifyPropertyChanged("IsMarkedToRemove");
			}
		}

		public bool IsLoadingCompanies {
			get => isLoadingCompanies;
			set {
				isLoadingCompanies = value;
				NotifyPropertyChanged("IsLoadingCompanies");
			}
		}

		internal TachoSyncAccountSettingsViewModel(ProxySettingsViewModel proxySettings, CancellationToken cancellationToken, ILogger logger) :
				this(new TachoSyncAccountSettings(), proxySettings, cancellationToken, logger) { }

		internal TachoSyncAccountSettingsViewModel(TachoSyncAccountSettings model, ProxySettingsViewModel proxySettings, CancellationToken cancellationToken, ILogger logger)
		{
			this.model = model;
			// A missing dictionary becomes an empty one, so CompanyTokens and FallbackCompany can
			// use it without null checks.
			this.companies = model.Companies ?? new Dictionary<string, string>();
			this.fallbackCompanyIdent = model.FallbackCompanyIdent;

			Credentials = new CredentialsViewModel(model.Credentials, logger);
			Credentials.PropertyChanged += CredentialsChanged;

			DownloadPath = new PathViewModel(model.DownloadPath);
			DownloadPath.PropertyChanged += PathChanged;

			UploadPaths = new ObservableCollection<PathViewModel>();
			// Subscribed before the rows below are added, so each row gets its PathChanged handler
			// through UploadPathsChanged.
			UploadPaths.CollectionChanged += UploadPathsChanged;

			// At least one upload row always exists, and each row gets a delegate reporting
			// whether more than one row is present.
			if (model.UploadPaths.Count == 0)
				UploadPaths.Add(new PathViewModel(new Directory(null), () => UploadPaths.Count > 1));
			else
				foreach (var o in model.UploadPaths)
					UploadPaths.Add(new PathViewModel(o, () => UploadPaths.Count > 1));

			// Adding is allowed only while every row has a path, so this command never adds a
			// second empty row.
			addUploadPathCommand = new DelegateCommand(
					o => UploadPaths.Add(new PathViewModel(new Directory(null), () => UploadPaths.Count > 1)),
					o => !UploadPaths.Any(p => string.IsNullOrEmpty(p.Path)));

			// Sets IsMarkedToRemove only on an account view model passed as the parameter and
			// ignores any other parameter; the command is enabled only once OnParentChanged has
			// set canBeRemoved.
			removeAccountCommand = new DelegateCommand(o => {
				if (o is TachoSyncAccountSettingsViewModel account)
					account.IsMarkedToRemove = true;
			}, o => canBeRemoved);

			// Runs the credentials check and company load; it can execute only when a username is
			// given and the credentials are not yet valid.
			checkCredentialsCommand = new AsyncCommand(async () => {
				IsLoadingCompanies = true;
				try {
					var dialog = new CheckCredentialsDialogView(Credentials, proxySettings.Model);
					dialog.ShowDialog();

					// An empty password after the dialog ends the run and leaves the company list
					// unchanged.
					if (string.IsNullOrEmpty(Credentials.Password)) return;

					// Passes Model, a freshly built snapshot, to the fetch; a null result becomes
					// an empty dictionary, and ToDictionary throws on duplicate idents.
					companies = (await Credentials.GetCompaniesAsync(Model, proxySettings.Model, cancellationToken))
							?.ToDictionary(o => o.Ident, o => o.Token) ?? new Dictionary<string, string>();
					NotifyPropertyChanged("CompanyTokens");
					// A single company becomes the fallback automatically, for example one entry
					// {A: X} sets the ident to A.
					if (companies.Count == 1) FallbackCompany = companies.First().Value;
					// When the old ident is missing from the new list the getter yields null, and
					// setting null then clears the stale ident.
					if (string.IsNullOrEmpty(FallbackCompany) && !string.IsNullOrEmpty(fallbackCompanyIdent)) FallbackCompany = null;
				} finally {
					// Done in finally so the loading flag clears even when the dialog or the fetch
					// throws.
					IsLoadingCompanies = false;
				}
			}, () => !string.IsNullOrWhiteSpace(Credentials.Username) && !Credentials.IsValid);
		}

		private void UploadPathsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (!(sender is ObservableCollection<PathViewModel>)) return;
			switch (e.Action) {

			case NotifyCollectionChangedAction.Add:
				foreach (PathViewModel path in e.NewItems) {
					path.PropertyChanged += PathChanged;
				}
				// goto default shares the CanExecute refresh with the other actions.
				goto default;
			case NotifyCollectionChangedAction.Remove:
				foreach (PathViewModel path in e.OldItems) {
					path.PropertyChanged -= PathChanged;
				}
				goto default;
			case NotifyCollectionChangedAction.Reset:
			default:
				// Null-conditional because the constructor adds the first rows before
				// addUploadPathCommand is assigned.
				addUploadPathCommand?.RaiseCanExecuteChanged();
				break;
			}
		}

		private void PathChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts only to Path changes; this handler serves both the download path and every
			// upload row.
			if (!(sender is PathViewModel path) || !e.PropertyName.Equals(nameof(PathViewModel.Path))) return;

			// Download Path Changed
			if (path.Equals(DownloadPath)) {
				if (string.IsNullOrEmpty(path.Path)) return;
				// Check for duplicated paths
				if (UploadPaths.Any(p => path.Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase))) {
					SettingsViewModel.ShowDuplicatedUploadPathDialog(Credentials.Username);
					// If setting Path raises PropertyChanged again, the re-entry stops at the
					// empty check above.
					path.Path = null;
				} else {
					NotifyPropertyChanged("DownloadPath");
				}
				return;
			}

			// Upload Path Changed
			// Remove Upload Path if Empty
			if (string.IsNullOrEmpty(path.Path)) {
				// The last row is kept even when empty, matching the constructor's
				// at-least-one-row rule.
				if (UploadPaths.Count > 1)
					UploadPaths.Remove(path);
			}
			else {
				// Check for duplicated paths
				if (path.Path.Equals(DownloadPath.Path, StringComparison.OrdinalIgnoreCase)) {
					SettingsViewModel.ShowDuplicatedDownloadPathDialog(Credentials.Username);
					path.Path = null;
				}
				else if (UploadPaths.Except(new[] { path }).Any(p => path.Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase))) {
					SettingsViewModel.ShowDuplicatedUploadPathDialog(Credentials.Username);
					path.Path = null;
				} else {
					NotifyPropertyChanged("UploadPaths");
				}
			}
			// Runs after every upload-row branch, so adding is re-enabled once an empty row gets a
			// path and blocked again after a duplicate is cleared.
			addUploadPathCommand?.RaiseCanExecuteChanged();
		}

		private void CredentialsChanged(object sender, PropertyChangedEventArgs e)
		{
			checkCredentialsCommand?.RaiseCanExecuteChanged();
		}

		internal void OnParentChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!(sender is SettingsViewModel settings)) return;
			// Only the parent's CanRemoveAccount change is copied to canBeRemoved and refreshes
			// the remove command; other properties are ignored.
			if (e.PropertyName == "CanRemoveAccount") {
				canBeRemoved = settings.CanRemoveAccount;
				removeAccountCommand?.RaiseCanExecuteChanged();
			}
		}
	}
}
