/*
 * Code-behind for a sidebar drawer where the user signs in a primary Entra account, adds or
 * removes further accounts, signs out or opens the account page. The drawer opens when the event
 * service raises its open command. The handler is attached at initialization and detached on
 * disposal. Login and add-account report their outcome as app-service messages and log unexpected
 * exceptions.
 */
using PriveRex.Managers;
using PriveRex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PriveRex.Shared.Sidebars
{
	public partial class EntraAccounts: ComponentBase, IAsyncDisposable
	{
		[Inject] private NavigationManager NavigationManager { get; set; } = null!;
		[Inject] private TelemetryClient TelemetryClient { get; set; } = null!;
		[Inject] private ILogger<EntraAccounts> Logger { get; set; } = null!;
		[Inject] private AccountManager AccountManager { get; set; } = null!;
		[Inject] private EntraAuthService EntraAuthService { get; set; } = null!;
		[Inject] private EventService EventService { get; set; } = null!;
		[Inject] private AppService AppService { get; set; } = null!;
		[Inject] private AppSettingsManager AppSettingsManager { get; set; } = null!;



		private bool _showSidebar = false;
		private bool _loaded = false;
		private bool _loggingIn = false;

		/// <summary>
		/// Keeps the exact delegate that was subscribed, so DisposeAsync can unsubscribe that same
		/// instance; a fresh lambda would not match and the handler would stay attached.
		/// </summary>
		private Action? _openSidebarHandler;



		protected override void OnInitialized()
		{
			// Because the event is a plain Action, this async lambda runs fire-and-forget from the
			// raiser's side.
			_openSidebarHandler = async () =>
			{
				await OpenChanged(true);
			};

			EventService.OnCommandOpenEntraAccountSidebar += _openSidebarHandler;
		}

		public async ValueTask DisposeAsync()
		{
			EventService.OnCommandOpenEntraAccountSidebar -= _openSidebarHandler;
		}



		private async Task LoginPrimaryAccount()
		{
			try
			{
				// Stays true across the await and is cleared in finally whether login succeeds,
				// fails or throws.
				_loggingIn = true;

				var loginResponse = await AccountManager.LoginPrimaryAccount();

				if (loginResponse.Success)
				{
					AppService.ShowSuccessMessage("Entra account added successfully.");
				}
				else
				{
					AppService.ShowErrorMessage("Failed to login, please try again.");

				}

			}
			catch (AuthenticationException wae)
			{
				// Authentication errors show their own message unlogged; any other exception is
				// logged and gets a generic message.
				AppService.ShowErrorMessage(wae.Message);

			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Entra Sidebar - Failed to login with primary account");
				AppService.ShowErrorMessage("Failed to login, please try again.");

			}
			finally
			{
				_loggingIn = false;

			}
		}



		private async Task ViewAccount()
		{
			NavigationManager.NavigateTo("/account");
			await OpenChanged(false);
		}


		private async Task LogoutPrimaryAccount()
		{
			// No try/catch here or in RemoveAccount, so exceptions reach the caller.
			await AccountManager.LogoutPrimaryAccount();
		}



		private async Task AddAdditionalAccounts()
		{
			try
			{
				await AccountManager.AddNewAccount();
				AppService.ShowSuccessMessage("Account added successfully.");
			}
			catch(AuthenticationException wae)
			{
				AppService.ShowErrorMessage(wae.Message);
			}
			catch(Exception ex)
			{
				Logger.LogError(ex, "Entra Sidebar - Failed to add a new account");
				AppService.ShowErrorMessage("Failed to add a new account, please try again.");
			}
		}





		private async Task OpenChanged(bool isOpen)

		{
			// Opening takes two renders, first with _loaded set and the drawer still closed.
			// Closing skips that step and leaves _loaded true.
			if (isOpen)
			{
				_loaded = true;
				StateHasChanged();
				// Yields so the closed drawer is rendered before Open flips.
				await Task.Yield();
			}

			_showSidebar = isOpen;
			StateHasChanged();
		}

		private async Task RemoveAccount(Guid id)
		{
			await AccountManager.RemoveAccount(id);
		}




	}
}
