/*
 * Settings page for one aircraft module as a WPF user control: ActivateModule resets the controls
 * to defaults, finds installed simulators through the registry, loads axis calibration from an INI
 * file and the simulators' control XML, then applies saved choices from Configurations\UH1H.ini.
 * The Save button rewrites the panel line in each found simulator's Aircraft.cfg and writes the
 * INI back. A shared overlay captures a keyboard or joystick binding for the force-trim mapping,
 * snapshotting it so Cancel can restore it. A second overlay edits null-zone and response-curve
 * values for roll, pitch and yaw on working copies that its Save commits. Joystick callbacks from
 * DRADEREX.InputMappingSystem2 may arrive off the UI thread and are marshalled through the
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace UH1H
{
	public partial class Module_UH1H : UserControl
	{

		/// <summary>
		/// Tab ids for SetTab, which switches on the name; each one pairs one tab button with one
		/// content panel.
		/// </summary>
		private enum Tabs
		{
			Controls = 0,
			Crew = 1,
			General = 2,
			Radios = 3
		}

		/// <summary>
		/// Committed null zone and response values for roll, pitch and yaw; LoadJY and SaveJY move
		/// these six between the fields and axis.cfg, and OpenAxisCal copies them into the _t
		/// working fields.
		/// </summary>
		private float ailnull;
		private float ailrc;
		private float elevnull;
		private float elevrc;
		private float rudnull;
		private float rudrc;

		/// <summary>
		/// Working copies edited by the calibration sliders; OpenAxisCal loads them from the
		/// committed fields and btn_axis_save_Click copies them back, so nothing reaches axis.cfg
		/// until a commit followed by a later SaveJY.
		/// </summary>
		private float ailnull_t;
		private float ailrc_t;
		private float elevnull_t;
		private float elevrc_t;
		private float rudnull_t;
		private float rudrc_t;

		/// <summary>
		/// While false, JoystickAxisEvent skips the assignment branch and only feeds UpdateAxis
		/// when the calibration overlay is open.
		/// </summary>
		private bool axismode = false;

		/// <summary>
		/// Set by ImpJY around its reload and reset to false by ActivateModule; read_settings calls
		/// LoadJY a second time when it is still true.
		/// </summary>
		private bool importedcontrols = false;

		/// <summary>
		/// Tokens for simulators found by FSVersion, recreated on each FSVersion call; LoadFltCtrls
		/// turns each token into a Standard.xml path.
		/// </summary>
		private List<string> simsinstalled;

		/// <summary>
		/// Axis bindings for roll, pitch, yaw and throttle taken from the simulators' control files
		/// per device GUID; UpdateAxis searches them to decide whether a live axis event belongs to
		/// the axis being calibrated.
		/// </summary>
		private List<FlightControlAxis> ailax;
		private List<FlightControlAxis> elevax;
		private List<FlightControlAxis> rudax;
		private List<FlightControlAxis> thrtax;

		/// <summary>
		/// Installation folders, each ending in a backslash, that readwrite_aircraftcfg patches;
		/// unlike simsinstalled it also receives the two registry entries that have no control-file
		/// token.
		/// </summary>
		private List<string> sim_paths = new List<string>();

		/// <summary>
		/// The force-trim binding; ActivateModule creates it empty before read_settings so the
		/// force_trim INI value can be loaded into it.
		/// </summary>
		private DRADEREX.KeyButtonMappingInstance2 forcetrim_mapping = null;
		private DRADEREX.AxisMappingInstance[] amsja = null;
		private DRADEREX.AxisMappingInstance oamsja = null;

		/// <summary>
		/// True while the assignment overlay edits the force-trim binding; add_key and
		/// add_joystick_event record input only while it is set, and overlay Save and Cancel clear
		/// it.
		/// </summary>
		private bool set_forcetrim = false;

		/// <summary>
		/// Data-string snapshot of forcetrim_mapping taken when the overlay opens, reloaded by
		/// Cancel.
		/// </summary>
		private string input_assignment_temp;

		/// <summary>
		/// Placeholder shown in txt_assignment; handlers compare the text box with it to tell
		/// whether any input was captured yet, so the first input replaces it and later ones are
		/// joined with "+".
		/// </summary>
		private string controlassignment_waiting = null;

		/// <summary>
		/// Win32 INI read: copies the value, or def when the section or key is absent, into retVal
		/// up to size characters.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		/// <summary>
		/// Win32 INI write; the file, section and key are created when they do not exist yet.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

		/// <summary>
		/// Only builds the XAML controls; module state is prepared in ActivateModule each time the
		/// page is shown.
		/// </summary>
		public Module_UH1H()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Fixed identifier for the module, separate from the display name returned by GetName.
		/// </summary>
		public string GetObjectName()
		{
			return "UH1H";
		}

		public string GetName()
		{
			return "Bell UH-1H";
		}

		/// <summary>
		/// Loads the thumbnail from this assembly's resources through a pack URI; a new BitmapImage
		/// is built on every call.
		/// </summary>
		public BitmapImage GetImage()
		{
			Uri uri = new Uri("pack://application:,,,/UH1H;component/UI/Thumbnail.png", UriKind.RelativeOrAbsolute);
			BitmapImage img = new BitmapImage(uri);
			return img;
		}

		/// <summary>
		/// Prepares the page on each activation, and the order matters: the input system must run
		/// before LoadJY enumerates its joysticks, forcetrim_mapping must exist before
		/// read_settings loads the force_trim entry, defaults are set before read_settings so keys
		/// absent from the INI keep them, and FSVersion fills simsinstalled, which LoadFltCtrls
		/// iterates during read_settings.
		/// </summary>
		public void ActivateModule()
		{
			controlassignment_waiting = "[WAITING FOR KEYBOARD/CONTROLLER INPUT]";
			input_assignment_temp = "";

			// Registers the button and axis callbacks; the 200 and 8192 arguments are the same
			// pair the calibration overlay's close handlers restore through SetPollDelta after
			// OpenAxisCal sets 50 and 10.
			DRADEREX.InputMappingSystem2.InitializeInputMappingSystem(JoystickButtonEvent, null, JoystickAxisEvent, 200, 8192);

			set_forcetrim = false;
			forcetrim_mapping = new DRADEREX.KeyButtonMappingInstance2();

			SetTab(Tabs.General);

			// Both overlays are hidden by zero height rather than by visibility; the input
			// handlers test Height != 0 to know whether an overlay is open.
			grd_assign_overlay.Height = 0;
			grd_assign_overlay.Visibility = Visibility.Visible;

			grd_assign_overlay_fs.Height = 0;
			grd_assign_overlay_fs.Visibility = Visibility.Visible;

			importedcontrols = false;
			cbx_crew_showhide_a.IsChecked = false;
			cbx_crew_showhide_b.IsChecked = false;
			cbx_crew_showhide_c.IsChecked = false;
			cbx_crew_showhide_d.IsChecked = false;
			cbx_crew_showhide_e.IsChecked = false;
			cbx_crew_showhide_f.IsChecked = false;
			cbx_general_doors_frontleft.IsChecked = true;
			cbx_general_doors_frontright.IsChecked = true;
			cbx_general_doors_backleft.IsChecked = true;
			cbx_general_doors_backright.IsChecked = true;
			rbn_general_defaultstate_coldanddark.IsChecked = true;
			cbx_general_misc_rescuehoist.IsChecked = false;
			rbx_radios_gps_none.IsChecked = true;
			cbx_radios_other_weatherradar.IsChecked = false;
			cbx_general_misc_door_guns.IsChecked = false;
			// Label reset here; read_settings replaces it with the readable mapping when the INI
			// holds a non-empty force_trim value.
			btn_controls_keyboard_forcetrim.Content = "[Unassigned]";

			FSVersion();
	
			read_settings();

			// Crew position F is tied to the rear right door; when that door is shown the seat is
			// disabled and forced off, as in cbx_general_doors_backright_CheckChanged.
			if (cbx_general_doors_backright.IsChecked == false)
			{
				cbx_crew_showhide_f.IsEnabled = true;
			}
			else
			{
				cbx_crew_showhide_f.IsEnabled = false;
				cbx_crew_showhide_f.IsChecked = false;
			}
			// Refreshes the seat images from the checkbox states just loaded.
			set_crew_images();
		}

		/// <summary>
		/// Releases the input system started in ActivateModule; it is initialized again on the next
		/// activation.
		/// </summary>
		public void DeactivateModule()
		{
			DRADEREX.InputMappingSystem2.CleanupInputMappingSystem();
		}

		/// <summary>
		/// Reads the six committed calibration values from Configurations\UH1\axis.cfg, then
		/// collects simulator axis bindings for every joystick the input system reports. A missing
		/// key leaves the "NULL" default in the buffer and the value becomes 0; a present but
		/// non-numeric value makes Convert.ToSingle throw, which is not caught here. Parsing uses
		/// the current culture, as does the "F5" format used when writing.
		/// </summary>
		public void LoadJY()
		{
			string path = "Configurations\\UH1";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			// One 255-character buffer is reused for every key; each call overwrites what the
			// previous call left in it.
			StringBuilder lpReturn = new StringBuilder(255);
			GetPrivateProfileString("ROLL", "Null", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			string str = lpReturn.ToString();

			if (str != "NULL")
				ailnull = Convert.ToSingle(str);
			else
				ailnull = 0;

			GetPrivateProfileString("ROLL", "Response", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			str = lpReturn.ToString();

			if (str != "NULL")
				ailrc = Convert.ToSingle(str);
			else
				ailrc = 0;

			GetPrivateProfileString("PITCH", "Null", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			str = lpReturn.ToString();

			if (str != "NULL")
				elevnull = Convert.ToSingle(str);
			else
				elevnull = 0;

			GetPrivateProfileString("PITCH", "Response", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			str = lpReturn.ToString();

			if (str != "NULL")
				elevrc = Convert.ToSingle(str);
			else
				elevrc = 0;

			GetPrivateProfileString("YAW", "Null", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			str = lpReturn.ToString();

			if (str != "NULL")
				rudnull = Convert.ToSingle(str);
			else
				rudnull = 0;

			GetPrivateProfileString("YAW", "Response", "NULL", lpReturn, 255, @"Configurations\UH1\axis.cfg");

			str = lpReturn.ToString();

			if (str != "NULL")
				rudrc = Convert.ToSingle(str);
			else
				rudrc = 0;

			// LoadFltCtrls only appends to the axis lists, so they must have been emptied first,
			// as read_settings does before calling this.
			for (int i = 0; i < DRADEREX.InputMappingSystem2.Joysticks.Count; i++)
			{
				LoadFltCtrls(DRADEREX.InputMappingSystem2.Joysticks[i].Device.Information.InstanceGuid, DRADEREX.InputMappingSystem2.Joysticks[i].Device.Information.InstanceName);
			}
		}

		/// <summary>
		/// Writes the committed values, not the _t working copies, with five decimals; 0.1 is
		/// stored as 0.10000.
		/// </summary>
		public void SaveJY()
		{
			string path = "Configurations\\UH1";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			WritePrivateProfileString("PITCH", "Null", elevnull.ToString("F5"), @"Configurations\UH1\axis.cfg");
			WritePrivateProfileString("PITCH", "Response", elevrc.ToString("F5"), @"Configurations\UH1\axis.cfg");
			WritePrivateProfileString("ROLL", "Null", ailnull.ToString("F5"), @"Configurations\UH1\axis.cfg");
			WritePrivateProfileString("ROLL", "Response", ailrc.ToString("F5"), @"Configurations\UH1\axis.cfg");
			WritePrivateProfileString("YAW", "Null", rudnull.ToString("F5"), @"Configurations\UH1\axis.cfg");
			WritePrivateProfileString("YAW", "Response", rudrc.ToString("F5"), @"Configurations\UH1\axis.cfg");
		}

		/// <summary>
		/// Replaces the live axis.cfg with the one unpacked into ControlConfig and reloads.
		/// File.Copy does not overwrite, hence the delete first; the unpacked archive must hold
		/// axis.cfg at its root, otherwise the copy throws after the old file is already gone.
		/// </summary>
		public void ImpJY()
		{
			string path = @"Configurations\UH1\ControlConfig";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			if (File.Exists(Environment.CurrentDirectory + @"\Configurations\UH1\axis.cfg"))
				File.Delete(Environment.CurrentDirectory + @"\Configurations\UH1\axis.cfg");

			File.Copy(Environment.CurrentDirectory + @"\Configurations\UH1\ControlConfig\axis.cfg", Environment.CurrentDirectory + @"\Configurations\UH1\axis.cfg");

			importedcontrols = true;

			if (importedcontrols)
			{
				LoadJY();
				importedcontrols = false;
			}
		}

		/// <summary>
		/// Writes the committed values into ControlConfig\axis.cfg, the staging folder that
		/// ExportControls zips and then deletes.
		/// </summary>
		public void ExpJY()
		{
			string path = @"Configurations\UH1\ControlConfig";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			WritePrivateProfileString("PITCH", "Null", elevnull.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
			WritePrivateProfileString("PITCH", "Response", elevrc.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
			WritePrivateProfileString("ROLL", "Null", ailnull.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
			WritePrivateProfileString("ROLL", "Response", ailrc.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
			WritePrivateProfileString("YAW", "Null", rudnull.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
			WritePrivateProfileString("YAW", "Response", rudrc.ToString("F5"), @"Configurations\UH1\ControlConfig\axis.cfg");
		}

		/// <summary>
		/// Lets the user pick a zip, unpacks it into a freshly created ControlConfig folder,
		/// applies it through ImpJY and removes the folder. The folder is deleted and recreated
		/// first because ZipFile.ExtractToDirectory throws when a file it would write already
		/// exists.
		/// </summary>
		void ImportControls(object sender, RoutedEventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Zip files (*.zip)|*.zip";
			ofd.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
			ofd.FileName = "ControlConfig.zip";
			if (ofd.ShowDialog() == true)
			{
				string path = @"Configurations\UH1\ControlConfig";
				if (Directory.Exists(path))
					Directory.Delete(path, true);

				Directory.CreateDirectory(path);

				ZipFile.ExtractToDirectory(ofd.FileName, path);
				ImpJY();

				// Only the staging folder is removed; the imported values remain in
				// Configurations\UH1\axis.cfg and in the committed fields.
				Directory.Delete(path, true);
			}
		}

		/// <summary>
		/// Saves the current values, stages them in ControlConfig through ExpJY, zips that folder
		/// to the chosen file and deletes the staging folder. SaveJY runs first so the live
		/// axis.cfg matches what is exported.
		/// </summary>
		void ExportControls(object sender, RoutedEventArgs e)
		{
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = "Zip files (*.zip)|*.zip";
			sfd.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
			sfd.FileName = "ControlConfig.zip";
			if (sfd.ShowDialog() == true)
			{
				SaveJY();
				ExpJY();
				// ZipFile.CreateFromDirectory throws when the target exists, so an overwrite
				// confirmed in the dialog is done by deleting the file first.
				if (File.Exists(sfd.FileName))
					File.Delete(sfd.FileName);

				string path = @"Configurations\UH1\ControlConfig";
				ZipFile.CreateFromDirectory(path, sfd.FileName);
				Directory.Delete(path, true);
			}
		}

		/// <summary>
		/// Appends to ailax, elevax, rudax and thrtax every axis binding that the installed
		/// simulators' Standard.xml files hold for the device jg. A SimControls.Map entry counts
		/// when its Name contains the device GUID in upper case and none of the excluded words.
		/// Each axis kind has its own try block, so one bad AxScale drops only that binding; an
		/// exception elsewhere lands in the outer catch, which stops the whole load and only closes
		/// the log.
		/// </summary>
		public void LoadFltCtrls(System.Guid jg, string devname)
		{
			StreamWriter debugfile = null;

			try
			{
				// Opens Debug.txt in append mode, so each call adds one more line; LoadJY has
				// created Configurations\UH1 before calling this.
				debugfile = new StreamWriter(@"Configurations\UH1\Debug.txt", true);
				if (debugfile != null)
					debugfile.WriteLine("Loading Flight Controls");

				if (simsinstalled == null)
					MessageBox.Show("No Sims Installed", "Error", MessageBoxButton.OK);

				foreach (string ss in simsinstalled)
				{
					// Starts from the roaming AppData folder and appends the control file path for
					// the token; an unknown token leaves path at the folder itself, which
					// File.Exists reports as false, so that token is skipped.
					string path = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
					if (ss == "FSXA")
					{
						path += @"\Microsoft\FSX\Controls\Standard.xml";
					}
					if (ss == "FSXSE")
					{
						path += @"\Microsoft\FSX-SE\Controls\Standard.xml";
					}
					if (ss == "P3D4")
					{
						path += @"\Lockheed Martin\Prepar3D v4\Controls\Standard.xml";
					}
					if (ss == "P3D5")
					{
						path += @"\Lockheed Martin\Prepar3D v5\Controls\Standard.xml";
					}

					if (File.Exists(path))
					{
						XmlDocument xmlDoc = new XmlDocument();
						// With no resolver, DTDs and external entities named in the file are not
						// fetched while loading.
						xmlDoc.XmlResolver = null;
						try
						{
							xmlDoc.Load(path);
						}
						catch (Exception e)
						{
							// An unreadable control file is reported and the loop moves on to the
							// next simulator.
							MessageBox.Show(e.ToString() + "\nControls file error", "Error", MessageBoxButton.OK);
							continue;
						}
						// Selects only direct children of the root element that are named
						// SimControls.Map.
						XmlNodeList xnList = xmlDoc.DocumentElement.SelectNodes("SimControls.Map");
						foreach (XmlNode xn in xnList)
						{
							string name = xn.SelectSingleNode("Name").InnerText;
							// Guid.ToString() yields the lowercase hyphenated form, so it is
							// upper-cased to match GUIDs written in upper case in the map name;
							// the test is a plain substring match.
							string g = jg.ToString().ToUpper();
							if (name.Contains(g))
							{
								// Maps whose name contains any of these four words are skipped, so
								// their axis bindings are not collected.
								if (!name.Contains("SLEW") && !name.Contains("OBSERVE") && !name.Contains("SIMDIRECTOR") && !name.Contains("CINEMATOGRAPHER"))
								{
									XmlNodeList sub_xnList = xn.ChildNodes;
									foreach (XmlNode m_xn in sub_xnList)
									{
										if (m_xn.Name == "Axis")
										{
											// A missing AxEvent node makes this line throw outside
											// the inner try blocks, so the outer catch ends the
											// whole load.
											string sc = m_xn.SelectSingleNode("AxEvent").InnerText;

											try
											{
												if (sc == "AXIS_AILERONS_SET")
												{
													FlightControlAxis flt = default(FlightControlAxis);
													flt.axname = m_xn.SelectSingleNode("AxName").InnerText;
													flt.jg = jg;
													// The sign of AxScale sets axinv; for roll and yaw a
													// negative scale gives false. UpdateAxis negates the
													// normalized input when axinv is false, so a roll
													// axis with AxScale -127 is drawn reversed.
													int scale = Convert.ToInt32(m_xn.SelectSingleNode("AxScale").InnerText);
													if (scale < 0)
														flt.axinv = false;
													else
														flt.axinv = true;
													ailax.Add(flt);
												}
											}
											catch (Exception e)
											{
												MessageBox.Show(e.ToString() + "\nAileron Axis error", "Error", MessageBoxButton.OK);
											}

											try
											{
												if (sc == "AXIS_ELEVATOR_SET")
												{
													FlightControlAxis flt = default(FlightControlAxis);
													flt.axname = m_xn.SelectSingleNode("AxName").InnerText;
													flt.jg = jg;
													// Pitch uses the opposite sign rule from roll and
													// yaw: a negative AxScale gives axinv true.
													int scale = Convert.ToInt32(m_xn.SelectSingleNode("AxScale").InnerText);
													if (scale < 0)
														flt.axinv = true;
													else
														flt.axinv = false;
													elevax.Add(flt);
												}
											}
											catch (Exception e)
											{
												MessageBox.Show(e.ToString() + "\nElevator Axis error", "Error", MessageBoxButton.OK);
											}

											try
											{
												if (sc == "AXIS_RUDDER_SET")
												{
													FlightControlAxis flt = default(FlightControlAxis);
													flt.axname = m_xn.SelectSingleNode("AxName").InnerText;
													flt.jg = jg;
													int scale = Convert.ToInt32(m_xn.SelectSingleNode("AxScale").InnerText);
													if (scale < 0)
														flt.axinv = false;
													else
														flt.axinv = true;
													rudax.Add(flt);
												}
											}
											catch (Exception e)
											{
												MessageBox.Show(e.ToString() + "\nRudder Axis error", "Error", MessageBoxButton.OK);
											}

											try
											{
												// Either throttle event name adds the axis to thrtax
												// with the same sign rule as pitch.
												if (sc == "AXIS_THROTTLE1_SET" || sc == "AXIS_THROTTLE_SET")
												{
													FlightControlAxis flt = default(FlightControlAxis);
													flt.axname = m_xn.SelectSingleNode("AxName").InnerText;
													flt.jg = jg;
													int scale = Convert.ToInt32(m_xn.SelectSingleNode("AxScale").InnerText);
													if (scale < 0)
														flt.axinv = true;
													else
														flt.axinv = false;
													thrtax.Add(flt);
												}
											}
											catch (Exception e)
											{
												MessageBox.Show(e.ToString() + "\nThrottle Axis error", "Error", MessageBoxButton.OK);
											}

										}
									}
								}
							}
						}
					}
				}

				// Closes the log on the normal path; the catch below does the same so the file is
				// released on either path.
				if (debugfile != null)
				{
					debugfile.Close();
					debugfile.Dispose();
				}
			}
			catch 
			{
				if (debugfile != null)
				{
					debugfile.Close();
					debugfile.Dispose();
				}
			}
		}

		// **********
		// INPUT METHODS
		// **********

		private delegate void del_void();

		private delegate void del_void_int_int_bool(int arg1, int arg2, bool arg3);
		/// <summary>
		/// Handles joystick button callbacks. Releases (State 0) are ignored so each press is
		/// captured once. Calls from another thread are re-sent synchronously to the UI thread
		/// through Dispatcher.Invoke with the same three arguments, and the re-entered call takes
		/// the else branch. Input is recorded only while the assignment overlay is open.
		/// </summary>
		private void JoystickButtonEvent(int JoystickIndex, int ButtonIndex, int State)
		{
			if (State == 0)
				return;

			if (!this.CheckAccess())
			{
				DRADEREX.InputMappingSystem2.void_int_int_int d = JoystickButtonEvent;
				object[] objs = new object[3];
				objs[0] = JoystickIndex;
				objs[1] = ButtonIndex;
				objs[2] = State;
				this.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Normal, objs);
			}
			else
			{
				if (grd_assign_overlay.Height != 0)
				{
					if (add_joystick_event(JoystickIndex, ButtonIndex, -1, State, 0))
					{
						if (txt_assignment.Text == controlassignment_waiting)
							txt_assignment.Text = "";
						else
							txt_assignment.Text += "+";
						// For force trim the text built above is replaced by the mapping's own
						// readable text, so it lists the whole binding rather than just the latest
						// button.
						if (set_forcetrim)
							txt_assignment.Text = forcetrim_mapping.GenerateHumanReadableString();
						btn_assign_save.IsEnabled = true;
					}
				}
			}
		}

		private delegate void del_void_int_string_int(int arg1, string arg2, int arg3);
		/// <summary>
		/// Axis callbacks, marshalled to the UI thread like button events. With the assignment
		/// overlay open in axis mode the input goes to add_joystick_axis; otherwise, while the
		/// calibration overlay is open, it drives the live markers in UpdateAxis.
		/// </summary>
		private void JoystickAxisEvent(int JoystickIndex, string Axis, int State)
		{
			if (!this.CheckAccess())
			{
				del_void_int_string_int d = JoystickAxisEvent;
				object[] objs = new object[3];
				objs[0] = JoystickIndex;
				objs[1] = Axis;
				objs[2] = State;
				this.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Normal, objs);
			}
			else
			{
				if (grd_assign_overlay.Height != 0 && axismode)
				{
					if (add_joystick_axis(JoystickIndex, Axis, State))
					{
						txt_assignment.Text = add_axis_string();
						btn_assign_save.IsEnabled = true;
					}
				}
				else
				{
					if (grd_assign_overlay_fs.Height != 0)
					{
						UpdateAxis(JoystickIndex, Axis, State);
					}
				}
			}
		}

		private bool add_joystick_axis(int JSID, string AN, int state)
		{
			return false;
		}

		private string add_axis_string()
		{
			if (oamsja.HasAxis())
				return oamsja.GenerateHumanReadableString();
			else
				return "";
		}

		private bool check_axis_duplicate(int JSID, string AN, int id)
		{
			System.Guid jg = DRADEREX.InputMappingSystem2.Joysticks[JSID].Device.Information.InstanceGuid;

			for (short i = 0; i < 3; i++)
			{
				if (i != id)
				{
					if (amsja[i].GetGuid() == jg && amsja[i].GetAxisName() == AN)
					{
						if (MessageBox.Show("Do you want to reassign?", "Duplicate Control", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
						{
							amsja[i].Clear();
							return true;
						}
						else
							return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Builds the panel token written both to Aircraft.cfg and to the radio_option INI key from
		/// the selected GPS radio button and, for three of the options, the weather-radar box,
		/// which adds a _WX suffix. The strings must match the radio_option cases in read_settings
		/// for a saved choice to be restored; the last option always carries a lowercase _wx
		/// suffix, and with no GPS option selected the result is empty.
		/// </summary>
		private string get_panel_string()
		{
			string s = "";
			if (rbx_radios_gps_f1650.IsChecked == true)
				if (cbx_radios_other_weatherradar.IsChecked == false)
					s = "GTN650x2";
				else
					s = "GTN650x2_WX";
			else if (rbx_radios_gps_f1650_750.IsChecked == true)
				if (cbx_radios_other_weatherradar.IsChecked == false)
					s = "GTN750_650";
				else
					s = "GTN750_650_WX";
			else if (rbx_radios_gps_f1750.IsChecked == true)
				s = "GTN750";
			else if (rbx_radios_gps_mindstar530.IsChecked == true)
				s = "Mindstar530";
			else if (rbx_radios_gps_rxp530_430.IsChecked == true)
				if (cbx_radios_other_weatherradar.IsChecked == false)
					s = "rxp530_430";
				else
					s = "rxp530_430_WX";
			else if (rbx_radios_gps_mv530_430.IsChecked == true)
				s = "mv530_430_wx";

			return s;
		}

		// **********
		// SETTINGS INFO
		// **********

		private bool read_settings()
		{
			// Fresh lists before LoadJY so bindings from an earlier activation are not kept, since
			// LoadFltCtrls only appends.
			ailax = new List<FlightControlAxis>();
			elevax = new List<FlightControlAxis>();
			rudax = new List<FlightControlAxis>();
			thrtax = new List<FlightControlAxis>();

			LoadJY();

			if (importedcontrols)
				LoadJY();

			// Parses key=value lines of the module INI. Lines that do not split into exactly two
			// parts, including any value that itself contains '=', are ignored, as are unknown
			// keys; a boolean is true only for the exact text True. Any exception, such as a
			// missing file, returns false and leaves the ActivateModule defaults, while lines
			// handled before the exception stay applied.
			try
			{
				string path = @"Configurations\UH1H.ini";
				string[] lines = System.IO.File.ReadAllLines(path);
				foreach (string line in lines)
				{
					string[] checkline = line.Split('=');
					if (checkline.Length == 2)
					{
						switch (checkline[0])
						{
							case "seat_a":
								// A null IsChecked is written by write_settings as an empty string
								// and reads back here as false.
								cbx_crew_showhide_a.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "seat_b":
								cbx_crew_showhide_b.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "seat_c":
								cbx_crew_showhide_c.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "seat_d":
								cbx_crew_showhide_d.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "seat_e":
								cbx_crew_showhide_e.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "seat_f":
								cbx_crew_showhide_f.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "frontleft_door":
								cbx_general_doors_frontleft.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "frontright_door":
								cbx_general_doors_frontright.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "backleft_door":
								cbx_general_doors_backleft.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "backright_door":
								cbx_general_doors_backright.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "ready_to_fly":
								// The false branch selects cold-and-dark explicitly, since leaving
								// ready-to-fly unchecked would not by itself check the other radio
								// button.
								if (checkline[1] == "True")
									rbn_general_defaultstate_readytofly.IsChecked = true;
								else
									rbn_general_defaultstate_coldanddark.IsChecked = true;
								break;
							case "rescue_hoist":
								cbx_general_misc_rescuehoist.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "force_trim":
								// An empty value keeps the empty mapping and the [Unassigned]
								// label set in ActivateModule.
								if (!string.IsNullOrWhiteSpace(checkline[1]))
								{
									forcetrim_mapping.LoadFromDataString(checkline[1]);
									btn_controls_keyboard_forcetrim.Content = forcetrim_mapping.GenerateHumanReadableString();
								}
								break;
							case "door_guns":
								cbx_general_misc_door_guns.IsChecked = checkline[1] == "True" ? true : false;
								break;
							case "radio_option":
								// Radar variants check the radar box as well as the GPS option;
								// unknown tokens, including the empty string written when no GPS
								// option was selected, change nothing.
								switch (checkline[1])
								{
									case "GTN650x2":
										rbx_radios_gps_f1650.IsChecked = true;
										break;

									case "GTN650x2_WX":
										rbx_radios_gps_f1650.IsChecked = true;
										cbx_radios_other_weatherradar.IsChecked = true;
										break;

									case "GTN750":
										rbx_radios_gps_f1750.IsChecked = true;
										break;

									case "GTN750_650":
										rbx_radios_gps_f1650_750.IsChecked = true;
										break;

									case "GTN750_650_WX":
										rbx_radios_gps_f1650_750.IsChecked = true;
										cbx_radios_other_weatherradar.IsChecked = true;
										break;

									case "Mindstar530":
										rbx_radios_gps_mindstar530.IsChecked = true;
										break;

									case "rxp530_430":
										rbx_radios_gps_rxp530_430.IsChecked = true;
										break;

									case "rxp530_430_WX":
										rbx_radios_gps_rxp530_430.IsChecked = true;
										cbx_radios_other_weatherradar.IsChecked = true;
										break;

									case "mv530_430_wx":
										rbx_radios_gps_mv530_430.IsChecked = true;
										cbx_radios_other_weatherradar.IsChecked = true;
										break;

									default:
										break;
								}
								break;
						}
					}
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// For each folder in sim_paths that contains this aircraft's folder under
		/// SimObjects\Rotorcraft, copies Aircraft.cfg to Aircraft_backup.cfg, replacing any earlier
		/// backup, and rewrites every line whose key is exactly panel, with no spaces around it, to
		/// the current panel token. count holds the index of the line being examined so the
		/// replacement lands in the same slot of the array that is written back.
		/// </summary>
		public bool readwrite_aircraftcfg()
		{

			int count = 0;

			foreach (string s in sim_paths)
			{
				// Reset per folder because count indexes that folder's own lines array.
				count = 0;

				try
				{
					string path = System.IO.Path.Combine(s, "SimObjects\\Rotorcraft\\PELLENO_Bell_UH1H\\");

					if (System.IO.Directory.Exists(path))
					{
						string[] lines = System.IO.File.ReadAllLines(path + @"Aircraft.cfg");
						// The backup is written before any change, so it holds the file exactly as
						// it was read.
						System.IO.File.WriteAllLines(path + @"Aircraft_backup.cfg", lines);

						foreach (string line in lines)
						{
							string[] checkline = line.Split('=');
							if (checkline.Length == 2)
							{
								switch (checkline[0])
								{
									case "panel":
										lines[count] = "panel=" + get_panel_string();
										break;
									default:
										break;
								}
							}
							// Incremented for every line, matched or not, to stay aligned with
							// lines.
							count++;
						}

						System.IO.File.WriteAllLines(path + @"Aircraft.cfg", lines);
					}
				}
				catch (Exception e)
				{
					MessageBox.Show(e.ToString() + "\nAircraft.cfg error", "Error", MessageBoxButton.OK);
				}
			}

			// Always returns false; a failure for one sim is reported and the other sim paths are
			// still tried.
			return false;
		}

		/// <summary>
		/// Saves the committed axis values through SaveJY, then overwrites Configurations\UH1H.ini
		/// with one key=value line per setting in the form read_settings parses. Failures inside
		/// the try are shown to the user and return false; SaveJY runs before the try, so its
		/// errors are not caught here.
		/// </summary>
		private bool write_settings()
		{
			SaveJY();

			try
			{
				string path = @"Configurations";
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);

				path = @"Configurations\UH1H.ini";

				using (StreamWriter streamWriter = new StreamWriter(path))
				{
					streamWriter.WriteLine("seat_a=" + cbx_crew_showhide_a.IsChecked.ToString());
					streamWriter.WriteLine("seat_b=" + cbx_crew_showhide_b.IsChecked.ToString());
					streamWriter.WriteLine("seat_c=" + cbx_crew_showhide_c.IsChecked.ToString());
					streamWriter.WriteLine("seat_d=" + cbx_crew_showhide_d.IsChecked.ToString());
					streamWriter.WriteLine("seat_e=" + cbx_crew_showhide_e.IsChecked.ToString());
					streamWriter.WriteLine("seat_f=" + cbx_crew_showhide_f.IsChecked.ToString());
					streamWriter.WriteLine("frontleft_door=" + cbx_general_doors_frontleft.IsChecked.ToString());
					streamWriter.WriteLine("frontright_door=" + cbx_general_doors_frontright.IsChecked.ToString());
					streamWriter.WriteLine("backleft_door=" + cbx_general_doors_backleft.IsChecked.ToString());
					streamWriter.WriteLine("backright_door=" + cbx_general_doors_backright.IsChecked.ToString());
					streamWriter.WriteLine("rescue_hoist=" + cbx_general_misc_rescuehoist.IsChecked.ToString());
					streamWriter.WriteLine("door_guns=" + cbx_general_misc_door_guns.IsChecked.ToString());
					streamWriter.WriteLine("force_trim=" + forcetrim_mapping.GenerateDataString());
					// Same token as the panel line written to Aircraft.cfg, so both stay in step
					// after a save.
					streamWriter.WriteLine("radio_option=" + get_panel_string());
					streamWriter.WriteLine("ready_to_fly=" + rbn_general_defaultstate_readytofly.IsChecked.ToString());
				}

				return true;
			}
			catch (Exception e)
			{
				string errorMsg = "There was an error saving the settings file.\r\n\r\nException text:\r\n" + e.ToString();
				MessageBox.Show(errorMsg, "I/O Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
		}

		// **********
		// APPEARANCE
		// **********

		private void SetTab(Tabs tab)
		{
			// Disables the active tab's button and shows only its panel; each case sets all four
			// buttons and all four panels, so no earlier tab state survives.
			switch (tab)
			{
				case Tabs.Controls:
					btn_tab_controls.IsEnabled = false;
					btn_tab_crew.IsEnabled = true;
					btn_tab_radios.IsEnabled = true;
					btn_tab_general.IsEnabled = true;
					stk_content_controls.Visibility = Visibility.Visible;
					stk_content_crew.Visibility = Visibility.Collapsed;
					stk_content_radios.Visibility = Visibility.Collapsed;
					stk_content_general.Visibility = Visibility.Collapsed;
					break;
				case Tabs.Crew:
					btn_tab_controls.IsEnabled = true;
					btn_tab_crew.IsEnabled = false;
					btn_tab_radios.IsEnabled = true;
					btn_tab_general.IsEnabled = true;
					stk_content_controls.Visibility = Visibility.Collapsed;
					stk_content_crew.Visibility = Visibility.Visible;
					stk_content_radios.Visibility = Visibility.Collapsed;
					stk_content_general.Visibility = Visibility.Collapsed;
					break;
				case Tabs.Radios:
					btn_tab_controls.IsEnabled = true;
					btn_tab_crew.IsEnabled = true;
					btn_tab_radios.IsEnabled = false;
					btn_tab_general.IsEnabled = true;
					stk_content_controls.Visibility = Visibility.Collapsed;
					stk_content_crew.Visibility = Visibility.Collapsed;
					stk_content_radios.Visibility = Visibility.Visible;
					stk_content_general.Visibility = Visibility.Collapsed;
					break;
				case Tabs.General:
					btn_tab_controls.IsEnabled = true;
					btn_tab_crew.IsEnabled = true;
					btn_tab_radios.IsEnabled = true;
					btn_tab_general.IsEnabled = false;
					stk_content_controls.Visibility = Visibility.Collapsed;
					stk_content_crew.Visibility = Visibility.Collapsed;
					stk_content_radios.Visibility = Visibility.Collapsed;
					stk_content_general.Visibility = Visibility.Visible;
					break;
			}
		}

		private void TabAnimation()
		{
			// Fades grd_content from transparent to opaque over 0.1 s; a new storyboard is built
			// for each tab click and started without a containing element.
			DoubleAnimation da = new DoubleAnimation()
			{
				From = 0.0,
				To = 1.0,
				Duration = TimeSpan.FromSeconds(0.10)
			};

			Storyboard.SetTarget(da, grd_content);
			Storyboard.SetTargetProperty(da, new PropertyPath(Grid.OpacityProperty));

			Storyboard sb = new Storyboard();
			sb.Children.Add(da);
			sb.Begin();
		}

		/// <summary>
		/// Reads a registry value and casts it to T. Registry.GetValue returns null when the key
		/// does not exist, which makes the cast throw for a value type such as int, and returns
		/// defaultValue when only the value name is missing; the callers in FSVersion catch these
		/// exceptions.
		/// </summary>
		public static T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
		{
			return (T)Registry.GetValue(registryKeyPath, value, defaultValue);
		}

		/// <summary>
		/// Finds simulator installs from AppPath values under HKEY_CURRENT_USER, recording each
		/// folder in sim_paths and adding a token to simsinstalled for those whose control files
		/// LoadFltCtrls reads. Every probe has its own try block, so a missing key or an empty path
		/// skips only that entry.
		/// </summary>
		public void FSVersion()
		{
			
			simsinstalled = new List<string>();

			bool msfsclassic = false;
			bool simex = false;
			
			try
			{
				// The Co-Existence value decides how the first two keys are read: an absent key or
				// value leaves both flags false, any value sets simex, and 1 also sets
				// msfsclassic; a value of 0 gives simex true and msfsclassic false.
				int coex = GetValue<int>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition", @"Co-Existence", -1);

				if (coex != -1)
				{
					simex = true;
					if (coex == 1)
						msfsclassic = true;
				}
			}
			catch (Exception) { }

			// The 10.0 key is taken as the first install when there is no co-existence value or
			// when it is 1; with any other value that same key is read below as the second install
			// instead.
			if (msfsclassic || !simex)
			{
				try
				{
					string appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", @"AppPath");

					if (appPath != null)
					{
						// Strips embedded null characters and ensures a trailing backslash so
						// later code can append relative paths; an empty string throws on the
						// index and the catch skips the entry.
						appPath = appPath.Replace("\0", "");
						if (appPath[appPath.Length - 1] != '\\')
							appPath += '\\';

						sim_paths.Add(appPath);

						simsinstalled.Add("FSXA");
					}
				}
				catch (Exception) { }
			}

			try
			{
				string appPath = null;
				// With msfsclassic the separate co-existence key is read, with only simex the 10.0
				// key is read, and with neither appPath stays null and nothing is added.
				if (msfsclassic)
					appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition\10.0", @"AppPath");
				else if (simex)
					appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", @"AppPath");

				if (appPath != null)
				{
					appPath = appPath.Replace("\0", "");
					if (appPath[appPath.Length - 1] != '\\')
						appPath += '\\';

					sim_paths.Add(appPath);
					simsinstalled.Add("FSXSE");
				}
				else
				{
				}
			}
			catch (Exception) { }

			try
			{
				// This entry and the next add a folder for Aircraft.cfg patching but no token, so
				// LoadFltCtrls reads no control file for them.
				string appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\LockheedMartin\Prepar3D", @"AppPath");

				if (appPath != null)
				{
					appPath = appPath.Replace("\0", "");
					if (appPath[appPath.Length - 1] != '\\')
						appPath += '\\';

					sim_paths.Add(appPath);
				}
			}
			catch (Exception) { }

			try
			{
				string appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v2", @"AppPath");

				if (appPath != null)
				{
					appPath = appPath.Replace("\0", "");
					if (appPath[appPath.Length - 1] != '\\')
						appPath += '\\';

					sim_paths.Add(appPath);
				}
			}
			catch (Exception) { }

			try
			{
				string appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v4", @"AppPath");

				if (appPath != null)
				{
					appPath = appPath.Replace("\0", "");
					if (appPath[appPath.Length - 1] != '\\')
						appPath += '\\';

					sim_paths.Add(appPath);
					simsinstalled.Add("P3D4");
				}
			}
			catch (Exception) { }

			try
			{
				string appPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v5", @"AppPath");

				if (appPath != null)
				{
					appPath = appPath.Replace("\0", "");
					if (appPath[appPath.Length - 1] != '\\')
						appPath += '\\';

					sim_paths.Add(appPath);
					simsinstalled.Add("P3D5");
				}
			}
			catch (Exception) { }
		}

		// **********
		// EVENT HANDLERS
		// **********

		private void btn_tab_controls_Click(object sender, RoutedEventArgs e)
		{
			// Each tab button switches the panel first, then replays the fade on the new content.
			SetTab(Tabs.Controls);
			TabAnimation();
		}

		private void btn_tab_crew_Click(object sender, RoutedEventArgs e)
		{
			SetTab(Tabs.Crew);
			TabAnimation();
		}

		private void btn_tab_radios_Click(object sender, RoutedEventArgs e)
		{
			SetTab(Tabs.Radios);
			TabAnimation();
		}

		private void btn_tab_general_Click(object sender, RoutedEventArgs e)
		{
			SetTab(Tabs.General);
			TabAnimation();
		}
		/// <summary>
		/// Patches Aircraft.cfg in every found simulator folder first, then writes the INI; the
		/// return values of both calls are ignored.
		/// </summary>
		private void btn_save_Click(object sender, RoutedEventArgs e)
		{
			readwrite_aircraftcfg();
			write_settings();
		}

		// **********
		// ASSIGNMENT
		// **********

		void ContentGrid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// While the assignment overlay is open every key is marked handled so it does not
			// reach other controls, even when add_key rejects it; when the overlay is closed, keys
			// pass through.
			if (grd_assign_overlay.Height != 0)
			{
				e.Handled = true;
				if (add_key(e.Key))
				{
					if (txt_assignment.Text == controlassignment_waiting)
						txt_assignment.Text = "";
					else
						txt_assignment.Text += "+";

					// Unlike the joystick path, keys are appended one readable name at a time
					// rather than replaced by the mapping's full text.
					txt_assignment.Text += DRADEREX.InputMappingSystem2.ConvertVKeyToHumanReadableKey(DRADEREX.InputMappingSystem2.KeyToStringMap[e.Key]);
					btn_assign_save.IsEnabled = true;
				}
			}
			else
				e.Handled = false;
		}

		/// <summary>
		/// Adds the key to the force-trim mapping only while that binding is being edited; the
		/// AddKey result decides whether the text box changes.
		/// </summary>
		private bool add_key(Key key)
		{
			if (set_forcetrim)
			{
				return forcetrim_mapping.AddKey(key);
			}

			return false;
		}

		/// <summary>
		/// Records a joystick button into the force-trim mapping with the device GUID, button
		/// index, device name and button name; JoystickButtonEvent passes POVID as -1. Outside
		/// force-trim editing nothing is recorded.
		/// </summary>
		private bool add_joystick_event(int JSID, int BID, int POVID, int State, int data)
		{

			if (set_forcetrim)
			{
				return forcetrim_mapping.AddEvent(
					DRADEREX.InputMappingSystem2.Joysticks[JSID].Device.Information.InstanceGuid,
					BID,
					POVID,
					DRADEREX.InputMappingSystem2.Joysticks[JSID].Device.Information.InstanceName,
					DRADEREX.InputMappingSystem2.Joysticks[JSID].Buttons[BID].Name,
					0
					);
			}
			return false;
		}

		/// <summary>
		/// Save is enabled only if something other than the placeholder was shown, so clearing an
		/// already empty binding leaves Save as it was; the mapping is emptied so Save would store
		/// no binding.
		/// </summary>
		void btn_assign_clear_Click(object sender, RoutedEventArgs e)
		{
			if (txt_assignment.Text != controlassignment_waiting)
				btn_assign_save.IsEnabled = true;

			txt_assignment.Text = controlassignment_waiting;

			if (set_forcetrim)
				forcetrim_mapping.Clear();
		}

		/// <summary>
		/// Hides the overlay and reloads the binding from the snapshot taken on open, discarding
		/// keys and buttons captured since.
		/// </summary>
		void btn_assign_cancel_Click(object sender, RoutedEventArgs e)
		{
			((Storyboard)grd_assignkey.Resources["AssignKeyHide"]).Begin();

			if (set_forcetrim)
				forcetrim_mapping.LoadFromDataString(input_assignment_temp);

			input_assignment_temp = "";
			set_forcetrim = false;
		}

		/// <summary>
		/// Keeps the edited mapping and refreshes the button label, showing [Unassigned] for an
		/// empty mapping; the snapshot is dropped as it is no longer needed.
		/// </summary>
		void btn_assign_save_Click(object sender, RoutedEventArgs e)
		{
			((Storyboard)grd_assignkey.Resources["AssignKeyHide"]).Begin();

			if (set_forcetrim)
			{
				if (!forcetrim_mapping.HasKeys() && !forcetrim_mapping.HasEvent())
					btn_controls_keyboard_forcetrim.Content = "[Unassigned]";
				else
					btn_controls_keyboard_forcetrim.Content = forcetrim_mapping.GenerateHumanReadableString();
			}

			set_forcetrim = false;
			input_assignment_temp = "";
		}

		// **********
		// BUTTONS
		// **********

		void btn_controls_keyboard_forcetrim_Click(object sender, RoutedEventArgs e)
		{
			((Storyboard)grd_assignkey.Resources["AssignKeyShow"]).Begin();
			// Opens the assignment overlay for force trim: Save starts disabled until input or
			// Clear changes something, the current binding or the placeholder is shown, and the
			// data string is snapshotted for Cancel before set_forcetrim lets input through.
			btn_assign_save.IsEnabled = false;

			if (forcetrim_mapping.HasKeys() || forcetrim_mapping.HasEvent())
			{
				txt_assignment.Text = forcetrim_mapping.GenerateHumanReadableString();
			}
			else
			{
				txt_assignment.Text = controlassignment_waiting;
			}
			input_assignment_temp = forcetrim_mapping.GenerateDataString();
			set_forcetrim = true;
		}

		// **********
		// CHANGES
		// **********

		private void set_crew_images()
		{
			// Swaps each seat image between enabled and disabled artwork by checkbox state; a null
			// IsChecked counts as unchecked.
			if (cbx_crew_showhide_a.IsChecked == true)
			{
				img_crew_a.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_a_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_a.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_a_disabled.png", UriKind.Absolute));
			}

			if (cbx_crew_showhide_b.IsChecked == true)
			{
				img_crew_b.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_b_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_b.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_b_disabled.png", UriKind.Absolute));
			}

			if (cbx_crew_showhide_c.IsChecked == true)
			{
				img_crew_c.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_c_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_c.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_c_disabled.png", UriKind.Absolute));
			}

			if (cbx_crew_showhide_d.IsChecked == true)
			{
				img_crew_d.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_d_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_d.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_d_disabled.png", UriKind.Absolute));
			}

			if (cbx_crew_showhide_e.IsChecked == true)
			{
				img_crew_e.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_e_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_e.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_e_disabled.png", UriKind.Absolute));
			}

			if (cbx_crew_showhide_f.IsChecked == true)
			{
				img_crew_f.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_f_enabled.png", UriKind.Absolute));
			}
			else
			{
				img_crew_f.Source = new BitmapImage(new Uri("pack://application:,,,/UH1H;component/UI/img_module_uh1h_crew_f_disabled.png", UriKind.Absolute));
			}
		}

		private void cbx_crew_showhide_CheckChanged(object sender, RoutedEventArgs e)
		{
			set_crew_images();
		}

		private void cbx_general_doors_backright_CheckChanged(object sender, RoutedEventArgs e)
		{
			// ActivateModule sets the checkbox the same way; only this handler also sets the
			// visibility of img_crew_f.
			if (cbx_general_doors_backright.IsChecked == false)
			{
				cbx_crew_showhide_f.IsEnabled = true;
				img_crew_f.Visibility = Visibility.Visible;
			}
			else
			{
				cbx_crew_showhide_f.IsEnabled = false;
				cbx_crew_showhide_f.IsChecked = false;
				img_crew_f.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Shared by the GPS option buttons: a Tag whose text is true marks options that support
		/// the weather radar. Selecting any other option hides and unchecks the radar box so
		/// get_panel_string adds no suffix for it. Only the button becoming checked acts; the one
		/// being unchecked is ignored.
		/// </summary>
		private void rbn_gps_option_CheckChanged(object sender, RoutedEventArgs e)
		{
			if (((RadioButton)sender).IsChecked == true)
			{
				if (((RadioButton)sender).Tag != null && ((RadioButton)sender).Tag.ToString() == "true")
				{
					cbx_radios_other_weatherradar.Visibility = Visibility.Visible;
				}
				else
				{
					cbx_radios_other_weatherradar.Visibility = Visibility.Collapsed;
					cbx_radios_other_weatherradar.IsChecked = false;
				}
			}
		}

		//
		// Calibration
		//
		void AxisSelect(object sender, SelectionChangedEventArgs e)
		{
			// Loads the selected axis's working values into the sliders: index 0 is roll, 1 pitch
			// and 2 yaw; any other index changes nothing.
			int n = cbaxissel.SelectedIndex;

			if (n == 0)
			{
				ccb.Visibility = Visibility.Visible;
				CurveCanvas.Visibility = Visibility.Visible;
				lnullzone.Visibility = Visibility.Visible;
				lrcurve.Visibility = Visibility.Visible;
				snullzone.Visibility = Visibility.Visible;
				srcurve.Visibility = Visibility.Visible;
				snullzone.Value = ailnull_t;
				srcurve.Value = ailrc_t;
				// Redraws once with both sliders already set, whatever change events the
				// assignments above may raise.
				NullzoneSet(null, null);
			}

			if (n == 1)
			{
				ccb.Visibility = Visibility.Visible;
				CurveCanvas.Visibility = Visibility.Visible;
				lnullzone.Visibility = Visibility.Visible;
				lrcurve.Visibility = Visibility.Visible;
				snullzone.Visibility = Visibility.Visible;
				srcurve.Visibility = Visibility.Visible;
				snullzone.Value = elevnull_t;
				srcurve.Value = elevrc_t;
				NullzoneSet(null, null);
			}

			if (n == 2)
			{
				ccb.Visibility = Visibility.Visible;
				CurveCanvas.Visibility = Visibility.Visible;
				lnullzone.Visibility = Visibility.Visible;
				lrcurve.Visibility = Visibility.Visible;
				snullzone.Visibility = Visibility.Visible;
				srcurve.Visibility = Visibility.Visible;
				snullzone.Value = rudnull_t;
				srcurve.Value = rudrc_t;
				NullzoneSet(null, null);
			}
		}

		/// <summary>
		/// Stores the null-zone slider into the working field of the selected axis, then redraws
		/// the response plot on a 210-pixel canvas: grey axes through the centre at 105 and an
		/// orange curve of 200 samples.
		/// </summary>
		void NullzoneSet(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			int n = cbaxissel.SelectedIndex;
			if (n == 0)
				ailnull_t = (float)snullzone.Value;
			if (n == 1)
				elevnull_t = (float)snullzone.Value;
			if (n == 2)
				rudnull_t = (float)snullzone.Value;

			CurveCanvas.Children.Clear();

			Line line = new Line();
			line.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
			line.StrokeThickness = 1;
			line.X1 = 0;
			line.X2 = 210;
			line.Y1 = 105;
			line.Y2 = 105;
			Line line1 = new Line();
			line1.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
			line1.StrokeThickness = 1;
			line1.X1 = 105;
			line1.X2 = 105;
			line1.Y1 = 0;
			line1.Y2 = 210;

			Polyline pline = new Polyline();
			pline.Stroke = new SolidColorBrush(Color.FromArgb(255, 229, 131, 4));
			pline.FillRule = FillRule.EvenOdd;

			for (int i = 0; i < 200; i++)
			{
				// x steps by 0.01 from -1.00 at i = 0 to 0.99 at i = 199; x = 1 itself is not
				// sampled.
				double x = (i - 100) / 100.0;
				double y = Math.Abs(x);
				double outputzero = snullzone.Value;
				// The exponent comes from the negated curve slider: a slider value of -0.5 gives
				// rcn 0.5 and power 4, 0 gives power 1 (linear), and 0.5 gives rcn -0.5 and power
				// 0.6.
				double rcn = -srcurve.Value;
				double power = 0;
				if (rcn >= 0)
					power = rcn * 6 + 1;
				else
					power = 1 + rcn * 0.8;

				// The null zone is subtracted from |x| without rescaling, so with null zone 0.1
				// and power 4 an input of 0.5 maps to 0.4^4 = 0.0256, inputs within 0.1 of centre
				// map to 0, and full deflection reaches only 0.9^4, about 0.656.
				if (y > outputzero)
					y -= outputzero;
				else
					y = 0.0f;

				double n1 = Math.Pow(y, power);

				// WPF y grows downward, so negating for positive x draws positive input above the
				// centre line and negative input below it.
				if (x > 0)
					n1 = -n1;

				// Maps -1..1 onto 0..210 pixels; x = -1 gives X 0 and x = 0.5 gives X 157.5.
				Point p = new Point(x * 105 + 105.0, 105.0 + n1 * 105.0);
				pline.Points.Add(p);
			}

			CurveCanvas.Children.Add(line);
			CurveCanvas.Children.Add(line1);
			CurveCanvas.Children.Add(pline);
		}

		/// <summary>
		/// Stores the curve slider into the selected axis's working field; the drawing that follows
		/// matches NullzoneSet and reads both sliders directly.
		/// </summary>
		void RCurveSet(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			int n = cbaxissel.SelectedIndex;
			if (n == 0)
				ailrc_t = (float)srcurve.Value;
			if (n == 1)
				elevrc_t = (float)srcurve.Value;
			if (n == 2)
				rudrc_t = (float)srcurve.Value;

			CurveCanvas.Children.Clear();

			Line line = new Line();
			line.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
			line.StrokeThickness = 1;
			line.X1 = 0;
			line.X2 = 210;
			line.Y1 = 105;
			line.Y2 = 105;
			Line line1 = new Line();
			line1.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
			line1.StrokeThickness = 1;
			line1.X1 = 105;
			line1.X2 = 105;
			line1.Y1 = 0;
			line1.Y2 = 210;

			Polyline pline = new Polyline();
			pline.Stroke = new SolidColorBrush(Color.FromArgb(255, 229, 131, 4));
			pline.FillRule = FillRule.EvenOdd;

			for (int i = 0; i < 200; i++)
			{
				double x = (i - 100) / 100.0;
				double y = Math.Abs(x);
				double outputzero = snullzone.Value;
				double rcn = -srcurve.Value;
				double power = 0;
				if (rcn >= 0)
					power = rcn * 6 + 1;
				else
					power = 1 + rcn * 0.8;

				if (y > outputzero)
					y -= outputzero;
				else
					y = 0.0f;

				double n1 = Math.Pow(y, power);

				if (x > 0)
					n1 = -n1;

				Point p = new Point(x * 105 + 105.0, 105.0 + n1 * 105.0);
				pline.Points.Add(p);
			}

			CurveCanvas.Children.Add(line);
			CurveCanvas.Children.Add(line1);
			CurveCanvas.Children.Add(pline);
		}

		/// <summary>
		/// Copies all six committed values into the working fields so edits start from what is
		/// saved, shows the curve widgets, opens the calibration overlay and sets the poll
		/// arguments to 50 and 10 while it is open. The index test accepts every index below 10,
		/// including -1 when nothing is selected.
		/// </summary>
		void OpenAxisCal(object sender, RoutedEventArgs e)
		{
			ailnull_t = ailnull;
			ailrc_t = ailrc;
			elevnull_t = elevnull;
			elevrc_t = elevrc;
			rudnull_t = rudnull;
			rudrc_t = rudrc;

			int n = cbaxissel.SelectedIndex;
			if (n == -1 || n < 10)
			{
				ccb.Visibility = Visibility.Visible;
				CurveCanvas.Visibility = Visibility.Visible;
				lnullzone.Visibility = Visibility.Visible;
				lrcurve.Visibility = Visibility.Visible;
				snullzone.Visibility = Visibility.Visible;
				srcurve.Visibility = Visibility.Visible;
			}

			((Storyboard)grd_assignkey_fs.Resources["AssignKeyShowFS"]).Begin();

			try
			{
				DRADEREX.InputMappingSystem2.SetPollDelta(50, 10);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK);
			}
		}


		void btn_axis_cancel_Click(object sender, RoutedEventArgs e)
		{
			// Restores the arguments used at activation and hides the overlay; the working values
			// are left as they are and are overwritten on the next open.
			DRADEREX.InputMappingSystem2.SetPollDelta(200, 8192);

			((Storyboard)grd_assignkey_fs.Resources["AssignKeyHideFS"]).Begin();
		}

		void btn_axis_save_Click(object sender, RoutedEventArgs e)
		{
			// Commits the working values to the committed fields; they reach axis.cfg only when
			// SaveJY next runs, from the page's Save button or from an export.
			DRADEREX.InputMappingSystem2.SetPollDelta(200, 8192);

			((Storyboard)grd_assignkey_fs.Resources["AssignKeyHideFS"]).Begin();
			ailnull = ailnull_t;
			ailrc = ailrc_t;
			elevnull = elevnull_t;
			elevrc = elevrc_t;
			rudnull = rudnull_t;
			rudrc = rudrc_t;
		}

		/// <summary>
		/// Shows a live axis input on the calibration plot when it belongs to the selected axis.
		/// The device GUID and axis name are looked up in that axis's binding list, and if several
		/// entries match, the last one's inversion flag decides the sign. The curve is redrawn with
		/// one marker at the raw input and one at the curve output; events from other devices or
		/// axes draw nothing.
		/// </summary>
		private void UpdateAxis(int JSID, string AN, int state)
		{
			int n = cbaxissel.SelectedIndex;
			Guid g = DRADEREX.InputMappingSystem2.Joysticks[JSID].Device.Information.InstanceGuid;
			double fstate = 0;
			bool foundin = false;

			if (n == -1)
			{
			}
			else
			{
				if (n < 10)
				{
					if (n == 0)
					{
						for (int i = 0; i < ailax.Count; i++)
						{
							if (g == ailax[i].jg)
							{
								if (ailax[i].axname == AN)
								{
									// Normalises the raw value: 0 gives -1, 32767 gives 0 and
									// 65534 gives 1; a false axinv then flips the sign.
									fstate = (double)state / 32767.0f - 1.0f;
									if (ailax[i].axinv == false)
										fstate = -fstate;
									foundin = true;
								}
							}
						}
					}
					if (n == 1)
					{
						for (int i = 0; i < elevax.Count; i++)
						{
							if (g == elevax[i].jg)
							{
								if (elevax[i].axname == AN)
								{
									fstate = (double)state / 32767.0f - 1.0f;
									if (elevax[i].axinv == false)
										fstate = -fstate;
									foundin = true;
								}
							}
						}
					}
					if (n == 2)
					{
						for (int i = 0; i < rudax.Count; i++)
						{
							if (g == rudax[i].jg)
							{
								if (rudax[i].axname == AN)
								{
									fstate = (double)state / 32767.0f - 1.0f;
									if (rudax[i].axinv == false)
										fstate = -fstate;
									foundin = true;
								}
							}
						}
					}
				}

				if (foundin && n < 10)
				{
					double nullzone = snullzone.Value;
					double rcn = -srcurve.Value;
					double power = 0;
					// Uses > where the plot handlers use >=, but rcn 0 gives power 1 on either
					// branch, so the curve is the same.
					if (rcn > 0)
						power = rcn * 6 + 1;
					else
						power = 1 + rcn * 0.8;

					CurveCanvas.Children.Clear();

					Line line = new Line();
					line.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
					line.StrokeThickness = 1;
					line.X1 = 0;
					line.X2 = 210;
					line.Y1 = 105;
					line.Y2 = 105;
					Line line1 = new Line();
					line1.Stroke = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
					line1.StrokeThickness = 1;
					line1.X1 = 105;
					line1.X2 = 105;
					line1.Y1 = 0;
					line1.Y2 = 210;

					Polyline pline = new Polyline();
					pline.Stroke = new SolidColorBrush(Color.FromArgb(255, 229, 131, 4));
					pline.FillRule = FillRule.EvenOdd;

					Rectangle rect = new Rectangle();
					rect.Stroke = Brushes.Transparent;
					rect.Fill = new SolidColorBrush(Color.FromArgb(255, 229, 131, 4));
					rect.HorizontalAlignment = HorizontalAlignment.Center;
					rect.VerticalAlignment = VerticalAlignment.Center;
					rect.Height = 6;
					rect.Width = 6;
					double x = fstate;
					// Margins place each 6x6 square by its top-left corner, so 102 (105 minus 3)
					// centres it; this square sits on the horizontal centre line at the raw input.
					rect.Margin = new Thickness((x * 105) + 102, 102, 0, 0);

					Rectangle rect1 = new Rectangle();
					rect1.Stroke = Brushes.Transparent;
					rect1.Fill = new SolidColorBrush(Color.FromArgb(255, 76, 103, 121));
					rect1.HorizontalAlignment = HorizontalAlignment.Center;
					rect1.VerticalAlignment = VerticalAlignment.Center;
					rect1.Height = 6;
					rect1.Width = 6;
					double y = Math.Abs(x);

					if (y > nullzone)
						y -= nullzone;
					else
						y = 0.0f;

					// Same curve as the plotted line, applied to the live input; input 0.5 with
					// null zone 0 and power 1 puts this marker 52.5 pixels above centre.
					double n1 = Math.Pow(y, power);

					if (x > 0)
						n1 = -n1;

					rect1.Margin = new Thickness((x * 105) + 102, 102 + (n1 * 105.0), 0, 0);


					// The plot points are rebuilt on every axis event from the slider values read
					// at the start of this call.
					for (int i = 0; i < 200; i++)
					{
						double x1 = (double)(i - 100) / 100;
						double y1 = Math.Abs(x1);

						if (y1 > nullzone)
							y1 -= nullzone;
						else
							y1 = 0.0f;

						double n11 = Math.Pow(y1, power);

						if (x1 > 0)
							n11 = -n11;

						Point p = new Point(x1 * 105 + 105, 105.0 + n11 * 105.0);
						pline.Points.Add(p);
					}

					CurveCanvas.Children.Add(line);
					CurveCanvas.Children.Add(line1);
					CurveCanvas.Children.Add(pline);
					CurveCanvas.Children.Add(rect);
					CurveCanvas.Children.Add(rect1);
				}
			}
		}
	}
}
