/*
 * Keeps the device and device-profile lists in Android layouts in step with the device handler,
 * and offers dialogs to rename, delete and create profiles and to map queues to profiles. Two
 * dictionaries tie each device or profile key to its cell, so later removal finds the right view.
 * Each list shows a DummyView placeholder while it has no entries; the first add clears the
 * placeholder and the last removal restores it. Queue-to-profile choices are sent as small JSON
 * strings to DeviceHandler.SetProfileQueueMappings. UpdateDeviceProfileQueueMappingsAbstract
 * rebuilds the mapping rows to match what comes back, updating existing rows in place.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Java.Interop;
using GarneMex;
using GarneMex.Devices;
using GarneMex.Pages;
using solvelor;
using solvelor.PeldaTro;
using PeldaTro.CustomViews.Implementations;
using GarneMex.Queues;

namespace PeldaTro.Pages
{
	public class MyPageDevices : PageDevices
	{
		Main MainActivity;
		/// <summary>
		/// The key joins the device type and id with no separator, so a type rendered as "A" and an
		/// id of "7" give the key "A7".
		/// </summary>
		Dictionary<string, DeviceCell> deviceMap = new Dictionary<string, DeviceCell>();

		/// <summary>
		/// Keyed by profile id. It holds both custom profiles and the other profiles, even though
		/// their cells go into different layouts.
		/// </summary>
		Dictionary<string, DeviceProfileCell> deviceProfileMap = new Dictionary<string, DeviceProfileCell>();

		public MyPageDevices(Main main)
		{
			this.MainActivity = main;
		}
		
		public override void InitAbstract()
		{
			ProgramManager.MainHandler.Run(delegate
			{
				MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).AddView(
					new DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_devices")));
				MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).AddView(
						new DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_device_profiles")));
			});

			// Each call to InitAbstract adds another handler to this event.
			ProgramManager.WebSessionCreated += delegate(JsonValue jsonValue)
			{
				ProgramManager.MainHandler.Run(() =>
				{
					MainActivity.DeviceScreen.ShowQueueMappingContent();

				});
			};
		}

		/// <summary>
		/// Changes views directly without posting to the main handler, so it must be called on the
		/// UI thread. The same holds for the other add, remove and clear methods here.
		/// </summary>
		public override void AddDeviceAbstract(Device dev)
		{
			DeviceCell dc = new DeviceCell(MainActivity, dev);
			string devid = dev.Type + dev.Id;
			// While the map is empty, the layout holds only the placeholder, so it is cleared
			// before the first real cell is added. Dictionary.Add throws if the key is already
			// present.
			if (deviceMap.Count == 0)
			{
				MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).RemoveAllViews();
			}


			deviceMap.Add(devid, dc);
			MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).AddView(deviceMap[devid]);
		}

		public override void RemoveDeviceAbstract(Device dev)
		{
			string devid = dev.Type + dev.Id;

			if (deviceMap.ContainsKey(devid))
			{
				MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).RemoveView(deviceMap[devid]);

				deviceMap.Remove(devid);
				// Removing the last device brings the placeholder back.
				if (deviceMap.Count == 0)
				{
					MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).AddView(new DummyView(
						MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_devices")));
				}
			}

            else
			{
				Console.WriteLine("Tried to remove a device from DeviceScreen that didn't exist!");
			}
		}

		public override void ClearAllDevicesAbstract()
		{
			deviceMap.Clear();
			MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).RemoveAllViews();
			MainActivity.FindViewById<LinearLayout>(Resource.Id.devScrollView).AddView(new DummyView(
				MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_devices")));		
		}

		public override void ClearAllDeviceProfilesAbstract()
		{
			deviceProfileMap.Clear();
			MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).RemoveAllViews();
			MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).AddView(new DummyView(
				MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_device_profiles")));
			// The non-custom profile layout is emptied without a placeholder, because it never
			// shows one.
			MainActivity.FindViewById<LinearLayout>(Resource.Id.viewInitDevProfileView).RemoveAllViews();
		}

		public override void AddDeviceProfileAbstract(DeviceProfile dev)
		{
			DeviceProfileCell dpc = new DeviceProfileCell(MainActivity, dev);
			deviceProfileMap.Add(dev.Id, dpc);

			// This is an exact type comparison, so a subclass of DeviceCustomProfile goes to the
			// non-custom layout.
			if (dev.GetType() == typeof(DeviceCustomProfile))
			{
				// The placeholder is removed only when it is the layout's sole child.
				if (MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).ChildCount == 1 && MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).GetChildAt(0).GetType() == typeof(DummyView))
				{
					MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).RemoveAllViews();
				}
				MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).AddView(dpc);
			}
			else
			{
				MainActivity.FindViewById<LinearLayout>(Resource.Id.viewInitDevProfileView).AddView(dpc);
			}
		}

		public override void RemoveDeviceProfileAbstract(DeviceProfile dev)
		{
			if (deviceProfileMap.ContainsKey(dev.Id))
			{
				if (dev.GetType() == typeof(DeviceCustomProfile))
				{
					MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).RemoveView(deviceProfileMap[dev.Id]);
					// Only the custom list gets a placeholder back when it becomes empty.
					if (MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).ChildCount == 0)
					{
						MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDevProfileView).AddView(
							new DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_device_profiles")));
					}
				}
				else
				{
					MainActivity.FindViewById<LinearLayout>(Resource.Id.viewInitDevProfileView).RemoveView(deviceProfileMap[dev.Id]);
				}

				deviceProfileMap.Remove(dev.Id);
			}
			else
			{
				Console.WriteLine("Tried to remove a device from DeviceScreen that didn't exist!");
			}
		}

		public override void ChangeToDeviceProfileAbstract(DeviceProfile dp)
		{
			// Only logs the call; this page does not change its views here.
			Console.WriteLine("ChangeToDeviceProfileAbstract");
		}

		public void ChangeProfileView(DeviceProfile dp)
		{
			// Opens a dialog with the profile name prefilled. Confirm saves the edited name, and
			// the neutral button deletes the profile.
			Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, 16974123));

			EditText input = new EditText(MainActivity);
			input.Text = dp.Name;
			builder.SetView(input);

			builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("change_profile"));
			builder.SetPositiveButton(Resource.String.confirm, (sender, e) => {
				ProgramManager.PageDevices.SaveDeviceProfile(dp.Id, input.Text);
			});

			builder.SetNeutralButton(Resource.String.delete_copy, (sender, e) => {
				// The active profile is checked when the button is clicked, not when the dialog
				// opens. Deleting the active profile is refused with a second dialog built on the
				// same builder variable.
				if (ProgramManager.DeviceHandler.ActiveProfile == dp.Id)
				{
					builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, 16974123));
					builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("you_cant_delete_active_profile"));
					builder.SetNegativeButton(
						Resource.String.close, (s2, e2) => { });
					builder.Show();
				}
				else
				{
					ProgramManager.PageDevices.DeleteDeviceProfile(dp.Id);
				}
			});
			builder.SetNegativeButton(
				Resource.String.cancel, (sender, e) => { });

			builder.Show();
		}

		public override void ShowNewProfileInput(bool show)
		{
			if (show)
			{
				Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, 16974123));

				EditText input = new EditText(MainActivity);
				builder.SetView(input);

				builder.SetTitle(ProgramManager.MainHandler.GetStringByKeyName("new_profile"));
				builder.SetPositiveButton(Resource.String.confirm, (sender, e) => {
					// The result of the create request is handled by
					// PageDevices.create_device_profileCompleted.
					ProgramManager.MainHandler.HideLoadingBar(false, false);
					// The body is built by concatenation, so typing Desk sends {"name":"Desk"}.
					ProgramManager.WebService.Begincreate_device_profile(ProgramManager.Extension, "{\"name\":\"" + input.Text + "\"}", ProgramManager.PageDevices.create_device_profileCompleted, null);
				});
				builder.SetNegativeButton(
					Resource.String.cancel, (sender, e) => { });

				builder.Show();
			}
		}
		/// <summary>
		/// Maps a queue ID to its row button. It persists across updates so that rows are edited in
		/// place rather than rebuilt.
		/// </summary>
		Dictionary<string, ListElementButton> deviceProfileQueueMap = new Dictionary<string, ListElementButton>();
		public override void UpdateDeviceProfileQueueMappingsAbstract(Dictionary<Queue, DeviceProfile> mappings)
		{
			const string TAG = "UpdateDeviceProfileQueueMappingsAbstract";
			Console.WriteLine(TAG);
			List<ListElementButton> toRemove = new List<ListElementButton>();
			// Loops over a copy because entries are removed from deviceProfileQueueMap inside the
			// loop, and changing a dictionary while enumerating it throws.
			Dictionary<string, ListElementButton> taskedit = new Dictionary<string, ListElementButton>(deviceProfileQueueMap);
			foreach (KeyValuePair<string, ListElementButton> item in taskedit)
			{
				bool exists = false;
				foreach (KeyValuePair<Queue, DeviceProfile> i in mappings)
				{
					if (i.Key.ID == item.Key)
					{
						exists = true;
						break;
					}
				}
				// Rows whose queue no longer appears in the mappings are dropped from the map now
				// and removed from the layout later, inside the main-handler delegate.
				if (!exists)
				{
					deviceProfileQueueMap.Remove(item.Key);
					toRemove.Add(item.Value);

				}

			}

			ProgramManager.MainHandler.Run(delegate
			{
				StringHeader sh = MainActivity.FindViewById<StringHeader>(Resource.Id.textPSettingsHeader);
				if (sh.Visibility != Android.Views.ViewStates.Visible)
				{
					sh.Visibility = Android.Views.ViewStates.Visible;
				}
				LinearLayout linerLayout = MainActivity.FindViewById<LinearLayout>(Resource.Id.viewDeviceProfileSetting);
				// An empty map means the layout can only hold the placeholder, so it is cleared
				// before rows are added.
				if (deviceProfileQueueMap.Count == 0)
					linerLayout.RemoveAllViews();
				foreach (ListElementButton item in toRemove) {
					linerLayout.RemoveView(item);
				}
				// Existing rows only get new labels. New rows open the profile menu with exists
				// set to true, so it offers "remove mapping" as well.
				foreach (KeyValuePair<Queue, DeviceProfile> pair in mappings)
				{
					if (deviceProfileQueueMap.ContainsKey(pair.Key.ID))
					{
						ListElementButton item = deviceProfileQueueMap[pair.Key.ID];
						item.Value = pair.Value.Name;
						item.Text = pair.Key.Name;
					}
					else {
						ListElementButton item = new ListElementButton(MainActivity);

						item.Value = pair.Value.Name;
						item.Text = pair.Key.Name;
						item.Click += (object s, EventArgs e) =>
						{
							// Each iteration captures its own pair, so each button opens the menu
							// for its own queue.
							OpenProfileMenuForQueue(pair.Key.ID, true);
						};

						deviceProfileQueueMap.Add(pair.Key.ID, item);

						linerLayout.AddView(item);
					}


				}

				// If no mappings remain after reconciling, the placeholder is shown.
				if (deviceProfileQueueMap.Count == 0)
					linerLayout.AddView(new DummyView(MainActivity, ProgramManager.MainHandler.GetStringByKeyName("no_profile_queue_mappings")));

			});

		}

		public override void ShowNewProfileQueueMapping(bool show)
		{

			try
			{

				// Only queues that have no profile mapping yet are offered. The inlist and inlistq
				// lists stay index-aligned, so the tapped index picks the matching queue.
				List<Queue> temp = ProgramManager.QueueHandler.Queues.ToList();

				List<string> inlist = new List<string>();
				List<Queue> inlistq = new List<Queue>();

				foreach (Queue item in temp)
				{
					if (!ProgramManager.DeviceHandler.DeviceProfileQueueMappings.TryGetValue(item, out DeviceProfile profile))
					{
						inlistq.Add(item);
						inlist.Add(item.Name);
					}
				}

				AlertDialog.Builder builder = new AlertDialog.Builder(
					new ContextThemeWrapper(MainActivity, 16974123));
				string title = ProgramManager.MainHandler.GetStringByKeyName("choose_queue");
				builder.SetTitle(title);
				builder.SetItems(inlist.ToArray(), (sender, e) =>
				{
					// Guards against a tapped index outside the offered list.
					if (inlist.Count > e.Which)
					{
						Queue queue = inlistq[e.Which];

						OpenProfileMenuForQueue(queue.ID, false);

					}

				});

				builder.SetNegativeButton(
					Resource.String.cancel, (sender, e) => { });

				// The dialog is built on the calling thread but shown through the main handler.
				ProgramManager.MainHandler.Run(delegate
				{
					builder.Show();
				});
			}
			catch (Exception ex)
			{
				// Any exception is reported under this method's name instead of propagating.
				ProgramManager.MainHandler.ReportException("ShowNewProfileQueueMapping", ex, true);
			}
		}

		private void OpenProfileMenuForQueue(string queueid, bool exists)
		{
			try
			{
				// An unknown queue id returns silently, with no dialog.
				if (!(ProgramManager.QueueHandler.QueuesMap.TryGetValue(queueid, out Queue queue)))
				{
					return;
				}
                AlertDialog.Builder builder = new AlertDialog.Builder(new ContextThemeWrapper(
					MainActivity, 16974123));
				string title = ProgramManager.MainHandler.GetStringByKeyName("set_profile_for") + " " + queue.Name;
				builder.SetTitle(title);
				List<DeviceProfile> tmplist = ProgramManager.DeviceHandler.DeviceProfiles.ToList();
				// When exists is true, a leading "remove mapping" item shifts every profile down
				// by one. With 3 profiles there are 4 items, and tapping index 3 selects
				// tmplist[2].
				int itemCount = exists ? tmplist.Count + 1 : tmplist.Count;

				string[] internalItems = new string[itemCount];
				int start = 0;
				if (exists)
				{
					internalItems[0] = ProgramManager.MainHandler.GetStringByKeyName("remove_mapping");
					start = 1;
				}
				for (int i = 0; i < tmplist.Count; ++i)
				{
					DeviceProfile dp = tmplist[i];
					internalItems[i + start] = dp.Name;
				}

				builder.SetItems(internalItems, (sender, e) =>
				{
					if (itemCount > e.Which)
					{
						string str = "{}"; //remove mapping
						// Tapping index 0 of an existing mapping leaves str as "{}", which clears
						// the mapping; any other tap picks the profile at e.Which - start.
						if (!exists || e.Which > 0)
						{
							DeviceProfile nDeviceProfile = tmplist[e.Which - start];
							str = "{\"profileid\":\"" + nDeviceProfile.Id + "\"}";
						}
						// For queue q1 and profile p9 this sends {"q1":{"profileid":"p9"}}, and
						// removing the mapping sends {"q1":{}}.
						string tString = "{\"" + queue.ID + "\":" + str + "}";
						ProgramManager.DeviceHandler.SetProfileQueueMappings(tString);

					}

				});


				builder.SetNegativeButton(
					Resource.String.cancel, (sender, e) => { });

				ProgramManager.MainHandler.Run(delegate
				{
					builder.Show();
				});
			}
			catch (Exception ex)
			{
				// Failures building or showing the menu are reported under this method's name.
				ProgramManager.MainHandler.ReportException("OpenProfileMenuForQueue", ex, true);
			}
		}
	}
}
