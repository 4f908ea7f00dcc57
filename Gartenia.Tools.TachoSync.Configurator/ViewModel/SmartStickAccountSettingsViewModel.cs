/*
 * Lets the user edit a smart stick account: credentials, an error path and a company map from
 * ident to token, with the fallback company stored by ident but shown by token. The check command
 * opens a credentials dialog. If a password is then present, it loads the companies using Model,
 * replaces the map and reconciles the fallback choice. IsLoadingCompanies is true for the
 * duration. The command is enabled only while the username is not blank and the credentials are
 * not valid, and any credential property change re-evaluates that.
 */
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
	public class SmartStickAccountSettingsViewModel : NotifyableBase
	{
		private readonly SmartStickAccountSettings model;

		private AsyncCommand checkCredentialsCommand;

		private bool isLoadingCompanies;

		private string fallbackCompanyIdent;

		private Dictionary<string, string> companies;

		public CredentialsViewModel Credentials { get; }

		public PathViewModel ErrorPath { get; }

		/// <summary>
		/// An empty entry comes first so "no company" can be chosen. For example, {"A":"t1"} gives
		/// ["", "t1"].
		/// </summary>
		public string[] CompanyTokens => new[] { string.Empty }.Concat(companies.Values).ToArray();

		public string FallbackCompany
		{
			get
			{
				// Returns null when no ident is set or the ident is no longer in the map.
				return fallbackCompanyIdent != null && companies.TryGetValue(fallbackCompanyIdent, out var value) ? value : null;
			}
			set
			{
				// Reverse lookup by token, taking the first match. With no match the default
				// pair's key is null, which clears the selection.
				fallbackCompanyIdent = companies.FirstOrDefault(p => p.Value.Equals(value)).Key;
				NotifyPropertyChanged(nameof(FallbackCompany));
			}
		}

		public IAsyncCommand CheckCredentialsCommand => checkCredentialsCommand;

		/// <summary>
		/// Built on each read, so GetCompaniesAsync receives the credentials as they are now.
		/// </summary>
		internal SmartStickAccountSettings Model => new SmartStickAccountSettings(Credentials.Model, ErrorPath.Model)
		{
			Companies = companies,
			FallbackCompanyIdent = fallbackCompanyIdent
		};

		public bool IsLoadingCompanies
		{
			get
			{
				return isLoadingCompanies;
			}
			set
			{
				isLoadingCompanies = value;
				NotifyPropertyChanged(nameof(IsLoadingCompanies));
			}
		}

		internal SmartStickAccountSettingsViewModel(ProxySettingsViewModel proxySettings, CancellationToken cancellationToken, ILogger logger)
			: this(new SmartStickAccountSettings(), proxySettings, cancellationToken, logger)
		{
		}

		internal SmartStickAccountSettingsViewModel(SmartStickAccountSettings model, ProxySettingsViewModel proxySettings, CancellationToken cancellationToken, ILogger logger)
		{
			this.model = model;
			// A missing map becomes empty so the lookups need no null checks.
			companies = model.Companies ?? new Dictionary<string, string>();
			fallbackCompanyIdent = model.FallbackCompanyIdent;
			Credentials = new CredentialsViewModel(model.Credentials, logger);
			Credentials.PropertyChanged += CredentialsChanged;
			ErrorPath = new PathViewModel(model.ErrorPath, null);
			checkCredentialsCommand = new AsyncCommand(async () =>
			{
				// The finally block resets this even if the dialog or the load throws.
				IsLoadingCompanies = true;
				try
				{
					new CheckCredentialsDialogView(Credentials, proxySettings?.Model).ShowDialog();
					if (!string.IsNullOrEmpty(Credentials.Password))
					{
						// A null result becomes an empty map. ToDictionary throws on a repeated
						// ident.
						this.companies = (await Credentials.GetCompaniesAsync(Model, proxySettings?.Model, cancellationToken))?.ToDictionary(o => o.Ident, o => o.Token) ?? new Dictionary<string, string>();
						NotifyPropertyChanged(nameof(CompanyTokens));
						// A single company is picked automatically.
						if (companies.Count == 1)
						{
							FallbackCompany = companies.First().Value;
						}
						// Handles an ident that is missing from the new map: assigning null finds
						// no match, so the stale ident becomes null.
						if (string.IsNullOrEmpty(FallbackCompany) && !string.IsNullOrEmpty(fallbackCompanyIdent))
						{
							FallbackCompany = null;
						}
					}
				}
				finally
				{
					IsLoadingCompanies = false;
				}
			}, () => !string.IsNullOrWhiteSpace(Credentials.Username) && !Credentials.IsValid, null);
		}

		private void CredentialsChanged(object sender, PropertyChangedEventArgs e)
		{
			// Any credential change can alter the command's enable condition.
			checkCredentialsCommand.RaiseCanExecuteChanged();
		}
	}
}
