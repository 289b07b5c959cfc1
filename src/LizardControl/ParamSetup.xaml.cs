/*
 * Shows six speed sliders and two check boxes loaded from a Settings value, and writes every
 * change straight into the dialog's own copy. Because Settings is a struct, the caller's variable
 * is untouched; the edited values are read back through the settings property. OK sets
 * DialogResult to true, while Cancel leaves it unset.
 */
using System.Windows;
using System.Windows.Controls;

namespace LizardControl
{
    public partial class ParamSetup : Window
    {
        private Settings _settings;
        public Settings settings { get { return _settings; } }

 

        /// <summary>
        /// Assigning a slider a value different from its current one raises ValueChanged, so the
        /// handlers also fill the text blocks here.
        /// </summary>
        public ParamSetup(Settings settings)
        {
            InitializeComponent();
            _settings = settings;

            slider1.Value = _settings.zoomSpeed; 
            slider2.Value = _settings.focusSpeed;
            slider3.Value = _settings.tiltSpeed;
            slider4.Value = _settings.panSpeed;
            slider5.Value = _settings.led1Speed;
            slider6.Value = _settings.led2Speed;
            checkBox1.IsChecked = _settings.bShowTestData;
            checkBox2.IsChecked = _settings.bInhibitDemoMode;
            button1.Focus();
        }

        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's double is truncated, so 4.7 is stored as 4 while the text block shows
            // 4.7.
            _settings.zoomSpeed = (int)e.NewValue;
            textBlock1.Text = string.Format(" {0} ", slider1.Value);
        }
        private void slider2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.focusSpeed = (int)e.NewValue;
            textBlock2.Text = string.Format(" {0} ", slider2.Value);
        }

        private void slider3_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.tiltSpeed = (int)e.NewValue;
            textBlock3.Text = string.Format(" {0} ", slider3.Value);
        }

        private void slider4_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.panSpeed = (int)e.NewValue;
            textBlock4.Text = string.Format(" {0} ", slider4.Value);
        }

        private void slider5_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.led1Speed = (int)e.NewValue;
            textBlock5.Text = string.Format(" {0} ", slider5.Value);
        }

        private void slider6_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.led2Speed = (int)e.NewValue;
            textBlock6.Text = string.Format(" {0} ", slider6.Value);
        }

        /// <summary>
        /// With DialogResult unset, ShowDialog returns false.
        /// </summary>
        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value requires a two-state check box; a null IsChecked would throw here.
            _settings.bShowTestData = (sender as CheckBox).IsChecked.Value;
        }
        private void checkBox2_Checked(object sender, RoutedEventArgs e)
        {
            _settings.bInhibitDemoMode = (sender as CheckBox).IsChecked.Value;
        }

    }
}
