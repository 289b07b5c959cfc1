/*
 * Shows an about window that fills two labels with the name and version of the assembly holding
 * this code, focuses the close button, and closes when that button is clicked.
 */
namespace LizardControl
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Reflection;

	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	public partial class About : System.Windows.Window
	{
		public About()
		{
			this.InitializeComponent();

			// The executing assembly is the one containing this class, so the labels show this
			// program's name and version.
			Assembly assembly = Assembly.GetExecutingAssembly();
			AssemblyName assemblyName = assembly.GetName();

			programName.Content = string.Format("Program name: {0}  ", assemblyName.Name);
			programVersion.Content = string.Format("Version: {0}", assemblyName.Version);

			button1.Focus();
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
