/*
 * Starts and ends the application. The constructor keeps it to a single instance. Startup sends
 * debug output to the console, clears the focus visual of content controls and hooks unhandled UI
 * exceptions. It then shows the main view bound to a new MainViewModel, and exit saves the user
 * settings.
 */
namespace MediaController
{
	using System;
	using System.Windows;
	using System.Diagnostics;
	using System.Net.NetworkInformation;
	
	using MediaController.Models;
	using MediaController.ViewModels;
	using MediaController.Views;

	using UPNPLib;
	using UPNPAVTOOLKITlib;
	using System.Windows.Controls;

	public partial class App : Application
	{
		public App()
		{
			WpfSingleInstance.Make("MediaController", this);
		}

		void OnStartup(object sender, StartupEventArgs e)
		{
			Debug.Listeners.Add(new TextWriterTraceListener(Console.Out));
			Debug.AutoFlush = true;

			// Overriding the metadata with null and Inherits removes the focus rectangle from
			// ContentControl and every control derived from it.
			FrameworkElement.FocusVisualStyleProperty.OverrideMetadata (typeof(ContentControl), 
			                                                           new FrameworkPropertyMetadata (null, FrameworkPropertyMetadataOptions.Inherits));
			this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
			
			// Global gets the application resources before the main view and its view model are
			// built.
			Global.Current.Resources = Resources;
			var mainView = new MainView();
			var viewModel = new MainViewModel();
			mainView.DataContext = viewModel;
			mainView.Show();
		}

		void OnExit(object sender, ExitEventArgs e)
		{
			Global.Current.UserSettings.SaveSettings();
		}

		private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			try
			{
				// The exception is logged and shown by the main view model's error notice; only a
				// failure inside this handler shows a message box.
				Global.Current.LogProvider.WriteEvent(e.Exception);
				MainViewModel vm = App.Current.MainWindow.DataContext as MainViewModel;
				if (vm != null)
				{
					vm.ShowException(e.Exception);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
			// The exception is marked handled even when logging or display fails, so the
			// application keeps running.
			e.Handled = true;
		}
	}
}
