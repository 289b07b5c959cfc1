/*
 * Lets the user pick COM1 to COM9 and exposes the choice through portNo and bDoOpen once the
 * dialog closes. A combo entry's index equals its port number, so index 0 is the "COM?"
 * placeholder.
 */
namespace LizardControl
{
	using System.IO.Ports;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for ComPortSetup.xaml
	/// </summary>
	public partial class ComPortSetup : System.Windows.Window
	{
		private int _portNo;
		private bool _bDoOpen;

		public bool bDoOpen
		{
			get { return _bDoOpen; }
		}

		public int portNo
		{
			get { return _portNo; }
		}

		public ComPortSetup(int port_number)
		{
			this.InitializeComponent();
			_bDoOpen = false;

			comboBox1.Items.Clear();
			comboBox1.Items.Add("COM?");

			for (int n = 1; n < 10; n++)
				comboBox1.Items.Add(string.Format("COM{0}", n));

			// An invalid starting port falls back to 0, which selects the placeholder.
			if (MainWindow.IsValidComPort(port_number))
				_portNo = port_number;
			else
				_portNo = 0;

			comboBox1.SelectedIndex = portNo;
			button1.Focus();
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			_bDoOpen = false;
			selectPort();
			Close();
		}

		/// <summary>
		/// This is the only button that sets bDoOpen to true; button1 closes without changing the
		/// port or the flag.
		/// </summary>
		private void button3_Click(object sender, RoutedEventArgs e)
		{
			_bDoOpen = true;
			selectPort();
			Close();
		}

		/// <summary>
		/// Index 0 stores portNo as 0 but leaves DialogResult unset, so ShowDialog does not return
		/// true for the placeholder. For example, selecting "COM3" gives index 3 and sets
		/// DialogResult to true.
		/// </summary>
		private void selectPort()
		{
			_portNo = comboBox1.SelectedIndex;

			if(_portNo > 0)
				DialogResult = true;
		}
	}
}
