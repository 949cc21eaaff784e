/*
 * Links the native terminal engine (PuTTYInterop) to the phone UI through a single Hub instance.
 * The engine calls back through IPuTTYInterop to build setting sections, labels and editors, each
 * keyed by an integer id and placed into a container that indexes _panels. Negative containers are
 * held out of view, and the engine later reads and writes values by id. Saving, loading, deleting
 * and opening a session all work by writing these special controls, notifying the engine and then
 * invoking its button by id. A dispatcher timer and a socket polling thread drive
 * PuTTYInterop.Tick on the UI thread, while navigation handling and TerminalActive decide when to
 * launch a session, go back or end the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Obralio.PuTTYComp;
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading;
using System.Windows.Input;
using Microsoft.Phone.Shell;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Reflection;
using Windows.Devices.Geolocation;
using Obralio.PuTTY.Editors;
using Obralio.PuTTY.Helpers;
using Obralio.PuTTY.Resources;
using MessageBox = System.Windows.MessageBox;
using System.Security.Cryptography;

namespace Obralio.PuTTY
{
	class Hub : IPuTTYInterop
	{
		public enum SpecialGroups
		{
			/// <summary>
			/// Negative values are container ids for controls that never get a panel; AddLabel and
			/// AddSettingControl skip them, and editors created here are also recorded in
			/// _specials.
			/// </summary>
			AppBar = -1,
			Session = -2
		}

		/// <summary>
		/// The static initializer runs the private constructor the first time the class is touched;
		/// EnsureInstance exists only to trigger that.
		/// </summary>
		public static Hub Instance = new Hub();

		public Action<string> SessionSaved = null;
		public readonly StackPanel HostPanel = new StackPanel();
		public readonly StackPanel TunnelsPanel = new StackPanel();
		private readonly IValueEditor _ctrlSessionName;
		private readonly ValuedListEx _ctrlSessionList;
		private readonly IValueEditor _ctrlSaveSession;
		private readonly IValueEditor _ctrlLoadSession;
		private readonly IValueEditor _ctrlDeleteSession;
		private readonly IValueEditor _ctrlOpen;
		private bool _isDirty = false;

		public Action Updated = null;

		public ObservableCollection<string> SessionList = new ObservableCollection<string>(); 

		private static readonly RNGCryptoServiceProvider Rand = new RNGCryptoServiceProvider();

		/// <summary>
		/// Looked up by reflection, so this is null when the root frame type has no FullScreen
		/// property, and TerminalActive then skips the call.
		/// </summary>
		private static readonly System.Reflection.PropertyInfo FullScreenProp = App.RootFrame.GetType().GetProperty("FullScreen");

		public readonly List<PivotItem> SettingsPivotItems = new List<PivotItem>();
		public readonly List<PivotItem> SettingsGroupPivotItems = new List<PivotItem>();
		public Action<Object> ShowSettingsSection = null;

		public readonly List<FrameworkElement> SettingsList = new List<FrameworkElement>();

		private readonly List<StackPanel> _panels = new List<StackPanel>();
		/// <summary>
		/// Keyed by the engine's control id; registering the same id again replaces the earlier
		/// editor.
		/// </summary>
		private readonly Dictionary<int, IValueEditor> _settings = new Dictionary<int, IValueEditor>();
		private readonly Dictionary<int, TextBlock> _labels = new Dictionary<int, TextBlock>();
		private readonly Dictionary<ConfigId, IValueEditor> _specials = new Dictionary<ConfigId, IValueEditor>();

		public static void EnsureInstance()
		{
			var instance = Instance;
		}

		/// <summary>
		/// The order matters: Link must come before Init and CreateControls because the engine
		/// calls back into this object while building controls.
		/// </summary>
		private Hub()
		{
			Storage.EnsureInstance();
			InitTimer();

			PuTTYInterop.SetDefaultFontSize(Params.DefaultFontSize);
			PuTTYInterop.Link(this);
			PuTTYInterop.Init(AppResources.ResourceLanguage);

			// A container id is the panel's index in _panels; it is taken before Add so both
			// panels line up, and it is also stored in Tag.
			int container = _panels.Count;
			HostPanel.Tag = container;
			_panels.Add(HostPanel);
			PuTTYInterop.CreateControls(container, "Internals/Host");

			container = _panels.Count;
			TunnelsPanel.Tag = container;
			_panels.Add(TunnelsPanel);
			PuTTYInterop.CreateControls(container, "Internals/NewTunnel");

			PuTTYInterop.CreateControls((int) SpecialGroups.Session, "Internals/Session");
			PuTTYInterop.CreateControls((int)SpecialGroups.AppBar, "");

			// These ids can only be resolved after every CreateControls call above, since
			// _settings is filled by those callbacks; positions 0 to 5 map to name, list, load,
			// save, delete and open.
			int[] controlIDs = PuTTYInterop.GetSpecialControls();
			_ctrlSessionName = _settings[controlIDs[0]];
			_ctrlSessionList = (ValuedListEx) _settings[controlIDs[1]];
			_ctrlLoadSession = _settings[controlIDs[2]];
			_ctrlSaveSession = _settings[controlIDs[3]];
			_ctrlDeleteSession = _settings[controlIDs[4]];
			_ctrlOpen = _settings[controlIDs[5]];

			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1d, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1d, GridUnitType.Star) });

			((ValuedTextBox)HostPanel.Children[0]).ValueChanged += (sender, args) =>
			{
				DoUpdated();
			};
			
			// RemoveAt(1) shifts the next child down, so reading index 1 twice takes the second
			// and third children of the host panel; they are then put side by side in two equal
			// star columns.
			var list1 = HostPanel.Children[1];
			HostPanel.Children.RemoveAt(1);
			var list2 = HostPanel.Children[1];
			HostPanel.Children.RemoveAt(1);

			grid.Children.Add(list1);
			grid.Children.Add(list2);
			Grid.SetColumn((FrameworkElement)list2, 1);

			HostPanel.Children.Insert(1, grid);

			_ctrlSessionName.Header = AppResources.SessionName;
			RebuildSessionList();
		}

		public string HostName
		{
			get { return ((ValuedTextBox)HostPanel.Children[0]).Text; }
		}

		public bool Dirty
		{
			get { return _isDirty; }
			set 
			{
				if (_isDirty != value)
				{
					_isDirty = value;
					DoUpdated();
				}
			}
		}

		private void DoUpdated()
		{
			if (Updated != null)
			{
				Updated();
			}
		}

		public void SaveSession()
		{
			// The callback writes the name and notifies the engine before invoking the save
			// button, so the engine saves under the new name; the list is rebuilt afterwards so it
			// shows the new entry.
			PopupTextBox.Prompt(_ctrlSessionName.Header, _ctrlSessionName.Value, result =>
			{
				_ctrlSessionName.Value = result;
				PuTTYInterop.NotifyControlChanged(_ctrlSessionName.ID);
				PuTTYInterop.InvokeControl(_ctrlSaveSession.ID);
				RebuildSessionList();
				if (SessionSaved != null)
				{
					SessionSaved(result);
				}
				Dirty = false;
			}, false);
		}

		private void RebuildSessionList()
		{
			SessionList.Clear();
			// Item 0 of the engine's list is the entry RestoreDefaults selects, so it is left out;
			// SessionList index i matches list item i + 1. For example, "web" at index 0 here is
			// item 1 there.
			foreach (var item in _ctrlSessionList.Items.Skip(1).Cast<ValuedListItem>())
			{
				SessionList.Add(item.Content);
			}

			Dirty = false;
		}

		public string CurrentSessionName()
		{
			// Returns an empty string when nothing is selected; item 0 returns its own content.
			return _ctrlSessionList.SelectedIndex == -1 ? String.Empty : ((ValuedListItem)_ctrlSessionList.Items[_ctrlSessionList.SelectedIndex]).Content;
		}

		public bool LoadSession(string session)
		{
			var idx = SessionList.IndexOf(session);
			if (idx != -1)
			{
				// Adds one to undo the Skip(1) offset from RebuildSessionList.
				_ctrlSessionList.SelectItem(idx + 1);
				PuTTYInterop.NotifyControlChanged(_ctrlSessionList.ID);
				PuTTYInterop.InvokeControl(_ctrlLoadSession.ID);
				// Clearing Dirty is posted instead of done at once, so it runs in a later turn of
				// the UI loop, after work the load has queued.
				SynchronizationContext.Current.Post(state => Dirty = false, null);

				return true;
			}
			return false;
		}

		public void Connect()
		{
			// Opening is ignored while the name prompt is showing.
			if (!PopupTextBox.IsOpen)
			{
				PuTTYInterop.InvokeControl(_ctrlOpen.ID);
			}
		}

		public void RestoreDefaults()
		{
			_ctrlSessionList.SelectItem(0);
			PuTTYInterop.NotifyControlChanged(_ctrlSessionList.ID);
			PuTTYInterop.InvokeControl(_ctrlLoadSession.ID);
			Dirty = false;
		}

		public void DeleteSession()
		{
			if (MessageBox.Show(String.Format(AppResources.DeleteKey, CurrentSessionName()), String.Format(AppResources.DeleteKey, CurrentSessionName()), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
			{
				// Deletes whichever session the engine's list has selected, which is the one named
				// in the confirmation.
				PuTTYInterop.InvokeControl(_ctrlDeleteSession.ID);
				RebuildSessionList();
			}
		}
		
		private void AddLabel(int container, UIElement child)
		{
			if (container >= 0)
			{
				_panels[container].Children.Add(child);
			}
		}

		private void AddSettingControl(int container, IValueEditor child, ConfigId setting)
		{
			if (container >= 0)
			{
				_panels[container].Children.Add(child.UIElement);
			}
			else
			{
				_specials[setting] = child;
			}
		}

		private void AddSettingControl(int container, UIElement child)
		{
			if (container >= 0)
			{
				_panels[container].Children.Add(child);
			}
		}

		private static Thread _socketMonitor;

		private DispatcherTimer _timer;

		private bool _isBackground;

		private Microsoft.Phone.Controls.PivotItem _currentSection;

		private void SettingSectionTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			if (ShowSettingsSection != null)
			{
				ShowSettingsSection(((FrameworkElement)sender).Tag);
			}
		}

		/// <summary>
		/// A level 0 call starts a new top-level group and gives it its own page labelled General;
		/// level then becomes 1 so that page's entry is indented 32 px. A level 2 entry would be
		/// indented 64 px.
		/// </summary>
		void IPuTTYInterop.CreateSettingSection(int level, string text, string path)
		{
			string label = text;
			if (level == 0)
			{
				_currentSection = new PivotItem() { Header = text };
				SettingsGroupPivotItems.Add(_currentSection);
				label = AppResources.General;
			}

			var item = new PivotItem();
			var panel = new StackPanel();
			item.Content = new ScrollViewer() {Content = panel};
			item.Tag = _currentSection;
			item.Header = label;

			// The new panel's index becomes the container id that the engine passes back to
			// CreateLabel and CreateGenericSetting during the CreateControls call at the end.
			var container = _panels.Count;
			_panels.Add(panel);

			SettingsPivotItems.Add(item);

			if (level == 0)
			{
				_currentSection.Tag = item;
				// The bold group header points through Tag to the General page, so tapping it
				// opens that page like the entry below it.
				var control = new TextBlock() { Text = text, FontSize = 32, Padding = new Thickness(5, 5, 5, 5), Tag = item, FontWeight = FontWeights.Bold};
				control.Tap += SettingSectionTap;
				SettingsList.Add(control);
				level = 1;
			}

			var section = new TextBlock() { Text = label, FontSize = 32, Padding = new Thickness(5, 5, 5, 5), Margin = new Thickness(32*level, 0, 0, 0), Tag = item};
			section.Tap += SettingSectionTap;
			
			// Only the entry labelled exactly "Tunnels" gets the red "New" badge beside it.
			if (label == "Tunnels")
			{
				var row = new StackPanel {Orientation = Orientation.Horizontal};
				row.Children.Add(section);
				row.Children.Add(new TextBlock()
				{
					Text = "New", 
					Foreground = new SolidColorBrush(Colors.Red), 
					FontSize = 18, 
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0.0, 5, 0, 5)
				});
				SettingsList.Add(row);
			}
			else
			{
				SettingsList.Add(section);
			}

			PuTTYInterop.CreateControls(container, path);
		}

		void IPuTTYInterop.CreateLabel(int container, int id, string text)
		{
			var textBlock = new TextBlock()
			{
				Text = text,
				Tag = id,
				FontSize = (double)Application.Current.Resources["PhoneFontSizeMedium"],
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(12, 12, 12, 0)
			};
			
			_labels[id] = textBlock;

			AddLabel(container, textBlock);
		}

		void IPuTTYInterop.CreateGenericSetting(int container, int id, string label, EControlType type, ConfigId setting)
		{
			// UpDownControl gets an editor only for the key file setting; every unmatched type
			// falls back to a text box at the null check below.
			IValueEditor c = null;
			switch (type)
			{
				case EControlType.DropDownList:
				case EControlType.RadioButtons:
					c = new ValuedList();
					break;
				case EControlType.EditBox:
					c = new ValuedTextBox();
					break;
				case EControlType.FileSelection:
					c = new ValuedListEx();
					break;
				case EControlType.ListBox:
					c = new ValuedList { SelectionMode = SelectionMode.Multiple };
					break;
				case EControlType.Password:
					c = new ValuedPassword();
					break;
				case EControlType.PushButton:
					c = new ValuedButton();
					break;
				case EControlType.StaticText:
					c = new ValuedList() {Visibility = Visibility.Collapsed};
					break;
				case EControlType.UpDownControl:
					if (setting == ConfigId.KeyFile)
					{
						c = new KeySelector();
						KeySelection.Button = c;
					}
					break;
				default:
					break;
			}

			if (c == null)
			{
				c = new ValuedTextBox();
			}

			c.Header = label;
			c.ID = id;
			// Any edit is passed to the engine by id and marks the session as having unsaved
			// changes.
			c.ValueChanged += OnValueChanged;

			_settings[id] = c;
			AddSettingControl(container, c, setting);
		}

		private void OnValueChanged(object sender, RoutedEventArgs args)
		{
			PuTTYInterop.NotifyControlChanged(((IValueEditor)sender).ID);
			Dirty = true;
		}

		void IPuTTYInterop.SetTextValue(int id, string value)
		{
			_settings[id].Value = value;
		}

		string IPuTTYInterop.GetTextValue(int id)
		{
			return _settings[id].Value;
		}

		void IPuTTYInterop.AddListItem(int id, string text, int value)
		{
			((IListEditor)_settings[id]).AddListItem(text, value);
		}

		void IPuTTYInterop.CreateCheckbox(int container, int id, string label, ConfigId setting)
		{
			// Checkboxes are never recorded in _specials, even with a negative container, and
			// report changes through Click rather than ValueChanged.
			var c = new ValuedCheckbox();
			((IValueEditor)c).Header = label;

			_settings[id] = c;
			AddSettingControl(container, c);

			c.Click += (sender, e) => 
			{
				PuTTYInterop.NotifyControlChanged(id);
				Dirty = true;
			};
		}

		bool IPuTTYInterop.GetChecked(int id)
		{
			// IsChecked is nullable; an indeterminate state is reported to the engine as false.
			var value = ((ToggleSwitch) _settings[id]).IsChecked;
			return value ?? false;
		}

		void IPuTTYInterop.SetChecked(int id, bool value)
		{
			((ToggleSwitch) _settings[id]).IsChecked = value;
		}

		int IPuTTYInterop.GetSelectedItem(int id, out int value)
		{
			// The selected index is returned and the engine value of that item is passed back
			// through the out parameter.
			var listEditor = ((IListEditor) _settings[id]);
			value = listEditor.SelectedValue;
			return listEditor.SelectedIndex;
		}

		bool IPuTTYInterop.IsListItemSelected(int id, int index)
		{
			return ((IListEditor) _settings[id]).IsItemSelected(index);
		}

		void IPuTTYInterop.RemoveListItem(int id, int index)
		{
			((IListEditor) _settings[id]).RemoveListItem(index);
		}

		void IPuTTYInterop.SelectItem(int id, int index)
		{
			((IListEditor)_settings[id]).SelectItem(index);
		}

		void IPuTTYInterop.UpdateLabel(int id, string text)
		{
			// Label ids are checked first, then editor headers; an id in neither map is ignored.
			if (_labels.ContainsKey(id))
			{
				_labels[id].Text = text;
			}
			else if(_settings.ContainsKey(id))
			{
				_settings[id].Header = text;
			}
		}

		void IPuTTYInterop.ClearItems(int id)
		{
			((IListEditor)_settings[id]).ClearItems();
		}
		
		bool IPuTTYInterop.ShowMessageBox(string text, string caption, bool allowCancel)
		{
			var value = MessageBox.Show(text, caption, allowCancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
			return (value == MessageBoxResult.OK);
		}

		public void Navigate(string path)
		{
			App.RootFrame.Navigate(new Uri(path, UriKind.Relative));
		}

		void IPuTTYInterop.UpdateStatus(bool isRunning)
		{
			TerminalActive = isRunning;
		}

		byte[] IPuTTYInterop.GetRandomBytes(int len)
		{
			// Filled from the cryptographic generator; len of zero gives an empty array.
			var data = new byte[len];
			Rand.GetBytes(data);
			return data;
		}

		void IPuTTYInterop.MaskInput(bool mask)
		{
			Terminal.MaskNextInput(mask);
		}

		void IPuTTYInterop.SetIsConnected(bool connected)
		{
			Terminal.IsConnected = connected;
		}

		void IPuTTYInterop.DoBeep()
		{
			Audio.Play(Sounds.Beep);
		}

		private static void RunSocketMonitor()
		{
			// The loop ends once _socketMonitor no longer refers to this thread, which happens
			// when monitoring is disabled or a newer thread replaces it. Each socket event posts a
			// Tick to the UI thread, as engine calls belong there.
			while (_socketMonitor == Thread.CurrentThread)
			{
				if (PuTTYInterop.HasSocketEvent())
				{
					Deployment.Current.Dispatcher.BeginInvoke(new Action(PuTTYInterop.Tick));
				}
			}
		}

		void IPuTTYInterop.EnableSocketMonitor(bool enable)
		{
			if (enable)
			{
				_socketMonitor = new Thread(RunSocketMonitor);
				_socketMonitor.Start();
			}
			else
			{
				_socketMonitor = null;
			}

		}

		public void BeforeNavigate(NavigatingCancelEventArgs e)
		{
			// Three forms are handled. "/launch?My%20Server" opens "My Server". The protocol form
			// carries the percent-encoded "putty:launch?" prefix and asks before launching. Any
			// "ssh" protocol form is declined. Other paths pass through unchanged.
			var path = e.Uri.ToString();
			if (path.StartsWith("/launch?"))
			{
				var session = Uri.UnescapeDataString(path.Substring("/launch?".Length));
				LaunchSession(e, session);
			}
			else if (path.StartsWith("/Protocol?encodedLaunchUri=putty%3Alaunch%3F"))
			{
				var session = Uri.UnescapeDataString(path.Substring("/Protocol?encodedLaunchUri=putty%3Alaunch%3F".Length));
				if (MessageBox.Show("An external application is trying to launch a saved session. Do you want to continue?", String.Format("Launch {0}?", session), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					LaunchSession(e, session);
				}
				else
				{
					// On decline, a running terminal keeps the app open and cancels the
					// navigation; otherwise the app ends.
					if (Instance.TerminalActive)
					{
						Terminal.Invalidate();
						e.Cancel = true;
					}
					else
					{
						Application.Current.Terminate();
					}
				}
			}
			else if (path.StartsWith("/Protocol?encodedLaunchUri=ssh"))
			{
				MessageBox.Show("The SSH URI protocol will be implimented soon");
				if (Instance.TerminalActive)
				{
					Terminal.Invalidate();
					e.Cancel = true;
				}
				else
				{
					Application.Current.Terminate();
				}
			}
		}

		private void LaunchSession(NavigatingCancelEventArgs e, string session)
		{
			// While a session runs, navigation is always cancelled; the warning appears only for a
			// different session or unsaved changes.
			if (Instance.TerminalActive)
			{
				if (session != CurrentSessionName() || _isDirty)
				{
					MessageBox.Show(AppResources.DisconnectFirst);
				}
				Terminal.Invalidate();
				e.Cancel = true;
			}
			else
			{
				// A name that is not in SessionList shows a message and ends the app, as nothing
				// else is open.
				if (Instance.LoadSession(session))
				{
					Instance.Connect();
				}
				else
				{
					MessageBox.Show(string.Format(AppResources.SessionNotFound, session));
					Application.Current.Terminate();
				}
			}
		}

		private void InitTimer()
		{
			// Created with a zero interval and left stopped; ScheduleTimer sets the real delay.
			_timer = new DispatcherTimer { Interval = new TimeSpan(0) };
			_timer.Tick += OnTick;
		}

		private void OnTick(object sender, EventArgs e)
		{
			// Stopping first makes each ScheduleTimer call yield a single Tick.
			_timer.Stop();
			PuTTYInterop.Tick();
		}

		private bool _terminalActive = false;
		public bool TerminalActive
		{
			get { return _terminalActive; }
			set
			{
				// Full screen follows the value on every set, even when it is unchanged.
				if (FullScreenProp != null)
				{
					FullScreenProp.SetMethod.Invoke(App.RootFrame, new object[] {value});
				}
				if (_terminalActive != value)
				{
					_terminalActive = value;
					// Becoming active only starts the geolocator; the rest handles the transition
					// to stopped.
					if (value)
					{
						StartGeolocator();
						return;
					}

					var wasBackground = _isBackground;
					_isBackground = false;
					// A disconnect while the app is in the background shows a toast and ends the
					// app.
					if (wasBackground)
					{
						var toast = new ShellToast { Title = "PuTTY", Content = AppResources.BeenDisconnected, NavigationUri = new Uri("/MainPage.xaml", UriKind.Relative) };
						toast.Show();
						Application.Current.Terminate();
					}
					else
					{
						StopGeolocator();
						// A disconnect on the terminal page goes back, or ends the app when there
						// is no page to go back to.
						if (App.RootFrame.CurrentSource.OriginalString.Contains("Terminal.xaml"))
						{
							if (App.RootFrame.CanGoBack)
							{
								App.RootFrame.GoBack();
							}
							else
							{
								Application.Current.Terminate();
							}
						}
						else
						{
							// Calling session from System List - Exit
							if (App.RootFrame.CurrentSource.OriginalString.StartsWith("/launch"))
							{
								Application.Current.Terminate();
							}
						}
					}
				}
			}
		}

		private Geolocator _geolocator;

		private void StartGeolocator()
		{
			// Only one Geolocator is ever created; later calls do nothing.
			if (_geolocator != null)
			{
				return;
			}

			_geolocator = new Geolocator
			{
				DesiredAccuracy = PositionAccuracy.Default,
				MovementThreshold = 100
			};

			_geolocator.StatusChanged += OnGeolocatorStatusChanged;

			_geolocator.PositionChanged += OnGeolocatorPositionChanged;
		}

		private static void OnGeolocatorStatusChanged(Geolocator sender, StatusChangedEventArgs e)
		{
		}

		private static void OnGeolocatorPositionChanged(Geolocator sender, PositionChangedEventArgs e)
		{
		}

		private void StopGeolocator()
		{
		}

		public void Resume()
		{
			_isBackground = false;
		}

		public void DemoteTimer()
		{
			// Marks the app as backgrounded so a later disconnect in TerminalActive ends the app;
			// Resume clears it.
			_isBackground = true;
			if (TerminalActive)
			{
				Audio.Play(Sounds.Minimize);
			}
		}

		void IPuTTYInterop.ScheduleTimer(ulong when)
		{
			// The engine passes the delay in milliseconds; for example, 250 is 0.25 s. Calling this
			// again restarts the timer with the new delay.
			_timer.Interval = new TimeSpan((long)when * TimeSpan.TicksPerMillisecond);
			_timer.Start();
		}
	}
}
