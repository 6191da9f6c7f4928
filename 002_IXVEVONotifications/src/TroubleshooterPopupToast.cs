namespace IXVEVO.Notifications;


using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using IXVEVO.Notifications.Library;
using Windows.UI.Notifications;
using ToastNotification = Windows.UI.Notifications.ToastNotification;
using log4net;
using Pinvoke = IXVEVO.Notifications.Library.Pinvoke.Notifications;
using System.Reflection;
using System.Linq;
using static IXVEVO.Notifications.Library.TroubleshooterPopup;
using IXVEVO.Notifications.Resources;
using System;

public static class TroubleshooterPopupToast
{
	public const string TAG_BASE = "hp-popup-base";
	private const string GROUP = "HPConsentNotification";

	// Take action based on notification arguments
	private static readonly Dictionary<string, Action<ToastNotificationActivatedEventArgsCompat>> actionRouter = new()
	{
		{ "activate", Accept },
		{ "download", Download },
		{ "snooze", Snooze },
		{ "reschedule", Reschedule },
		{ "return", Return },
		{ "exit", Exit },
		{ "learn", Learn }
	};
	private static readonly Uri imageUri = new(
				Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images", @"hphero2.png"));

	private static readonly Uri activateUri = new(
				Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images", @"Circle-Tick.png"));

	private static readonly Uri snoozeUri = new(
				Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Resources\Images", @"Clock.png"));

	/// <summary>
	/// Run.
	/// </summary>
	public static void Run()
	{

		// Get or create registry keys
		Library.TroubleshooterPopup.CreateCurrentUserKeys();

		// Checks if the notification should be displayed
		if (CanShowPopup())
		{
			// Show notification
			ShowBaseNotif();
		}
	}

	public static void OnActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
	{
		// Obtain the arguments from the notification
		ToastArguments args = ToastArguments.Parse(toastArgs.Argument);
		// Only the first argument whose key is "action" is routed. Keys and values are lowered, so
		// matching ignores case, and the router keys must stay lowercase.
		foreach (KeyValuePair<string, string> pair in args)
		{
			if (pair.Key.ToLower() == "action")
			{
				var key = pair.Value.ToLower();
				// The value must be one of the router's keys; any other value has no handler.
				actionRouter[key](toastArgs);
				break;
			}
		}
		// Wait for action event handler to appropriately run
		System.Threading.Thread.Sleep(1000);

		// Tell the notification task to die
		Program.ExitNotification();
	}

	private static void Activate_OnClick(ToastNotification sender, object args)
	{
		DownloadNoRepeat();
	}

	/// <summary>
	/// Generate base content.
	/// </summary>
	private static ToastContentBuilder GenerateBaseContent(bool silent = false)
	{
		var content = new ToastContentBuilder()
			.AddHeroImage(imageUri)
			.AddHeader("Troubleshooter", Strings.troubleshooter_base_header, String.Empty)
			.AddText(Strings.troubleshooter_base_title)
			.AddText(Strings.troubleshooter_base_body)
			.AddAttributionText(Strings.troubleshooter_base_learn)
			.SetToastScenario(ToastScenario.Reminder)
			.AddButton(new ToastButton(Strings.consent_action_download, $"Action=download; Notification={Library.Constants.Service.TroubleshooterPopup}")
			{
				ImageUri = activateUri.ToString(),
				ActivationType = ToastActivationType.Background,
				ActivationOptions = new()
				{
					AfterActivationBehavior = ToastAfterActivationBehavior.PendingUpdate
				}
			})
			.AddButton(new ToastButton(Strings.consent_action_snooze, $"Action=snooze; Notification={Library.Constants.Service.TroubleshooterPopup}")
			{
				ImageUri = snoozeUri.ToString(),
				ActivationType = ToastActivationType.Background,
				ActivationOptions = new()
				{
					AfterActivationBehavior = ToastAfterActivationBehavior.PendingUpdate
				}
			});

		// Is the notification silent?
		if (silent)
			content.AddAudio(new ToastAudio() { Silent = true });
		
		return content;
	}

	/// <summary>
	/// Generate confirmation content.
	/// </summary>
	private static ToastContentBuilder GenerateConfirmationContent()
	{
		var content = new ToastContentBuilder()
			.AddAudio(new ToastAudio() { Silent = true })
			.SetToastScenario(ToastScenario.Default)
			.SetToastDuration(ToastDuration.Short);

		return content
			.AddHeroImage(imageUri)
			.AddText(Strings.consent_confirm_title)
			.AddButton(Strings.consent_action_okay, ToastActivationType.Background, $"Action=exit; Notification={Library.Constants.Service.TroubleshooterPopup}");
	}

	/// <summary>
	/// Generate snooze content.
	/// </summary>
	private static ToastContentBuilder GenerateSnoozeContent()
	{
		var content = new ToastContentBuilder()
			.AddAudio(new ToastAudio() { Silent = true })
			.SetToastScenario(ToastScenario.Reminder);

		return content
			.AddHeroImage(imageUri)
			.AddText(Strings.troubleshooter_consent_reminder)
			.AddToastInput(new ToastSelectionBox("time")
			{
				DefaultSelectionBoxItemId = "hour",
				Items =
				{
					new ToastSelectionBoxItem(id: "hour", content: Strings.consent_reminder_hour),
					new ToastSelectionBoxItem(id: "day", content: Strings.consent_reminder_day),
					new ToastSelectionBoxItem(id: "week", content: Strings.consent_reminder_week),
					new ToastSelectionBoxItem(id: "never", content: Strings.consent_reminder_never)
				}
			})
			.AddButton(Strings.consent_action_okay, ToastActivationType.Background, $"Action=reschedule; Notification={Library.Constants.Service.TroubleshooterPopup}")
			.AddButton(new ToastButton(Strings.consent_action_back, $"Action=return; Notification={Library.Constants.Service.TroubleshooterPopup}")
			{
				ActivationType = ToastActivationType.Background,
				ActivationOptions = new()
				{
					AfterActivationBehavior = ToastAfterActivationBehavior.PendingUpdate
				}
			});
	}

	/// <summary>
	/// Show toast notification.
	/// </summary>
	private static void ShowToast(ToastContentBuilder toast)
	{
		CustomizeToast toasts = null;
		try
		{
			// Every toast shares one tag and group, so each new toast replaces the previous one
			// instead of stacking.
			toasts = new CustomizeToast((ToastNotification _toast) =>
			{
				_toast.Tag = TAG_BASE;
				_toast.Group = GROUP;
				_toast.ExpiresOnReboot = true;
				_toast.SuppressPopup = false;
				_toast.NotificationMirroring = NotificationMirroring.Disabled;
				_toast.Priority = ToastNotificationPriority.Default;
				return;
			});
			toast.Show(toasts);
		}
		catch {
			// Retry without ExpiresOnReboot, so the toast still shows if setting that property
			// throws.
			toasts = new CustomizeToast((ToastNotification _toast) =>
			{
				_toast.Tag = TAG_BASE;
				_toast.Group = GROUP;
				_toast.SuppressPopup = false;
				_toast.NotificationMirroring = NotificationMirroring.Disabled;
				_toast.Priority = ToastNotificationPriority.Default;
				return;
			});
			toast.Show(toasts);
		}
		
	}

	/// <summary>
	/// Show troubleshooter "base" notification.
	/// </summary>
	public static void ShowBaseNotif(bool silent = false, int delay = 1)
	{
		// Show toast
		ShowToast(GenerateBaseContent(silent));
		// Wait for callbacks
		System.Threading.Thread.Sleep(delay * 1000);
	}

	/// <summary>
	/// Show troubleshooter confirmation notification.
	/// </summary>
	private static void ShowConfirmationNotif()
	{
		ShowToast(GenerateConfirmationContent());
	}

	/// <summary>
	/// Show troubleshooter snooze notification.
	/// </summary>
	private static void ShowSnoozeNotif()
	{
		ShowToast(GenerateSnoozeContent());
	}

	/// <summary>
	/// Notification was activated (accept button pressed).
	/// </summary>
	private static void Accept(ToastNotificationActivatedEventArgsCompat args)
	{
		// Write consent state
		using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
		{
			userKey.SetValue(Library.TroubleshooterPopup.Constants.R_CONSENT_STATE, Library.TroubleshooterPopup.Constants.ConsentState.Accepted);
			EventLog.WriteEntry("Application", "Wrote user accepted response successfuly.", EventLogEntryType.Information);
		}
		ShowConfirmationNotif();

	}
	/// <summary>
	/// Notification was activated (download button pressed).
	/// </summary>
	private static void Download(ToastNotificationActivatedEventArgsCompat args)
	{
		// Write consent state
		SetConsentState(Library.TroubleshooterPopup.Constants.ConsentState.Downloaded);
		using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
		{
			// Stored as a UTC text timestamp in day-month-year order, not as a day count, whatever
			// the value name suggests.
			userKey.SetValue(Library.TroubleshooterPopup.Constants.R_REAPPEAR_AFTER, DateTime.UtcNow.ToString("dd-MM-yyyy HH:mm:ss"));
		}
		try
		{
			// A false result, from either a failed HTTP request or an exception, falls back to
			// opening the download page in the default browser.
			if (!DownloadHCApp())
			{
				string url = "https://www.vendor-service.example/software";
				var proc = new Process { StartInfo = { FileName = url, UseShellExecute = true } };
				proc.Start();
				using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
				{
					// The reappear timestamp is removed again when falling back to the browser, so
					// only a completed download keeps it.
					userKey.DeleteValue(Library.TroubleshooterPopup.Constants.R_REAPPEAR_AFTER);
				}
			}
		}
		finally
		{
			// Toasts are uninstalled whether or not the download or the browser launch succeeded.
			Exit(args);
		}
		
	}

	/// <summary>
	/// For IXVEVO Co-Insights.
	/// </summary>
	private static bool DownloadHCApp()
	{
		bool res = false;
		// Try to get the local downloads folder path
		string downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
		// If the user downloads folder does't exist then try to get the desktop path
		if (!Directory.Exists(downloadsPath))
		{
			// The Downloads folder is tried first, then the Desktop, then the temp folder, and the
			// first that exists is used.
			string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

			if (Directory.Exists(desktopPath))
			{
				// Try to the desktop folder for download
				downloadsPath = desktopPath;
			}
			else
			{
				// If not available, get the default temp folder path 
				downloadsPath = Path.GetTempPath();
			}
		}
		try
		{
			res = DownloadZip(downloadsPath);

		}
		catch (Exception ex)
		{
			LogManager.GetLogger(typeof(TroubleshooterPopupToast)).Error(ex.Message);
		}
		return res;
	}
	private static bool DownloadZip(string downloadsPath)
	{
		bool res = false;
		// The zip and the extract folder sit side by side in the chosen folder and are replaced on
		// every run.
		var zipPath = Path.Combine(downloadsPath, "HPInsightsHealthChecker.zip");
		var extractPath = Path.Combine(downloadsPath, "HPInsightsHealthChecker");
		try
		{
			// Check if File already exists
			if (File.Exists(zipPath))
				File.Delete(zipPath);

			// Blocks on the async download. The result reflects only the HTTP download, because
			// unzip and Explorer failures are swallowed in their own helpers.
			res = DownloadFileAsync(AppDownloadLink(), zipPath).Result;
			// Unzip files
			UnzipFile(zipPath, extractPath);

			// Open in explorer
			OpenInExplorer(extractPath);

		}
		catch { }

		return res;
	}

	private static void UnzipFile(string zipPath, string extractPath)
	{
		try
		{
			// Clean folder if it already exists
			if (Directory.Exists(extractPath))
				Directory.Delete(extractPath, true);

			Directory.CreateDirectory(extractPath);
			ZipFile.ExtractToDirectory(zipPath, extractPath);
		}
		catch { }
	}

	private static void OpenInExplorer(string path)
	{
		try
		{
			// Open folder
			Process.Start(
				new ProcessStartInfo()
				{
					FileName = "explorer",
					Arguments = "\"" + path + "\"",
					UseShellExecute = true
				}
			).WaitForExit();
		}
		catch { }
	}

	private static string AppDownloadLink()
	{
		string baseUrl = "https://downloads.vendor-service.example/";

		string env = "production";
		return baseUrl + env + "/HPInsightsHealthChecker/HPInsightsHealthChecker.zip";
	}
	

	private static async System.Threading.Tasks.Task<bool> DownloadFileAsync(string url, string outputPath)
	{
		var res = false;
		try
		{
			using (HttpClient client = new HttpClient())
			using (HttpResponseMessage response = await client.GetAsync(url))
			{
				// The status is captured before EnsureSuccessStatusCode throws, so a non-success
				// response returns false and the throw is only logged.
				res = response.IsSuccessStatusCode;
				response.EnsureSuccessStatusCode();
				using (Stream contentStream = await response.Content.ReadAsStreamAsync())
				using (Stream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
				{
					await contentStream.CopyToAsync(fileStream);
				}
			}
		}
		catch (Exception ex)
		{
			LogManager.GetLogger(typeof(TroubleshooterPopupToast)).Error(ex);
		}
		return res;
	}

	/// <summary>
	/// Records the Downloaded state and then opens the download page; a failure to launch the
	/// browser is ignored.
	/// </summary>
	private static void DownloadNoRepeat()
	{
		// Write consent state
		SetConsentState(Library.TroubleshooterPopup.Constants.ConsentState.Downloaded);
		string url = "https://www.vendor-service.example/software";
		try
		{
			// Shell execution lets the URL open in the default browser.
			var proc = new Process { StartInfo = { FileName = url, UseShellExecute = true } };
			proc.Start();
		}
		catch
		{ }
	}

	/// <summary>
	/// Notification was snoozed.
	/// </summary>
	private static void Snooze(ToastNotificationActivatedEventArgsCompat args)
	{
		// Write consent state
		try
		{
			using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
			{
				// Retrieve the value of TroubleshooterPopupSnoozeCounter
				object counterValue = userKey.GetValue(Library.TroubleshooterPopup.Constants.R_SNOOZE_COUNTER);

				// If the counter value is null, initialize it to 1
				if (counterValue == null)
				{
					EventLog.WriteEntry("Application", "Snooze Counter initialized to 1", EventLogEntryType.Information);
					userKey.SetValue(Library.TroubleshooterPopup.Constants.R_SNOOZE_COUNTER, 1, RegistryValueKind.DWord);
				}
				else
				{
					// Parse the counter value to an integer
					if (int.TryParse(counterValue.ToString(), out int count))
					{
						// Increment the counter by 1
						EventLog.WriteEntry("Application", "Snooze Counter incremented by 1", EventLogEntryType.Information);
						// The stored value is parsed from its text form, so both DWORD and string
						// values are accepted; unparsable text resets the counter to 1.
						userKey.SetValue(Library.TroubleshooterPopup.Constants.R_SNOOZE_COUNTER, count + 1, RegistryValueKind.DWord);
					}
					else
					{
						// Handle the case where the value is not a valid integer
						EventLog.WriteEntry("Application", "Snooze Counter value is not a valid integer, resetting it to 1", EventLogEntryType.Error);
						userKey.SetValue(Library.TroubleshooterPopup.Constants.R_SNOOZE_COUNTER, 1, RegistryValueKind.DWord);
					}
				}
			}
		}
		catch(Exception ex)
		{
			EventLog.WriteEntry("Application", "Exception in incrementing snooze counter " + ex.Message, EventLogEntryType.Error);
		}
		// The snooze picker is shown even if updating the counter failed.
		ShowSnoozeNotif();
	}

	/// <summary>
	/// Notification reschedule after snooze (OK).
	/// </summary>
	private static void Reschedule(ToastNotificationActivatedEventArgsCompat args)
	{
		try
		{
			// Only "hour", "day" and "week" yield a duration; "never", an empty value or any other
			// id maps to null, and null is recorded below as a rejection, not a snooze.
			TimeSpan? duration = GetTimeSpan(args.UserInput["time"].ToString());
			// Never
			if (duration == null)
			{
				// Write user denial to registry
				using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
				{
					userKey.SetValue(Library.TroubleshooterPopup.Constants.R_CONSENT_STATE, Library.TroubleshooterPopup.Constants.ConsentState.Rejected);
					EventLog.WriteEntry("Application", "Wrote user rejected response successfuly.", EventLogEntryType.Information);
				}

				// Write user denial to policy registry
				using (RegistryKey policyKey = Registry.LocalMachine.OpenSubKey(Library.Constants.HK_NOTIF_CONSENT, true))
				{
					policyKey.SetValue(Library.TroubleshooterPopup.Constants.R_CONSENT_STATE, Library.TroubleshooterPopup.Constants.ConsentState.Rejected);
					EventLog.WriteEntry("Application", "Wrote user rejected response successfuly.", EventLogEntryType.Information);
				}
			}
			else
			{
				// Write snoozed state 
				using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
				{
					userKey.SetValue(Library.TroubleshooterPopup.Constants.R_CONSENT_STATE, Library.TroubleshooterPopup.Constants.ConsentState.Snoozed);
				}
				// Write snooze time
				using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(Library.Constants.HK_NOTIF, true))
				{
					// Example: snoozing for a day at 14:30:00 UTC on 3 May stores "04-05-YYYY
					// 14:30:00" (day first, 24-hour clock, UTC), where YYYY is the current year.
					userKey.SetValue(Library.TroubleshooterPopup.Constants.R_SNOOZED_UNTIL, (DateTime.UtcNow + duration)?.ToString("dd-MM-yyyy HH:mm:ss"));
					// The boxed TimeSpan is not a string or int, so it is written as its text
					// form, e.g. "01:00:00" for an hour, "1.00:00:00" for a day or "7.00:00:00"
					// for a week.
					userKey.SetValue("TroubleshooterPopupSnoozeDuration", duration);
					EventLog.WriteEntry("Application", "Wrote user snooze response successfuly.", EventLogEntryType.Information);
				}
			}
		}
		catch
		{
		} finally { ToastNotificationManagerCompat.Uninstall(); } // Run uninstall for toasts
	}

	/// <summary>
	/// Notification was activated (back button pressed).
	/// </summary>
	private static void Return(ToastNotificationActivatedEventArgsCompat args)
	{
		// Re-shows the base toast silently so that going back from the snooze screen does not play
		// the reminder sound again.
		ShowBaseNotif(silent: true, delay: 1);
	}

	/// <summary>
	/// Notification was activated (OK button pressed).
	/// </summary>
	private static void Exit(ToastNotificationActivatedEventArgsCompat args)
	{
		// Overkill, but just to be safe
		ToastNotificationManagerCompat.Uninstall();
	}

	/// <summary>
	/// Notification was activated (learn link button pressed).
	/// </summary>
	private static void Learn(ToastNotificationActivatedEventArgsCompat args)
	{
		string url = "https://www.vendor.example/active-care";

		try
		{
			var proc = new Process { StartInfo = { FileName = url, UseShellExecute = true } };
			proc.Start();
		}
		finally
		{
			// The base toast is shown again even if the browser failed to launch.
			ShowBaseNotif();
		}
	}

	/// <summary>
	/// Convert "time" to TimeSpan.
	/// </summary>
	/// <param name="time">String to convert</param>
	/// <returns>The appropriate TimeSpan</returns>
	private static TimeSpan? GetTimeSpan(string time)
	{
		// A null or empty selection counts the same as "never".
		if (String.IsNullOrEmpty(time))
			return null;

		switch (time.ToLower())
		{
			case "hour":
				return TimeSpan.FromHours(1);
			case "day":
				return TimeSpan.FromDays(1);
			case "week":
				return TimeSpan.FromDays(7);
			default:
				return null;
		}
	}

	/// <summary>
	/// Should the notification be shown?
	/// </summary>
	/// <returns>Notification should be shown</returns>
	internal static bool CanShowPopup()
	{
		// Notification can be shown by default
		var canShowPopup = true;

		// HPServiceScanNotification Preconditions
		try
		{
			// History check (to verify that another ToastNotification is not being displayed or cached)
			canShowPopup = !ToastNotificationManagerCompat.History.GetHistory().Any()
				// User driven focus enabled
				&& Pinvoke.CanShowToastInCurrentWindowState()
				//focus assist is not on
				&& Pinvoke.IsFocusAssistDisabled();
		}
		catch (Exception ex)
		{
			EventLog.WriteEntry("Application",
				$"IXVEVO Services Scan Notification failed for TroubleshooterCampaignToast. Message:" +
				$"\n{ex.Message}\n", EventLogEntryType.Error);
			// Any failure while checking the preconditions suppresses the popup instead of showing
			// it.
			return false;
		}

		// Preconditions ok
		return canShowPopup;
	}
}
