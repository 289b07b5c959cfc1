/*
 * Runs the main window of a camera controller: keyboard input and a scripted demo write signed
 * speeds and commands into a shared parameter dictionary, and a display loop reads the values back
 * into arrows, gauges, LED bars and optional charts of raw test data. Two timers drive it. A
 * System.Timers.Timer fires every 50 ms, copies parameters on a pool thread and marshals the whole
 * display update onto the UI thread with Dispatcher.Invoke. A 32 ms DispatcherTimer on the UI
 * thread steps the demo script. Settings come from a text file beside the executable, read on a
 * worker thread; its ReadConfig_Event handler replaces the settings, opens the configured COM port
 * and sets the test-data visibility, and saving writes the same 'Key = value' lines the reader
 * parses.
 */
using System.Windows.Threading;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Threading;
using System;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using System.IO;
using System.Net.NetworkInformation;

namespace LizardControl
{
	public partial class MainWindow : System.Windows.Window
	{
		
		//#####################################################
		// member variables section
		//#####################################################
		
		#region [MEMBERS]

		const string configFileName = "LizardController-config";
		Stopwatch watch;
		const int N1 = 2715;
		const int N2 = 3764;
		
		/// <summary>
		/// Upper limits for speeds: readData rejects file values above them, and
		/// setCommandIntensity scales the 1–10 key intensity against them. LED speeds read from the
		/// file are checked against MAX_PAN_TILT_SPEED as well.
		/// </summary>
		const int MAX_PAN_TILT_SPEED = 24;
		const int MAX_ZOOM_SPEED = 8;
		const int MAX_FOCUS_SPEED = 8;
		// colors
		IndicatorBrush ledColor = new IndicatorBrush();
		
		
		/// <summary>
		/// Fires on the UI thread every 32 ms and runs dispatcherTimer_Tick, which steps the demo
		/// script.
		/// </summary>
		System.Windows.Threading.DispatcherTimer dispatcherTimer;
		/// <summary>
		/// Created in the constructor with sharedData and opened from the config handler or the COM
		/// menus; its open state drives the status bar and the Open/Close menu item.
		/// </summary>
		ComPort comPort;
		/// <summary>
		/// Exchange point shared with comPort: param holds one int per SharedData.ParamID, rawInput
		/// queues raw lines for the test-data list, and portStatus queues messages for the status
		/// bar.
		/// </summary>
		SharedData sharedData;
		/// <summary>
		/// Current user settings, replaced wholesale by the config reader and the setup dialog; the
		/// digit-key handler writes new speeds into it.
		/// </summary>
		Settings settings;
		/// <summary>
		/// Copies of shared parameters taken at the start of Timer1_Elapsed on the timer thread and
		/// read afterwards inside the UI delegate.
		/// </summary>
		int tiltSpeed, panSpeed, tiltEncoder, panEncoder;
		
		/// <summary>
		/// Receives an x position from the tilt encoder, plus adc0 and tiltSpeed, on every display
		/// tick while test data is shown; chart1X also places the sns1 marker.
		/// </summary>
		MyCharts.XYchart chart1;
		double chart1X = 0;
		
		MyCharts.XYchart chart2;
		double chart2X = 0;
		
		SignalFilters.LPFilter zoomFilter = new SignalFilters.LPFilter(100, 16e-3,2); 
		
		/// <summary>
		/// Start near mid-scale of the 0–1023 range until the first timer tick reads the IR1 and
		/// IR2 parameters.
		/// </summary>
		int adc0 = 512;
		int adc1 = 512;
		
		
		#endregion
		
		static int hitTest = 0;
		/// <summary>
		/// Time at which the current demo event's hold ends and the script moves on.
		/// </summary>
		DateTime dateTimeNext;
		/// <summary>
		/// Hard time limit of a demo run, set 75 minutes after entering.
		/// </summary>
		DateTime dateTimeEndDemo;
		/// <summary>
		/// Index into demoEvents of the event whose commands are written on each tick while the
		/// demo runs.
		/// </summary>
		int demoEventIndex = 0;
		/// <summary>
		/// Whole-script passes left before the demo exits; reset to 42 on every ENTER.
		/// </summary>
		int nDemoRepetitions = 42;
		
		/// <summary>
		/// Set to ENTER or EXIT by the D key and advanced by dispatcherTimer_Tick: ENTER becomes ON
		/// on the next tick, and EXIT writes event 0 once and becomes OFF.
		/// </summary>
		DemoModes demoMode = DemoModes.OFF;
				
		enum DemoModes
		{
			OFF,
			ENTER,
			ON,
			EXIT
		}
		
		/// <summary>
		/// One scripted step: dt is the number of seconds it is held; zoom, tilt, pan, led1 and
		/// led2 are signed speeds written to the matching speed params, and home is written to
		/// PARK.
		/// </summary>
		struct DemoEvent
		{
			public DemoEvent(int dt, int zoom, int tilt, int pan, int home, int led1, int led2)
			{
				this.dt = dt;
				this.zoom = zoom;
				this.tilt = tilt;
				this.pan = pan;
				this.home = home;
				this.led1 = led1;
				this.led2 = led2;
			}
			
			public int dt, zoom, tilt, pan, home, led1, led2;
		}
		
		/// <summary>
		/// Demo script of 29 steps whose holds add up to 84 seconds per pass, so 42 passes take
		/// about 59 minutes and normally end the demo before the 75-minute limit. The exit path
		/// writes event 0 once, so its all-zero values are what stop every axis and both LEDs when
		/// the demo ends.
		/// </summary>
		static DemoEvent[] demoEvents = new DemoEvent[] {
			
			new DemoEvent(2,  0, 0, 0,  0, 0, 0),	// idle 2 sec
			
			new DemoEvent(2,  0, 0, 1,  0, 0, 0),	
			new DemoEvent(2,  0, 0, 3,  0, 0, 0),	
			new DemoEvent(2,  0, 1, 5,  0, 0, 0),	
			new DemoEvent(2,  0, 3, 5,  0, 0, 0),
			new DemoEvent(4,  0, 5, 4,  0, 0, 0),	
			new DemoEvent(4,  0, 4, 0,  0, 0, 0),	
			
			new DemoEvent(3,  0, 0, 0,  0, 0, 0),	// idle 3 sec
			new DemoEvent(4,  0, 0, 0,  0, 4, 4),	
			new DemoEvent(4,  0, 0, 0,  0, -8, -8), 	
			new DemoEvent(2,  -3, 0, 0,  0, 0, 0),

			new DemoEvent(2,  0, 0, 0,  0, 0, 0),	// idle 2 sec

			new DemoEvent(4,  3, 0, 0,  0, 0, 0),	
			new DemoEvent(1,  0, 0, 0,  1, 0, 0),	// go home


			new DemoEvent(5,  0, 0, 0,  0, 0, 0),	// idle 5 sec

			new DemoEvent(2,  0, 0, -1,  0, 0, 0),	
			new DemoEvent(2,  0, 0, -3,  0, 0, 0),	
			new DemoEvent(2,  0, -1, -5,  0, 0, 0),	
			new DemoEvent(2,  0, -3, -5,  0, 0, 0),
			new DemoEvent(4,  0, -5, -4,  0, 0, 0),	
			new DemoEvent(4,  0, -4, 0,  0, 0, 0),	
			
			new DemoEvent(3,  0, 0, 0,  0, 0, 0),	// idle 3 sec
			new DemoEvent(4,  0, 0, 0,  0, 4, 4),	
			new DemoEvent(4,  0, 0, 0,  0, -8, -8), 	
			new DemoEvent(2,  -3, 0, 0,  0, 0, 0),
						
			new DemoEvent(2,  0, 0, 0,  0, 0, 0),	// idle 2 sec
			new DemoEvent(4,  3, 0, 0,  0, 0, 0),	

			new DemoEvent(1,  0, 0, 0,  1, 0, 0),	// go home

			new DemoEvent(5,  0, 0, 0,  0, 0, 0)	// idle 5 sec
			
		};
		
		// shows or hide the Test data if the
		// bShowTestData flag is set or reset
		private void showOrHideTestData()
		{
			// Touches controls, so it must run on the UI thread; ConfigFileWasRead_Event reaches
			// it through Dispatcher.Invoke. Unchecking the stop box lets the next display tick set
			// comPort.bLog true and resume filling listBox2.
			if (settings.bShowTestData)
			{
				checkBoxStop.IsChecked = false;
				
				
				labelRawInput.Visibility = Visibility.Visible;
				checkBox1.Visibility = Visibility.Visible;
				checkBoxStop.Visibility = Visibility.Visible;
				button_Clear.Visibility = Visibility.Visible;
				listBox2.Visibility = Visibility.Visible;
				canvas1.Visibility = Visibility.Visible;
				textBlock_Speed1.Visibility = Visibility.Visible;
				textBlock_HallSns1.Visibility = Visibility.Visible;
				textBlock_Encoder1.Visibility = Visibility.Visible;
				label_Speed1.Visibility = Visibility.Visible;
				label_HallSns1.Visibility = Visibility.Visible;
				label_Encoder1.Visibility = Visibility.Visible;
				canvas2.Visibility = Visibility.Visible;
				textBlock_Speed2.Visibility = Visibility.Visible;
				textBlock_HallSns2.Visibility = Visibility.Visible;
				textBlock_Encoder2.Visibility = Visibility.Visible;
				label_Speed2.Visibility = Visibility.Visible;
				label_HallSns2.Visibility = Visibility.Visible;
				label_Encoder2.Visibility = Visibility.Visible;
				// The wider window leaves room for both charts and their readouts; 880 below cuts
				// that area off.
				this.Width = 1240;
			}
			else
			{
				checkBoxStop.IsChecked = true;	// stop capturing data to improve performance

				labelRawInput.Visibility = Visibility.Hidden;
				checkBox1.Visibility = Visibility.Hidden;
				checkBoxStop.Visibility = Visibility.Hidden;
				button_Clear.Visibility = Visibility.Hidden;
				listBox2.Visibility = Visibility.Hidden;
				canvas1.Visibility = Visibility.Hidden;
				textBlock_Speed1.Visibility = Visibility.Hidden;
				textBlock_HallSns1.Visibility = Visibility.Hidden;
				textBlock_Encoder1.Visibility = Visibility.Hidden;
				label_Speed1.Visibility = Visibility.Hidden;
				label_HallSns1.Visibility = Visibility.Hidden;
				label_Encoder1.Visibility = Visibility.Hidden;
				canvas2.Visibility = Visibility.Hidden;
				textBlock_Speed2.Visibility = Visibility.Hidden;
				textBlock_HallSns2.Visibility = Visibility.Hidden;
				textBlock_Encoder2.Visibility = Visibility.Hidden;
				label_Speed2.Visibility = Visibility.Hidden;
				label_HallSns2.Visibility = Visibility.Hidden;
				label_Encoder2.Visibility = Visibility.Hidden;
				this.Width = 880;
			}
		}
		
		/// <summary>
		/// Shows the direction of a signed command: negative lights the left arrow, positive the
		/// right one, zero hides both. For example a TILT_SPEED of -12 shows only the left tilt
		/// arrow.
		/// </summary>
		void setCmdArrows(System.Windows.Shapes.Path left, System.Windows.Shapes.Path right, int value)
		{
			if (value<0)
			{
				left.Visibility = Visibility.Visible;
				right.Visibility = Visibility.Hidden;
			}
			else if (value>0)
			{
				left.Visibility = Visibility.Hidden;
				right.Visibility = Visibility.Visible;
			}
			else
			{
				left.Visibility = Visibility.Hidden;
				right.Visibility = Visibility.Hidden;
			}
		}
		
		//################################################################
		// Main program loop
		//################################################################
		
		
		// Timer1 function is called in a separate thread
		private void Timer1_Elapsed(object sender, ElapsedEventArgs e)
		{
			
			// Elapsed is raised on a thread-pool thread, so this part only reads shared data; all
			// control access happens inside the Dispatcher.Invoke below, which blocks this thread
			// until the UI thread has run the delegate at ApplicationIdle priority.
			watch.Restart();
			
			// The copy in sharedData is fresh but needs to be taken into the C# scope.
			
			tiltSpeed = sharedData.param[(int)SharedData.ParamID.ANGLE_SPEED1];
			panSpeed = sharedData.param[(int)SharedData.ParamID.ANGLE_SPEED2];
			adc0 = sharedData.param[(int)SharedData.ParamID.IR1];
			adc1 = sharedData.param[(int)SharedData.ParamID.IR2];
			tiltEncoder = sharedData.param[(int)SharedData.ParamID.ENCODER1];
			panEncoder = sharedData.param[(int)SharedData.ParamID.ENCODER2];
			
			// Scales the raw ANGLE_POS value by a fixed factor; the result rotates the gauge and
			// is shown rounded to whole degrees with F0.
			double tiltAngleDegress = 0.0048007861287285795;
			tiltAngleDegress *= sharedData.param[(int)SharedData.ParamID.ANGLE_POS1];
				
			double panAngleDegress = 0.0048007861287285795;
			panAngleDegress *= sharedData.param[(int)SharedData.ParamID.ANGLE_POS2];
				
			// call the Control Window function in the Window's thread
			
			this.Dispatcher.Invoke(
				new Action(
					() =>
					{
						
						// Arrows follow the commanded speeds whoever wrote them: keys, the demo
						// script or Window_Deactivated.
						setCmdArrows(ArrowLeft_Focus, ArrowRight_Focus, sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED]);
						setCmdArrows(ArrowLeft_Zoom, ArrowRight_Zoom, sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED]);
						
						setCmdArrows(ArrowLeft_Led1, ArrowRight_Led1, sharedData.param[(int)SharedData.ParamID.LED1_SPEED]);
						setCmdArrows(ArrowLeft_Led2, ArrowRight_Led2, sharedData.param[(int)SharedData.ParamID.LED2_SPEED]);
						
						setCmdArrows(ArrowLeft_Tilt, ArrowRight_Tilt, sharedData.param[(int)SharedData.ParamID.TILT_SPEED]);
						setCmdArrows(ArrowLeft_Pan, ArrowRight_Pan, sharedData.param[(int)SharedData.ParamID.PAN_SPEED]);
						
						// Positions are shown in hexadecimal, so 4096 displays as 1000, while the
						// sliders below take the same values as numbers.
						textBlock_Focus.Text = ( sharedData.param[(int)SharedData.ParamID.FOCUS_POS] ).ToString("X");
						textBlock_Zoom.Text = ( sharedData.param[(int)SharedData.ParamID.ZOOM_POS] ).ToString("X");
						
						// Values other than MANUAL and AUTO are shown as Unknown.
						int focusMode = sharedData.param[(int)SharedData.ParamID.FOCUS_MODE];
						switch (focusMode)
						{
							case (int)SharedData.FocusModes.MANUAL:
								textBlock_FocusMode.Text = "MANUAL";
								break;
							case (int)SharedData.FocusModes.AUTO:
								textBlock_FocusMode.Text = "AUTO";
								break;
							default:
								textBlock_FocusMode.Text = "Unknown";
								break;
						}
						
						slider_FocusPos.Value = sharedData.param[(int)SharedData.ParamID.FOCUS_POS];
						slider_ZoomPos.Value = sharedData.param[(int)SharedData.ParamID.ZOOM_POS];
						
						double led1 = sharedData.param[(int)SharedData.ParamID.LED1];
						progressBar_Led1.Value = led1;
						// Converts 0–1023 to a percentage: 1023 / 10.23 = 100, and 511 / 10.23 =
						// 49.95 truncates to 49. The clamp holds out-of-range values at 0 or 100,
						// while the progress bar still gets the raw value.
						int led1Per = (int) (led1 / (1023.0/100.0));
						led1Per = Math.Max(0, Math.Min(led1Per, 100));
						String strLed1Per = led1Per.ToString() + " %";
						textBlock_Led1.Text = strLed1Per;
						
						double led2 = sharedData.param[(int)SharedData.ParamID.LED2];
						progressBar_Led2.Value = led2;
						int led2Per = (int) (led2 / (1023.0/100.0));
						led2Per = Math.Max(0, Math.Min(led2Per, 100));
						String strLed2Per = led2Per.ToString() + " %";
						textBlock_Led2.Text = strLed2Per;
						
						gauge_TiltAngle.Rotation.Angle = tiltAngleDegress;
						gauge_PanAngle.Rotation.Angle = panAngleDegress;
						textBlock_TiltAngle.Text = tiltAngleDegress.ToString("F0") + "°";
						textBlock_PanAngle.Text = panAngleDegress.ToString("F0") + "°";
						
						// UPDATE_RATE is rewritten on every tick from checkBox1: 1 when checked, 0
						// when unchecked or indeterminate.
						sharedData.param[(int)SharedData.ParamID.UPDATE_RATE] = checkBox1.IsChecked == true ? 1 : 0;
						// IsChecked is nullable, and a null state leaves comPort.bLog as it was.
						// Because showOrHideTestData checks the stop box when test data is hidden,
						// this line turns logging off in that mode.
						if(checkBoxStop.IsChecked != null)
						{
							comPort.bLog = !checkBoxStop.IsChecked.Value;
								
						}
						
						if (settings.bShowTestData)
						{
							//------------------------------------------------------------------------
							// print the history of read RAW messages from LizardController
							//------------------------------------------------------------------------
							
							int n = 0;
							// Takes at most 10 raw lines per tick so one UI pass stays short, up
							// to about 200 lines a second at a 50 ms tick. While the stop box is
							// checked, lines are still dequeued but dropped.
							bool more = true;
							
							while
								(more && n < 10)
							{
								string buffer;
								
								more = sharedData.rawInput.TryDequeue(out buffer);
								
								if (more)
								{
									if (checkBoxStop.IsChecked == false || checkBoxStop.IsChecked == null)
									{
										listBox2.Items.Add(buffer);
		
										if (listBox2.Items.Count > 0)
										{
											// Caps the list at 500 entries by removing the oldest,
											// then scrolls to the newest.
											if (listBox2.Items.Count > 500)
												listBox2.Items.RemoveAt(0);
				
											listBox2.ScrollIntoView(listBox2.Items[listBox2.Items.Count - 1]);
					
										}
									}
		
								}
								
								n++;
							}

							//------------------------------------------------------------------------
							// update the chart for the TILT
							//------------------------------------------------------------------------		
							
							double encoderRoundSteps;
							// Maps the tilt encoder onto the canvas width with 0 at the centre. On
							// a 400-wide canvas, 3215 steps give 400*3215/6430 = 200, clamped to
							// ±200 and shifted by 200, so x = 400 at the right edge, and -3215
							// gives 0 at the left. Values beyond ±3215 stay at the edges.
							encoderRoundSteps = 3215;
							double chart1EncoderStepsTotal = 2 * encoderRoundSteps;
							
							double chart1Width = canvas1.ActualWidth;
							double chart1Half = chart1Width / 2;
							
							chart1X = chart1Width  * tiltEncoder / chart1EncoderStepsTotal;
							chart1X =  chart1Half + Math.Max(-chart1Half, Math.Min(chart1X, chart1Half));
	
							chart1.y1Max = 1023;
							chart1.y1Min = 0;
							
							chart1.draw(chart1X, adc0, tiltSpeed);
							
							//------------------------------------------------------------------------
							// update the chart for the PAN
							//------------------------------------------------------------------------
							encoderRoundSteps = 4264;
							// Same mapping for the pan encoder, with ±4264 steps spanning canvas2.
							double chart2EncoderStepsTotal = 2 * encoderRoundSteps;
							
							double chart2Width = canvas2.ActualWidth;
							double chart2Half = chart2Width / 2;
							
							chart2X = chart2Width  * panEncoder / chart2EncoderStepsTotal;
							chart2X =  chart2Half + Math.Max(-chart2Half, Math.Min(chart2X, chart2Half));

							chart2.y1Max = 1023;
							chart2.y1Min = 0;
							
							chart2.draw(chart2X, adc1, panSpeed);
							
							//------------------------------------------------------------------------
							// update the human factors rhs display for the PAN
							//------------------------------------------------------------------------
							
							double xe2SnsLineLength = 5;
							// Sets the sns2 marker height from adc1 with 0 at the bottom: ye2*adc1
							// + zs2 = h*(1 - adc1/1023) - 5. On a 200-high canvas, adc1 = 0 gives
							// 195 and 1023 gives -5. The 5 shifts both x and y by the marker line
							// length.
							double ye2 = - canvas2.ActualHeight / 1023;
							double zs2 = canvas2.ActualHeight - xe2SnsLineLength;
							sns2.Y = ye2 * adc1 + zs2;
							sns2.X = chart2X - xe2SnsLineLength;
							
							//------------------------------------------------------------------------
							// update the human factors lhs display for the TILT
							//------------------------------------------------------------------------
							
							double xeSnsLineLength = 5;
							// Same marker placement for sns1 on canvas1, using adc0 and chart1X.
							double ye = - canvas1.ActualHeight / 1023;
							double zs = canvas1.ActualHeight - xeSnsLineLength;
							sns1.Y = ye * adc0 + zs;
							sns1.X = chart1X - xeSnsLineLength;
							
							
							// update measured down sample speeds
							
							textBlock_Encoder1.Text = tiltEncoder.ToString();
							textBlock_HallSns1.Text = adc0.ToString();
							textBlock_Speed1.Text = tiltSpeed.ToString();
	
							textBlock_Encoder2.Text = panEncoder.ToString();
							textBlock_HallSns2.Text = adc1.ToString();
							textBlock_Speed2.Text = panSpeed.ToString();
						}
						
						
						// update the demo indicator
						
						textBlock_Demo.Visibility = ( demoMode == DemoModes.OFF ) ? Visibility.Hidden : Visibility.Visible;
						
						//--------------------------------------------------
						// Manage the COM status controls
						//--------------------------------------------------
						
						if (comPort.IsOpen()) 
						{
							// While the port is open, the setup menu is disabled, so the port
							// number can't change under an open port; the Open/Close item switches
							// its label.
							setup.IsEnabled = false;
							open_close.Header = "Cl_ose Port";
							open_close.IsEnabled = true;
						}
						else 
						{
							setup.IsEnabled = true;
							open_close.Header = "_Open Port";
							open_close.IsEnabled = true;
							// The Open item is disabled when settings.portNo is outside COM1–COM9,
							// so menu_ComPort_OpenClose_Click can't open the -1 default from the
							// menu.
							if(!IsValidComPort(settings.portNo))
								open_close.IsEnabled = false;
						}
						
						
						// status bar
						
						statusComPort.Text = comPort.StatusText();
						statusComPort_Led.Fill = comPort.IsOpen() ? ledColor.green : ledColor.red;
						
						// messages from the COM thread, such as a port that failed to open
						string portMessage;
						// Shows at most one queued port message per tick; further ones follow on
						// later ticks, about 50 ms apart.
						if (sharedData.portStatus.TryDequeue(out portMessage))
							statusMessage.Text = portMessage.Trim();
						
					}
				),
				System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				
			
			watch.Stop();
			
			long ms = watch.ElapsedMilliseconds;
			ms.ToString();
			
		}

		//################################################################
		// user configurations file
		//################################################################
		
		private string configFilePathAndName()
		{
			// The file sits beside the executable: the running assembly's folder, then
			// configFileName and .txt. If that folder can't be written, saveData throws and
			// SaveUserConfigurations reports it.
			DirectoryInfo dir = Directory.GetParent(Assembly.GetExecutingAssembly().Location);
			return dir.FullName + "\\" + configFileName + ".txt";
		}
		
		/// <summary>
		/// Writes the settings on a new thread so the UI does not wait on disk; any exception from
		/// saveData ends in a message box marshalled to the UI thread.
		/// </summary>
		private void SaveUserConfigurations(Settings settings)
		{
			string fileName = configFilePathAndName();
			
			// write the file in a separate thread
			Thread writer = new Thread(() =>
			{
				try
				{
					saveData(fileName, settings);
				}
				catch
				{
					this.Dispatcher.Invoke(
						new Action(
							() =>
							{
								MessageBox.Show("The config file could not be saved:\n\n" + fileName, Title);
							}
						),
						System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				}
			});
			// Each save starts its own thread. Two saves in quick order could both open the same
			// file; the one that can't open it is reported, like a folder that can't be written.
			writer.Start();
		}
		
		/// <summary>
		/// Rewrites the whole file on each call, since StreamWriter without append truncates it.
		/// Each setting line uses the exact 'Key = value' prefix that readData matches, so renaming
		/// a key here makes the next read fall back to the default for it.
		/// </summary>
		private void saveData(string fileName, Settings settings)
		{
			using (StreamWriter sw = new StreamWriter(fileName))
			{
				sw.WriteLine("Lizard Controller user configurations:");
				sw.WriteLine("This file is automatically created  by the Lizard Controller program.");
				sw.WriteLine("");
				sw.WriteLine("You may change the values manually or delete the file.");
				sw.WriteLine("The program reads user settings from this file when it starts.");
				sw.WriteLine("Default settings are used if the file does not exist or was not found.");
				sw.WriteLine("");
				// The timestamp line has no '=', so readData skips it like the header lines.
				sw.WriteLine("LizardControl.exe created this file {0}", DateTime.Now.ToString());
				sw.WriteLine("___________________________________________________");
				
				// The port line is written only for COM1–COM9, so a file saved with no port
				// selected leaves portNo at the reader's default of -1.
				if (IsValidComPort(settings.portNo))
					sw.WriteLine("Serial Port = COM{0}", settings.portNo);
				
				sw.WriteLine("Zoom Speed = {0}", settings.zoomSpeed);
				sw.WriteLine("Focus Speed = {0}", settings.focusSpeed);
				sw.WriteLine("Pan Speed = {0}", settings.panSpeed);
				sw.WriteLine("Tilt Speed = {0}", settings.tiltSpeed);
				sw.WriteLine("LED1 Speed = {0}", settings.led1Speed);
				sw.WriteLine("LED2 Speed = {0}", settings.led2Speed);
				sw.WriteLine("Test Data Enable = {0}", settings.bShowTestData ? "Yes" : "No");
				sw.WriteLine("Demo Mode Inhibit = {0}", settings.bInhibitDemoMode ? "Yes" : "No");
				
				// Runs inside the using block, so the file stays open until the UI thread has
				// shown the status text.
				this.Dispatcher.Invoke(
					new Action(
						() =>
						{
							statusMessage.Text = "Settings saved";
						}
					),
					System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
		}
		
		/// <summary>
		/// Starts readData on a new thread; the result arrives through ReadConfig_Event, raised on
		/// that thread.
		/// </summary>
		private void BeginReadUserConfigurations()
		{
			string fileName = configFilePathAndName();
			
			// read the file in a separate thread
			Thread reader = new Thread(() => readData(fileName));
			reader.Start();
		}
		
		/// <summary>
		/// Raised by readData on the reader thread after a successful parse; the constructor
		/// subscribes ConfigFileWasRead_Event to it.
		/// </summary>
		public event ReadConfig_EventHandler ReadConfig_Event;
		
		private void readData(string filename)
		{
			// defaults used for every item not found in the file
			Settings s = new Settings();
			// These defaults differ from the constructor's: pan and tilt are 2 here against 24
			// there, for example. They apply only when a file is actually read.
			s.portNo = -1;
			s.panSpeed = 2;
			s.tiltSpeed = 2;
			s.zoomSpeed = 1;
			s.focusSpeed = 1;
			s.led1Speed = 1;
			s.led2Speed = 1;
			s.bShowTestData = false;
			s.bInhibitDemoMode = true;
			
			// With no file, the method returns without raising ReadConfig_Event, so the window
			// keeps its current settings, opens no port and leaves test-data visibility unchanged.
			if (!File.Exists(filename))
			{
				this.Dispatcher.Invoke(
					new Action(
						() =>
						{
							MessageBox.Show("The config file was not found:\n\n" + filename, Title);
						}
					),
					System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				return;
			}
			
			try
			{
				using (StreamReader sr = new StreamReader(filename))
				{
					// Peek returns -1 at the end of the stream, which ends the loop.
					while (sr.Peek() >= 0)
					{
						string line = sr.ReadLine();
						int value = 0;
						bool valid = false;
						
						// value follows a single '=' and is a number, COMn, Yes or No
						int pos = line.IndexOf("=");
						// Only lines with a single '=' after the first character count, and the
						// checks run in order: a plain integer, then COMn, then a word starting
						// with Y, then N. So 'Zoom Speed = 5' gives 5 (TryParse accepts the
						// surrounding spaces), 'Serial Port = COM3' gives 3, '= Yes' gives 1 and
						// '= No' gives -1.
						if (pos > 0 && pos == line.LastIndexOf("="))
						{
							pos++;
							if (int.TryParse(line.Substring(pos), out value))
							{
								valid = true;
							}
							else if (line.Substring(pos).Contains("COM"))
							{
								pos = line.IndexOf("COM", pos);
								valid = int.TryParse(line.Substring(pos + 3), out value);
							}
							else if (line.Substring(pos).Contains("Y"))
							{
								pos = line.IndexOf("Y", pos);
								if (line.Substring(pos).StartsWith("Yes", StringComparison.OrdinalIgnoreCase))
								{
									value = 1;
									valid = true;
								}
							}
							else if (line.Substring(pos).Contains("N"))
							{
								pos = line.IndexOf("N", pos);
								if (line.Substring(pos).StartsWith("No", StringComparison.OrdinalIgnoreCase))
								{
									value = -1;
									valid = true;
								}
							}
						}
						
						// Keys match by prefix, ignoring case, and each value is range-checked; an
						// out-of-range value keeps the default. For example 'Pan Speed = 30' is
						// above 24 and leaves pan at 2.
						if (valid)
						{
							if (line.StartsWith("ZOOM SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_ZOOM_SPEED)
									s.zoomSpeed = value;
							}
							else if (line.StartsWith("FOCUS SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_FOCUS_SPEED)
									s.focusSpeed = value;
							}
							else if (line.StartsWith("PAN SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_PAN_TILT_SPEED)
									s.panSpeed = value;
							}
							else if (line.StartsWith("TILT SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_PAN_TILT_SPEED)
									s.tiltSpeed = value;
							}
							else if (line.StartsWith("LED1 SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_PAN_TILT_SPEED)
									s.led1Speed = value;
							}
							else if (line.StartsWith("LED2 SPEED =", StringComparison.OrdinalIgnoreCase))
							{
								if (value > 0 && value <= MAX_PAN_TILT_SPEED)
									s.led2Speed = value;
							}
							else if (line.StartsWith("Serial Port =", StringComparison.OrdinalIgnoreCase))
							{
								// Accepts a plain number as well as COMn, so 'Serial Port = 3'
								// acts like COM3.
								if (IsValidComPort(value))
									s.portNo = value;
							}
							else if (line.StartsWith("Test Data Enable =", StringComparison.OrdinalIgnoreCase))
							{
								// Yes (1) and No (-1) change the flag. A number also passes
								// because integers are parsed first: '= 1' acts as Yes and '= -1'
								// as No, while 0 or 2 are ignored.
								if (value == -1 || value == 1)
									s.bShowTestData = value == 1;
							}
							else if (line.StartsWith("Demo Mode Inhibit =", StringComparison.OrdinalIgnoreCase))
							{
								if (value == -1 || value == 1)
									s.bInhibitDemoMode = value == 1;
							}
						}
					}
				}
				
				// The handler runs here, on the reader thread inside the try. An exception it
				// throws, for example from comPort.Open, leads to the same 'could not be opened'
				// message as a read error.
				ReadConfig_Event(this, new ReadConfig_EventArgs(s, 10));
			}
			catch
			{
				this.Dispatcher.Invoke(
					new Action(
						() =>
						{
							MessageBox.Show("The config file could not be opened:\n\n" + filename + "\n\n....");
						}
					),
					System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
		}
		
		/// <summary>
		/// Ports 1 to 9 are accepted; 0, negatives such as the -1 default, and 10 or above return
		/// false.
		/// </summary>
		public static bool IsValidComPort(int x)
		{
			return x >= 1 && x <= 9;
		}
		
		//################################################################
		// initialize
		//################################################################
		public MainWindow()
		{
			InitializeComponent();
			
			watch = Stopwatch.StartNew();

			
			// The collections are created before comPort receives this same instance, so the
			// window and the port share one dictionary and the same queues.
			sharedData = new SharedData();
			sharedData.rawInput = new ConcurrentQueue<string>(); 
			// Every ParamID gets a 0 entry below. Reads elsewhere use the indexer, which on a
			// ConcurrentDictionary throws KeyNotFoundException for a missing key.
			sharedData.param = new ConcurrentDictionary<int, int>();
			sharedData.portStatus = new ConcurrentQueue<string>();
			
			// all SharedData variable must be initialized
			
			foreach( int i in Enum.GetValues(typeof(SharedData.ParamID)))
				
				sharedData.param.AddOrUpdate( i, 0, (key, oldValue) => oldValue );
			
			
			// default configurations
			
			settings.focusSpeed = MAX_FOCUS_SPEED;
			// These speeds stay in force until a config file is read, and stay if the file is
			// missing.
			settings.zoomSpeed = MAX_ZOOM_SPEED;
			settings.tiltSpeed = MAX_PAN_TILT_SPEED;
			settings.panSpeed = MAX_PAN_TILT_SPEED;
			settings.led1Speed = 12;
			settings.led2Speed = 12;
			settings.portNo = -1;
			settings.bInhibitDemoMode = true;
			settings.bShowTestData = false;
			
			// Subscribed here, before Window_Loaded starts the reader, so the first read's result
			// is received.
			ReadConfig_Event += this.ConfigFileWasRead_Event;
			
			//---------------------------------
			// Setup the real-time charts
			//---------------------------------

			chart1 = new MyCharts.XYchart( canvas1 );
			
			// Anything drawn beyond canvas1's bounds is clipped instead of covering other
			// controls.
			canvas1.ClipToBounds = true;
			
			chart2 = new MyCharts.XYchart( canvas2 );
			
			canvas2.ClipToBounds = true;
			
			//---------------------------------
			// Start timer loops
			//---------------------------------
			
			System.Timers.Timer chartTimer = new System.Timers.Timer();
			// The UI delegate in Timer1_Elapsed uses comPort, which is created further down. It
			// can't run before the constructor returns, because the constructor itself occupies
			// the UI thread.
			chartTimer.Interval = 50;
			chartTimer.Enabled = true;
			chartTimer.Elapsed += Timer1_Elapsed;
			
			
			// This timer gets called every 32 milliseconds
			
			this.dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
			this.dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
			// TimeSpan(days, hours, minutes, seconds, milliseconds) gives 32 ms.
			this.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0 , 32);
			this.dispatcherTimer.Start();
			
			//---------------------------------
			// Create the COM port interface 
			//---------------------------------
			
			comPort = new ComPort(sharedData);
			
			//---------------------------------
			// DEMO MODE
			//---------------------------------
			
			demoMode = DemoModes.OFF;

		}
		
		/// <summary>
		/// Runs on the UI thread, like the key handlers that change demoMode, so the two don't
		/// interleave. While ON, it overwrites the zoom, tilt, pan, PARK and both LED values on
		/// every tick, so matching keys have no lasting effect until the demo ends; focus is not
		/// scripted.
		/// </summary>
		void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			
			// This timer executes every 32 milliseconds
			
			//---------------------------------------
			// demo mode scripting
			//---------------------------------------

			// enter demo modes when flag is set
			if (demoMode == DemoModes.ENTER)
			{
				// A run starts at event 0, held for 2 seconds to match its dt.
				demoMode = DemoModes.ON;
				dateTimeEndDemo = DateTime.Now + TimeSpan.FromMinutes(75);
				dateTimeNext = DateTime.Now + TimeSpan.FromSeconds(2);
				demoEventIndex = 0;
				nDemoRepetitions = 42;
			}
			else if (demoMode == DemoModes.ON)
			{
				// The end of the last entry's hold counts as one pass and restarts from event 0
				// after 2 seconds.
				if (DateTime.Now >= dateTimeEndDemo || (demoEventIndex >= demoEvents.Length - 1 && DateTime.Now >= dateTimeNext))
				{
					// start over
					// check nr of repetitions, exit if last is reached
					if (--nDemoRepetitions <= 0)
					{
						// Each pass end uses one repetition, so 42 means the demo exits after the
						// 42nd pass. Once the 75-minute limit has passed, this branch is taken on
						// every tick, so the remaining repetitions run out one per 32 ms tick.
						demoMode = DemoModes.EXIT;
					}
					else
					{
						demoEventIndex = 0;
						dateTimeNext = DateTime.Now + TimeSpan.FromSeconds(2);
					}
				}
				else
				{
					if ( DateTime.Now >= dateTimeNext)
					{
						// Advances at most one event per tick. The next deadline is added to the
						// previous deadline, not to Now, so tick lateness does not build up: event
						// 1 ends 2 seconds after event 0's deadline.
						demoEventIndex++;
						dateTimeNext += TimeSpan.FromSeconds(demoEvents[demoEventIndex].dt);
					}
				}
			}
			
			// reset in nonactive mode
			if(demoMode == DemoModes.EXIT)
				demoEventIndex = 0;
				
			// produce demo commands when demo mode flag is set
			if (demoMode != DemoModes.OFF)
			{
				// EXIT writes the all-zero event 0 exactly once, including PARK = 0, and then
				// returns to OFF, which stops the motion the script commanded.
				if (demoMode == DemoModes.EXIT)
					demoMode = DemoModes.OFF;
				
				// copy data from the scheduled events into the execution registers
				
				sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = demoEvents[demoEventIndex].zoom;
				sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = demoEvents[demoEventIndex].tilt;
				sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = demoEvents[demoEventIndex].pan;
				sharedData.param[(int)SharedData.ParamID.PARK] = demoEvents[demoEventIndex].home;
				sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = demoEvents[demoEventIndex].led1;
				sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = demoEvents[demoEventIndex].led2;
			}
			// end demo mode
			
			// needed for the CanExecute (which determines enabling of the MENU items) to work as it should
			CommandManager.InvalidateRequerySuggested();
		}
		

		/// <summary>
		/// Starts the first config read once the window has loaded; the result comes back later
		/// through ConfigFileWasRead_Event.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			BeginReadUserConfigurations();
			
		}
		
		/// <summary>
		/// Runs on the reader thread: settings is replaced and comPort.Open is called from that
		/// thread, while every control access goes through Dispatcher.Invoke. A read that finishes
		/// after the user changed settings replaces those changes.
		/// </summary>
		private void ConfigFileWasRead_Event(object sender, ReadConfig_EventArgs e)
		{
			// called from the Reader's thread
			
			this.settings = e.Settings;
			
			if(IsValidComPort(settings.portNo))
			{
				comPort.Open(settings.portNo);
				
				this.Dispatcher.Invoke(
				new Action(
					() =>
					{
						statusMessage.Text = "The config file was read OK";
					}
				),
				System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
			else
			{
				// This can be an expected message when the program is run the 1st time
				
				this.Dispatcher.Invoke(
				new Action(
					() =>
					{
						MessageBox.Show("No COM port is selected!\nEnter the menu and select the COM port that your camera is connected to.");
					}
				),
				System.Windows.Threading.DispatcherPriority.ApplicationIdle);

			}
			
			// Visibility must be set on the UI thread; this runs whether or not a valid port was
			// configured.
			this.Dispatcher.Invoke(
				new Action(showOrHideTestData));

		}

		#region MENU CALLBACKS
		
		#region FILE_MENU
		
		#region READ_SAVE_CONFIG
		/// <summary>
		/// Saves whatever settings holds at this moment, including speeds changed with the digit
		/// keys.
		/// </summary>
		void menu_File_Save_Click(object sender, RoutedEventArgs e)
		{
			// save user selections in the settings file
				
			SaveUserConfigurations(settings);
			
		}

		/// <summary>
		/// Reloads the file: a missing file leaves settings unchanged, and a present one replaces
		/// them and calls comPort.Open again when the port number is valid.
		/// </summary>
		void menu_File_Read_Click(object sender, RoutedEventArgs e)
		{
			BeginReadUserConfigurations();
			
		}

		/// <summary>
		/// Shows the same path that saving and reading use.
		/// </summary>
		void menu_File_Where_Click(object sender, RoutedEventArgs e)
		{
			
			MessageBox.Show("The User Settings are saved in this text file: \n\n" + configFilePathAndName() +
			                "\n\n" +
			                "If it gets corrupted or blocked in any way, you may delete it and let the Lizard Controller create it again from the File menu."
			                ,
			                this.Title);
		}
		#endregion
		
		void menu_File_Exit_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
		#endregion

		#region SETUP_MENU

		/// <summary>
		/// settings is replaced, and the test-data panel updated, only when ShowDialog returns
		/// true.
		/// </summary>
		void menu_Setup_Click(object sender, RoutedEventArgs e)
		{
			ParamSetup ps = new ParamSetup( settings );
			
			if(ps.ShowDialog().Value)
			{
				// repeat for all dialog items that should not be changed unless user apply
				settings = ps.settings;
				
				showOrHideTestData();
				
			}
		}
		
		#endregion SETUP_MENU
		
		#region COM_SETUP_MENU
		
		void menu_ComPort_Setup_Click(object sender, RoutedEventArgs e)
		{
			
			// The dialog starts from the current port number. A confirmed choice is stored even
			// when bDoOpen is false, and the port is opened only when it is true.
			ComPortSetup p = new ComPortSetup( settings.portNo );
			
			if (p.ShowDialog().Value)
			{
				settings.portNo = p.portNo;
				
				if (p.bDoOpen)
				{
					comPort.Open(settings.portNo);
				}
				
			}
		}
		
		/// <summary>
		/// Opening uses settings.portNo; the display loop disables this item while that number is
		/// outside COM1–COM9.
		/// </summary>
		void menu_ComPort_OpenClose_Click(object sender, RoutedEventArgs e)
		{
			if (comPort.IsOpen() == true)
			{
				comPort.Close();
			}
			else
			{
				comPort.Open(settings.portNo);
			}
		}
				

		#endregion COM_SETUP_MENU
			
		#region COM_HELP_ABOUT_MENU
		
		void menu_Help_About_Click(object sender, RoutedEventArgs e)
		{
			
			About a = new About();
			a.ShowDialog();
			
		}		
		#endregion HELP_ABOUT_MENU
		
		#endregion MENU CALLBACKS
		
		
		#region KEY INPUT FROM KEYBOARD
		
		/// <summary>
		/// Key releases go to the window that is now active, so an axis started by a held key would
		/// keep its speed. Every speed is zeroed here; PARK and FOCUS_MODE_CMD are left alone, and
		/// a running demo rewrites its values on the next tick.
		/// </summary>
		void Window_Deactivated(object sender, System.EventArgs e)
		{
			// when you tab out of the Lizard Control window in Windows
			// all INPUT devices reset
	
			// Focus
			sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = 0;
			sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = 0;
			
			// Pan, Tilt
			
			sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = 0;
			sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = 0;
			
			// LED1, LED2
			sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = 0;
			sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = 0;
			
		}
		
		/// <summary>
		/// Releasing a key stops what its press started. Up/Down zero both LED1 and tilt, and
		/// Left/Right zero both LED2 and pan, whatever the Shift state, so releasing Shift first
		/// still stops the right value. Home is marked handled, but PARK is not reset here.
		/// </summary>
		void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
			bool h = true;	// true if the current key input handler identifies the pushed key
			
			/* 
			 * Stop command on key RELEASE
			 */
			
			switch (e.Key)
			{
				case Key.Delete:
					sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = 0;
					break;
					
				case Key.End:
					sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = 0;
					break;
					
				case Key.Next:
					sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = 0;
					break;
					
				case Key.Prior:
					sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = 0;
					break;

				case Key.Down:	// STOP
					sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = 0;
					sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = 0;
					break;
					
				case Key.Up:	// STOP
					sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = 0;
					sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = 0;
					break;
					
				case Key.Left:	// STOP
					sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = 0;
					sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = 0;
					break;
					
				case Key.Right:	// STOP
					sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = 0;
					sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = 0;
					break;
					
				case Key.Home:	// ok to release
					break;

				default:
					h = false;
					break;
			}
			
			e.Handled = h;
		}
		
		/// <summary>
		/// Sets a new speed for each command key held when a digit goes down, with v from 1 to 10.
		/// The speed is stored in settings, so later presses use it, and a held key's param changes
		/// at once. Focus, zoom, the Up/Down group and the Left/Right group are checked separately,
		/// so one digit can change several speeds.
		/// </summary>
		void setCommandIntensity(int v)
		{
			
			if ( Keyboard.IsKeyDown ( Key.End ) )
			{
				// Integer arithmetic truncates the step. For focus and zoom (max 8), key 1 gives
				// 8*1/10 = 0, raised to the lowest speed 1, key 5 gives 4 and key 0 (v=10) gives 8.
				settings.focusSpeed = Math.Max(1, MAX_FOCUS_SPEED * v / 10);
				sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = settings.focusSpeed;
				
			}
			else if ( Keyboard.IsKeyDown ( Key.Delete ) )
			{
				settings.focusSpeed = Math.Max(1, MAX_FOCUS_SPEED * v / 10);
				sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = -settings.focusSpeed;
			}
			
			if ( Keyboard.IsKeyDown ( Key.Prior ) )
			{
				settings.zoomSpeed = Math.Max(1, MAX_ZOOM_SPEED * v / 10);
				sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = settings.zoomSpeed;
			}
			else if ( Keyboard.IsKeyDown ( Key.Next ) )
			{
				settings.zoomSpeed = Math.Max(1, MAX_ZOOM_SPEED * v / 10);
				sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = -settings.zoomSpeed;
			}
			
			int tp;
			if (Keyboard.IsKeyDown ( Key.Up ) )
			{
				// Pan, tilt and LED speeds scale up to 24: v=1 gives 24*1/10 = 2, v=5 gives 12 and
				// v=10 gives 24, so the result is never 0 here.
				tp = MAX_PAN_TILT_SPEED * v / 10;
				
				// Shift sends Up/Down to LED1 instead of tilt, and Right/Left below to LED2
				// instead of pan.
				if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
				{
					
					sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = settings.led1Speed = tp;
				}
				else
				{
					sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = settings.tiltSpeed = tp;
					
				}
			}
			else if (Keyboard.IsKeyDown ( Key.Down ) )
			{
				tp = MAX_PAN_TILT_SPEED * v / 10;
				
				if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
				{
					settings.led1Speed = tp;
					sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = -settings.led1Speed;
				}
				else
				{
					settings.tiltSpeed = tp;
					sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = -tp;
					
				}
			}
			
			int lp;
			if (Keyboard.IsKeyDown ( Key.Right ) )
			{
				lp = MAX_PAN_TILT_SPEED * v / 10;
				
				if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
				{
					
					sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = settings.led2Speed = lp;
				}
				else
				{
					sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = settings.panSpeed = lp;
					
				}
			}
			else if (Keyboard.IsKeyDown ( Key.Left ) )
			{
				lp = MAX_PAN_TILT_SPEED * v / 10;
				
				if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
				{
					settings.led2Speed = lp;
					sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = -settings.led2Speed;
				}
				else
				{
					settings.panSpeed = lp;
					sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = -lp;
					
				}
			}
		}
		
		/// <summary>
		/// A press starts a command at the stored speed for its axis. Key repeat raises KeyDown
		/// again while held, which rewrites the same value. The digit keys change the stored speeds
		/// instead.
		/// </summary>
		void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			
			bool h = true;	// true if the current key input handler identifies the pushed key

			switch (e.Key)
			{
				// Velocities - used by all commands for FOCUS, ZOOM, PAN, TILT and LED
				case Key.D1:
					setCommandIntensity(1);
					break;
					
				case Key.D2:
					setCommandIntensity(2);
					break;

				case Key.D3:
					setCommandIntensity(3);
					break;
					
				case Key.D4:
					setCommandIntensity(4);
					break;
					
				case Key.D5:
					setCommandIntensity(5);
					break;
					
				case Key.D6:
					setCommandIntensity(6);
					break;
					
				case Key.D7:
					setCommandIntensity(7);
					break;
					
				case Key.D8:
					setCommandIntensity(8);
					break;
					
				case Key.D9:
					setCommandIntensity(9);
					break;
					
				case Key.D0:
					setCommandIntensity(10);
					break;

				// Focus and Zoom
				case Key.End:
					sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = settings.focusSpeed;

					break;
					
				case Key.Delete:
					sharedData.param[(int)SharedData.ParamID.FOCUS_SPEED] = -settings.focusSpeed;

					break;
					
				case Key.Prior:
					sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = settings.zoomSpeed;

					break;

				case Key.Next:
					sharedData.param[(int)SharedData.ParamID.ZOOM_SPEED] = -settings.zoomSpeed;

					break;
					
				// Tilt
				case Key.Up:
					if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
					{
						sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = settings.led1Speed;

					}
					else
					{
						sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = settings.tiltSpeed;

					}
					break;
				case Key.Down:	// TILT down
					if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
					{
						sharedData.param[(int)SharedData.ParamID.LED1_SPEED] = -settings.led1Speed;
					}
					else
					{
						sharedData.param[(int)SharedData.ParamID.TILT_SPEED] = -settings.tiltSpeed;
					}
					break;

				// Pan
				case Key.Right:
					if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
					{
						
						sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = settings.led2Speed;

					}
					else
					{
						sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = settings.panSpeed;

					}
					break;

				case Key.Left:	// PAN left
					if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift))
					{
						sharedData.param[(int)SharedData.ParamID.LED2_SPEED] = -settings.led2Speed;

					}
					else
					{
						sharedData.param[(int)SharedData.ParamID.PAN_SPEED] = -settings.panSpeed;
					}

					break;
					
				// other commands
				case Key.Home:	// Return to standard position, unconditional
					// PARK stays 1 after this; in this window only the demo script writes it
					// again, with each event's home value.
					sharedData.param[(int)SharedData.ParamID.PARK] = 1;
					break;


				// DEMO MODE
				case Key.D:
					// Starting needs demo mode not inhibited and the demo OFF; pressing D while ON
					// requests EXIT. A press during the one-tick ENTER state does nothing.
					if (settings.bInhibitDemoMode == false && demoMode == DemoModes.OFF)
					{
						demoMode = DemoModes.ENTER;
					}
					else if (demoMode == DemoModes.ON)
					{
						demoMode = DemoModes.EXIT;
					}
					
					break;

				case Key.F:	// toggle focus mode	
						toggleFocusMode();
					break;
					
				default:
					h = false;
					break;
			}
			
			e.Handled = h;
		}
		#endregion
		

		
		private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			
			hitTest--;
			
			System.Windows.Point ptMouse = e.GetPosition(null);

			String position = String.Format("x:{0} y:{1}", ptMouse.X, ptMouse.Y);
			
		}
		
		#region CLEAR_TEXTBOX_BUTTON
		/// <summary>
		/// Clears only the displayed history; lines still queued in rawInput appear on the
		/// following ticks.
		/// </summary>
		void button_Clear_Click(object sender, RoutedEventArgs e)
		{
			listBox2.Items.Clear();
			
		}
		#endregion
		
		/// <summary>
		/// Requests a mode change through FOCUS_MODE_CMD, based on the FOCUS_MODE currently stored.
		/// This window reads FOCUS_MODE but never writes it, so the displayed mode changes only
		/// when that entry changes.
		/// </summary>
		void toggleFocusMode()
		{
			int new_mode;
			
			// MANUAL switches to AUTO. Any other mode, including one the display shows as
			// Unknown, switches to manual.
			if (sharedData.param[(int)SharedData.ParamID.FOCUS_MODE] == (int)SharedData.FocusModes.MANUAL)
			{
				new_mode = (int)SharedData.FocusModes.AUTO;
			}
			else
			{
				new_mode = (int)SharedData.FocusModes.MANUAL;
			}
			
			sharedData.param[(int)SharedData.ParamID.FOCUS_MODE_CMD] = new_mode;
		}
		
		/// <summary>
		/// Carries the parsed Settings and an int status from readData to ReadConfig_Event
		/// handlers; readData passes 10.
		/// </summary>
		public class ReadConfig_EventArgs : EventArgs
		{
			private Settings m_settings;
			private int m_status;
			
			public ReadConfig_EventArgs(Settings settings, int status)
			{
				m_settings = settings;
				m_status = status;
			}
			
			public Settings Settings
			{
				get { return m_settings; }
				set { m_settings = value; }
			}
			
			public int Status
			{
				get { return m_status; }
				set { m_status = value; }
			}
		}
		
		/// <summary>
		/// Signature of ReadConfig_Event handlers such as ConfigFileWasRead_Event.
		/// </summary>
		public delegate void ReadConfig_EventHandler(object sender, ReadConfig_EventArgs e);

	}
}
