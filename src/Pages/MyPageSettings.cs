/*
 * Drives the Android settings screen and several status dialogs. It wires the screen's buttons to
 * dialogs, and passes the user's choices to Change* methods that are not defined here. It also
 * redraws rows and icons from the shared ProgramManager state when the *Changed and *Abstract
 * callbacks run. Nearly every dialog is built with a light device theme and shown inside
 * ProgramManager.MainHandler.Run, as is most view work. GroupElements keeps group rows matched
 * with the children of the settings_groups_linear layout. InitAbstract must run once before any
 * settings button responds to taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarneMex;
using GarneMex.Contacts;
using GarneMex.Devices;
using GarneMex.Pages;
using PeldaTro;
using solvelor.PeldaTro;
using PeldaTro.Screens;
using PeldaTro.CustomViews.Implementations;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Content;
using System.Text;
using Android.Graphics.Drawables;
using Android;
using Android.Telephony;
using Android.Net;
using Android.App;
using Android.Provider;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.OS;
using PeldaTro.misc.permission;
using PeldaTro.misc;

namespace PeldaTro.Pages
{
    /// <summary>
    /// Settings page for Android. It overrides PageSettings members to show dialogs and update
    /// views, and uses MainActivity to find views, read resources and start system activities.
    /// </summary>
    public class MyPageSettings : PageSettings
    {
        /// <summary>
        /// Activity whose layout holds every settings view found by id in this class, set once by
        /// the constructor. The permission checks instead use the static Main.MainActivity.
        /// </summary>
        Main MainActivity;

        private void HandleEventHandler(object sender, DialogClickEventArgs e)
        {
            
        }

        /// <summary>
        /// Group rows keyed by group ID. Each value is the view added to settings_groups_linear.
        /// The ContainsKey check in AddGroupAbstract keeps one row per ID. ClearGroupsAbstract
        /// empties both the dictionary and the layout, so they stay in step.
        /// </summary>
        Dictionary<string, ListElementSettingsGroup> GroupElements = new Dictionary<string, ListElementSettingsGroup>();

        public MyPageSettings(Main MainActivity)
        {
            this.MainActivity = MainActivity;
        }

        /// <summary>
        /// Attaches a click handler to each settings control. Because += adds handlers rather than
        /// replacing them, a second call would make each tap run its action twice.
        /// </summary>
        public override void InitAbstract()
        {
            var mainHandler = ProgramManager.MainHandler;
            // All lookups and handler setup run in one delegate handed to MainHandler.Run, the
            // same route the other view updates below use.
            mainHandler.Run(new MainHandlerDelegate(delegate
            {
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_dial_direction).Click += delegate { ChangeDialDirectionButton(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_follow_pbx).Click += delegate { ChangeFollowPBXButton(); };
                // Sends true whenever the stored value is anything but "YES", including null or
                // "NO". So "YES" sends false, and every other value sends true.
                // MobilesPrivateModeChanged shows this same inversion ("YES" reads as off).
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_mobiles_private).Click += (o, e) => { ChangeAllMesDirectToExt(ProgramManager.ContactHandler.MyContact.AllMesDirectToExt != "YES"); };
                // Toggles by sending the opposite of the current UseCallInfo flag.
                // UseCallInfoChanged later redraws the row and the two permission rows from the
                // new flag.
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_use_callinfo).Click += delegate { ChangeUseCallInfo(!ProgramManager.ContactHandler.MyContact.UseCallInfo); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_resetandreload).Click += delegate { ResetAndReload(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_logout).Click += delegate { Logout(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_outgoing_number).Click += delegate { ChangeOutgoingNumberButton(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_pickup_device).Click += delegate { ChangePickupDeviceButton(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_softphone_active).Click += delegate { ChangeSofthoneActiveButton(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_change_callout_setup).Click += delegate { ChangeCalloutSetupButton(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_show_groups).Click += delegate { ShowGroupsSettings(); };
                MainActivity.FindViewById<Button>(Resource.Id.settings_show_priority_numbers).Click += delegate { ShowPriorityNumberSettings(); };
                // Label is built as the open_your string, a space, the app's label from the
                // package manager, a space, then the settings string.
                MainActivity.FindViewById<TextView>(Resource.Id.settings_priority_number_text).Text = MainActivity.Resources.GetString(Resource.String.open_your) + " " + Android.App.Application.Context.ApplicationInfo.LoadLabel(MainActivity.PackageManager) + " "+ MainActivity.Resources.GetString(Resource.String.settings);
                MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_overlay).Click += delegate
                {
                    // Opens the system screen where the user can let this package draw overlays.
                    // The package is passed as a "package:" URI so that screen opens for this app.
                    var intent = new Intent("android.settings.action.MANAGE_OVERLAY_PERMISSION", Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                    MainActivity.StartActivity(intent);
                };

                // Same label pattern as above, ending with the settings_phonestate string. After a
                // granted request the text may be replaced with the settings_phonenumber variant.
                MainActivity.FindViewById<TextView>(Resource.Id.settings_change_phonestate_phonenumber_text)
                    .Text = MainActivity.Resources.GetString(Resource.String.open_your) + " " + Android.App.Application.Context.ApplicationInfo.LoadLabel(MainActivity.PackageManager) + " " + MainActivity.Resources.GetString(Resource.String.settings_phonestate);
                MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_phonestate_phonenumber).Click += delegate
                {
                    // Asks for READ_PHONE_STATE. The callback receives whether the permission was
                    // granted, and each branch below handles one answer.
                    PermissionRequester.Request(Android.Manifest.Permission.ReadPhoneState, delegate(bool allowed)
                    {
                        if (allowed)
                        {
                            var mainView = MainActivity.FindViewById<ScrollView>(Resource.Id.mainview);
                            var statusAreaPhoneIcon = mainView.FindViewById<LinearLayout>(Resource.Id.settings_change_phonestate_phonenumber);

                            // The row's visibility is only changed while the call-info row
                            // displays the "on" string. It compares the shown text, not the
                            // contact's flag, so it relies on UseCallInfoChanged having set that
                            // text.
                            if (mainView.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_use_callinfo)
                                    .Value == MainActivity.Resources.GetString(Resource.String.on))
                            {
                                // Hides the row once it is visible and the permission is now
                                // granted, and shows it again if it is gone while the permission
                                // is denied. The other two combinations leave the row unchanged.
                                if (statusAreaPhoneIcon.Visibility == ViewStates.Visible && ContextCompat.CheckSelfPermission(Main.MainActivity, Android.Manifest.Permission.ReadPhoneState) == Android.Content.PM.Permission.Granted)
                                {
                                    statusAreaPhoneIcon.Visibility = ViewStates.Gone;
                                }
                                else if (statusAreaPhoneIcon.Visibility == ViewStates.Gone && ContextCompat.CheckSelfPermission(Main.MainActivity, Android.Manifest.Permission.ReadPhoneState) == Android.Content.PM.Permission.Denied)
                                {
                                    statusAreaPhoneIcon.Visibility = ViewStates.Visible;
                                }
                            }

                            // When Android reports that no rationale should be shown for this
                            // permission, the row text switches to the phone-number wording.
                            if (!ActivityCompat.ShouldShowRequestPermissionRationale(Main.MainActivity, Android.Manifest.Permission.ReadPhoneState))
                            {
                                MainActivity.FindViewById<TextView>(Resource.Id.settings_change_phonestate_phonenumber_text).Text = MainActivity.Resources.GetString(Resource.String.open_your) + " " + Android.App.Application.Context.ApplicationInfo.LoadLabel(MainActivity.PackageManager) + " " + MainActivity.Resources.GetString(Resource.String.settings_phonenumber);

                            }
                        }
                        else
                        {
                            // A refusal opens the app's details page in system settings, where the
                            // permission can be changed by hand, since a plain request cannot show
                            // the prompt again.
                            var intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS", Android.Net.Uri.Parse("package:" + Android.App.Application.Context.PackageName));
                            MainActivity.StartActivity(intent);
                        }
                    }, false);
                };
                
            }));
        }

        /// <summary>
        /// Loads the priority lists from the web service. The first callback shows them; the second
        /// callback is empty, so that outcome shows nothing.
        /// </summary>
        public void ShowPriorityNumberSettings()
        {
            ProgramManager.PagePriority.PriorityHandler.GetListsFromWebservice(delegate
            {
                ProgramManager.PagePriority.ShowPriorityLists();
            }, delegate { });
        }

        /// <summary>
        /// Wraps the existing settings_groups scroll view in a screen titled with the groups
        /// string, hides its status button, and pushes it onto the navigation stack.
        /// </summary>
        public void ShowGroupsSettings()
        {
            var scrollView = MainActivity.FindViewById<ScrollView>(Resource.Id.settings_groups);
            var title = MainActivity.Resources.GetString(Resource.String.groups);
            var screen = new ScreenSolvelor(MainActivity, scrollView, title);
            screen.ShowMyStatusButton = false;
            MainActivity.NavigationController.PushScreen(screen, true, true);
        }

        /// <summary>
        /// Lists the display values of OutgoingNumberMap and maps the chosen text back to its key
        /// through invert. Display texts must be unique, because Dictionary.Add throws on a
        /// repeated text and the dialog would never open.
        /// </summary>
        public void ChangeOutgoingNumberButton()
        {
            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.outgoing_numbers);

            List<string> items = new List<string>();

            Dictionary<string, string> invert = new Dictionary<string, string>();
            // Locks the map object while copying, so the copy does not overlap other code that
            // locks the same map. The dialog then works only from the copies.
            lock (ProgramManager.ContactHandler.OutgoingNumberMap)
            {
                foreach (var item in ProgramManager.ContactHandler.OutgoingNumberMap)
                {
                    items.Add(item.Value);
                    invert.Add(item.Value, item.Key);
                }
            }

            builder.SetItems(items.ToArray(), delegate(object sender, DialogClickEventArgs e)
                {
                    // Guards the tapped index, then goes from index to text to key. For example,
                    // with items ["A", "B"], a tap on 1 gives "B" and then invert["B"], the key
                    // stored for B.
                    if (e.Which < items.Count)
                    {
                        var key = invert[items[e.Which]];
                        ChangeOutgoingNumber(key);
                    }
                }
            );
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

            // The dialog is built outside but shown through MainHandler.Run, like the other pick
            // lists here.
            ProgramManager.MainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// Offers "all phones" at index 0, followed by one entry per device. The device list is
        /// copied with ToList, so indexes stay fixed even if the handler's collection changes while
        /// the dialog is open.
        /// </summary>
        public void ChangePickupDeviceButton()
        {
            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.external_line_setting);

            List<string> items = new List<string>();
            items.Add(MainActivity.Resources.GetString(Resource.String.all_phones));

            List<Device> tmplist;
            tmplist = ProgramManager.DeviceHandler.Devices.ToList();

            foreach (var device in tmplist)
            {
                items.Add(device.GetNameToDisplay());
            }

            builder.SetItems(items.ToArray(), delegate(object sender, DialogClickEventArgs e)
            {
                // Index 0 is the all-phones choice, sent as an empty key. Any other index n
                // selects tmplist[n-1]. With devices [d0, d1], a tap on 2 sends d1.Key().
                if(e.Which == 0)
                {
                    ChangePickupDevice("");
                }
                else if(e.Which-1 < tmplist.Count)
                {
                    ChangePickupDevice(tmplist[e.Which-1].Key());
                }
            }
            );
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

            ProgramManager.MainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// Two fixed entries, softphone at 0 and the regular phone/dial-direction choice at 1. The
        /// raw index goes to ChangeCalloutSetupDelegate, so this order has to match what that
        /// method expects.
        /// </summary>
        public void ChangeCalloutSetupButton()
        {
            var mainHandler = ProgramManager.MainHandler;

            string[] items = new string[] { mainHandler.GetStringByKeyName("softphone"), mainHandler.GetStringByKeyName("regular_phone_dialdir") };

            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(mainHandler.GetStringByKeyName("start_calls_with"));
            builder.SetItems(items, delegate(object sender, DialogClickEventArgs e)
            {
                ChangeCalloutSetupDelegate(e.Which);
            }
            );
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

            mainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// Works out whether to turn the softphone on or off from its state at the moment of the
        /// tap. That value is captured, so confirming applies exactly what the title asked about,
        /// even if the state changes while the dialog is open.
        /// </summary>
        public void ChangeSofthoneActiveButton()
        {
            string title = "";
            bool activate = !ProgramManager.SoftphoneHandler.GetSoftphoneActive();
            if (!activate)
            {
                title = ProgramManager.MainHandler.GetStringByKeyName("sure_you_want_to_deactivate_softphone");
            }
            else
            {
                title = ProgramManager.MainHandler.GetStringByKeyName("sure_you_want_to_activate_softphone");
            }

            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            // A question mark is appended to whichever confirmation text was chosen. Unlike the
            // pick lists, this dialog is shown directly, not through MainHandler.Run.
            builder.SetTitle(title + "?");
            builder.SetPositiveButton(MainActivity.GetString(Resource.String.yes), delegate(object sender, DialogClickEventArgs e)
            {
                ChangeSoftphoneActive(activate);
            });
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });
            builder.Show();
        }

        /// <summary>
        /// Only the Yes button calls ProgramManager.ResetAndReload. Cancel closes the dialog and
        /// does nothing else.
        /// </summary>
        public void ResetAndReload()
        {
            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.confirm_restart);
            builder.SetPositiveButton(MainActivity.GetString(Resource.String.yes), delegate(object sender, DialogClickEventArgs e)
            {
                ProgramManager.ResetAndReload();
            });
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });
            builder.Show();
        }

        /// <summary>
        /// Confirming calls MainHandler.SwitchUser. Cancel does nothing.
        /// </summary>
        public void Logout()
        {
            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.confirm_restart);
            builder.SetPositiveButton(MainActivity.GetString(Resource.String.yes), delegate(object sender, DialogClickEventArgs e)
            {
                ProgramManager.MainHandler.SwitchUser();
            });
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });
            builder.Show();
        }

        /// <summary>
        /// Offers ways to set a return time for the contact and saves the status together with it.
        /// A status_key above -1 takes status and profile from that status choice. -1 keeps the
        /// contact's current StatusRaw and SettingsProfile.
        /// </summary>
        public override void ChangeReturnTimeButton(int status_key, Contact contact)
        {
            var mainHandler = ProgramManager.MainHandler;

            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.return_time);
            string[] items = new string[] { MainActivity.GetString(Resource.String.set_own_end_time), MainActivity.GetString(Resource.String.return_date), MainActivity.GetString(Resource.String.in1), MainActivity.GetString(Resource.String.in2), MainActivity.GetString(Resource.String.in3), MainActivity.GetString(Resource.String.in4), MainActivity.GetString(Resource.String.tomorrow) };
            builder.SetItems(items, delegate(object sender, DialogClickEventArgs e)
            {
                string returnTime = "";
                if (e.Which < items.Length)
                {
                    string status, profile;
                    if (status_key > -1)
                    {
                        var thetuple = GetStatusAndProfileFromChoice(status_key, contact.StatusMappings);
                        profile = thetuple.Item2;
                        status = thetuple.Item1;
                    }
                    else
                    {
                        profile = contact.SettingsProfile;
                        status = contact.StatusRaw;
                    }
                    // Choices are recognised by comparing display text with the resource strings,
                    // not by index. If two resources translate to the same text, the first
                    // matching branch wins.
                    if (items[e.Which] == MainActivity.GetString(Resource.String.return_date))
                    {
                        // The date choice saves later, from the picker's callback. The return
                        // right after this call ends the tap handler without saving anything.
                        DateTimePickerPopup(delegate (DateTime dateTime)
                        {
                            // The picked value has Kind Unspecified, so ToUniversalTime treats it
                            // as local time before it is turned into a string.
                            dateTime = dateTime.ToUniversalTime();
                            returnTime = ProgramManager.PageSettings.DateToString(dateTime);
                            returnTime = PageSettings.FormatUnixReturnTime(returnTime);
                            // A null from FormatUnixReturnTime stops the save, so an unusable date
                            // leaves the status as it was.
                            if (returnTime == null)
                            {
                                return;
                            }
                            // The contact's existing note is passed through unchanged, so only
                            // status, return time and profile change.
                            ProgramManager.PageSettings.SaveStatus("", status, returnTime, contact.Notice, profile, contact.ID);

                        }, contact);
                        return;
                    }
                    // Each quick option maps to a fixed postfix string for ToDate.
                    // set_own_end_time matches none of these branches, so its postfix stays empty.
                    string postfix = "";
                    if (items[e.Which] == MainActivity.GetString(Resource.String.in1))
                    {
                        postfix = "30";
                    }
                    else if (items[e.Which] == MainActivity.GetString(Resource.String.in2))
                    {
                        postfix = "60";
                    }
                    else if (items[e.Which] == MainActivity.GetString(Resource.String.in3))
                    {
                        postfix = "120";
                    }
                    else if (items[e.Which] == MainActivity.GetString(Resource.String.in4))
                    {
                        postfix = "180";
                    }
                    else if (items[e.Which] == MainActivity.GetString(Resource.String.tomorrow))
                    {
                        postfix = "tomorrow";
                    }
                    // Same path as the date picker: convert, format, skip on null, then save the
                    // status with the contact's note.
                    returnTime = ProgramManager.PageSettings.ToDate(postfix);
                    returnTime = PageSettings.FormatUnixReturnTime(returnTime);
                    if (returnTime == null)
                    {
                        return;
                    }
                    ProgramManager.PageSettings.SaveStatus("", status, returnTime, contact.Notice, profile, contact.ID);
                    return;
                }
            }
            );
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

            mainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// Shows a date picker and then a time picker, and passes the combined local date and time
        /// to returnDelegate. Both start from the contact's return time when ReturnTimeEpoch is
        /// set, otherwise from now.
        /// </summary>
        public override void DateTimePickerPopup(DateTimeReturnDelegate returnDelegate, Contact contact)
        {
            var mainHandler = ProgramManager.MainHandler;

            var c = DateTime.Now;
            if (!string.IsNullOrEmpty(contact.ReturnTimeEpoch))
            {
                c = ProgramManager.DateFormatter.TimestampToDateTime(contact.ReturnTimeEpoch);
            }
            // Android's date picker counts months from 0, so c.Month - 1 goes in and MonthOfYear +
            // 1 comes out. For March, 2 is passed in and 2 + 1 = 3 is rebuilt.
            DatePickerDialog dpd = new DatePickerDialog(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight), delegate (object sender1, DatePickerDialog.DateSetEventArgs dateArgs)
            {
                // The time picker opens only after a date is set, in 24-hour mode. Seconds are
                // fixed at 0.
                TimePickerDialog tpd = new TimePickerDialog(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight), delegate (object sender2, TimePickerDialog.TimeSetEventArgs timeArgs)
                {
                    returnDelegate(new DateTime(dateArgs.Year, dateArgs.MonthOfYear + 1, dateArgs.DayOfMonth, timeArgs.HourOfDay, timeArgs.Minute, 0));
                }, c.Hour, c.Minute, true);
                tpd.Show();
            }, c.Year, c.Month - 1, c.Day);

            mainHandler.Run(delegate
            {
                dpd.Show();
            });
        }

        /// <summary>
        /// Three dialing modes at indexes 0 to 2, in the order normal, direct, dial-direction. The
        /// tapped index goes unchanged to ChangeDialDirectionDelegate.
        /// </summary>
        public override void ChangeDialDirectionButton()
        {
            var mainHandler = ProgramManager.MainHandler;

            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.type_of_dialing);
            builder.SetItems(new string[] { MainActivity.GetString(Resource.String.dial_normal), MainActivity.GetString(Resource.String.dial_direct), MainActivity.GetString(Resource.String.dial_dialdir) }, delegate(object sender, DialogClickEventArgs e)
            {
                ChangeDialDirectionDelegate(e.Which);
            });
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });


            mainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// If the contact has a note, a menu offers to edit it (the popup opens with the current
        /// note) or to remove it (an empty note is saved). Without a note, the input popup opens at
        /// once with an empty value.
        /// </summary>
        public override void ChangeNoteButton(Contact contact)
        {
            var mainHandler = ProgramManager.MainHandler;

            if (!string.IsNullOrEmpty(contact.Notice))
            {
                var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
                builder.SetTitle(Resource.String.status_note);
                builder.SetItems(new string[] { MainActivity.GetString(Resource.String.change_status_text), MainActivity.GetString(Resource.String.remove_status_text) }, delegate(object sender, DialogClickEventArgs e)
                {
                    if (e.Which == 0)
                    {
                        MainActivity.ShowInputPopup(
                            delegate(string s)
                            {
                                ChangeNote(s, contact);
                            },

                            MainActivity.GetString(Resource.String.change_status_text),
                            "",
                            contact.Notice,
                            MainActivity.Resources.GetString(Resource.String.m_save)
                            );
                    }
                    if (e.Which == 1)
                    {
                        ChangeNote("", contact);
                    }
                });
                builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

                mainHandler.Run(delegate
                {
                    builder.Show();
                });
            }
            else
            {
                MainActivity.ShowInputPopup(
                            delegate(string s)
                            {
                                ChangeNote(s, contact);
                            },

                            MainActivity.GetString(Resource.String.change_status_text),
                            "",
                            "",
                            MainActivity.Resources.GetString(Resource.String.m_save)
                            );
            }
        }

        /// <summary>
        /// The status list comes from CreateStatusArray, and the same index is used on
        /// contact.StatusMappings, so the two must stay aligned. Example: tapping 2 on a mapping
        /// that is not a forward calls ChangeReturnTimeButton(2, contact).
        /// </summary>
        public override void ChangeStatusButton(Contact contact)
        {
            var mainHandler = ProgramManager.MainHandler;

            var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
            builder.SetTitle(Resource.String.management_of_status);

            var tmpStatusMappingsArray = ProgramManager.ContactHandler.CreateStatusArray(null, contact.StatusMappings);

            builder.SetItems(tmpStatusMappingsArray, delegate(object sender, DialogClickEventArgs e)
            {
                // Ignores an index past the end of the shown array before contact.StatusMappings
                // is indexed.
                if(tmpStatusMappingsArray.Length < (e.Which + 1))
                {
                    return;
                }
                // A forward mapping opens the forward dialog at any index. Index 0 changes the
                // status directly, and every other index also asks for a return time.
                if (contact.StatusMappings[e.Which].Key == "forward")
                {
                    ChangeForwardButton(contact);
                }
                else if (e.Which == 0)
                {
                    ChangeStatusDelegate(e.Which, contact);
                }
                else
                {
                    ChangeReturnTimeButton(e.Which, contact);
                }
                
            });
            builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

            mainHandler.Run(delegate
            {
                builder.Show();
            });
        }

        /// <summary>
        /// Same pattern as the note dialog, keyed by contact ID. Edit opens the popup with the
        /// current forward number, Remove sends an empty number, and with no number set the popup
        /// opens at once.
        /// </summary>
        public override void ChangeForwardButton(Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.ForwardNumber))
            {
                var builder = new Android.App.AlertDialog.Builder(new ContextThemeWrapper(MainActivity, Android.Resource.Style.ThemeDeviceDefaultLight));
                builder.SetTitle(Resource.String.forward_number_set);
                builder.SetItems(new string[] { MainActivity.GetString(Resource.String.change_number), MainActivity.GetString(Resource.String.remove_number) }, delegate(object sender, DialogClickEventArgs e)
                {
                    if (e.Which == 0)
                    {
                        MainActivity.ShowInputPopup(delegate (string s) 
                        {
                            ChangeForward(s, contact.ID);
                        },

                            MainActivity.GetString(Resource.String.change_forward_number),
                            "",
                            contact.ForwardNumber,
                            MainActivity.Resources.GetString(Resource.String.m_save)
                            );
                    }
                    if (e.Which == 1)
                    {
                        ChangeForward("", contact.ID);
                    }
                });
                builder.SetNegativeButton(Resource.String.ButtonCancel, delegate { });

                ProgramManager.MainHandler.Run(delegate
                {
                    builder.Show();
                });
            }
            else
            {
                MainActivity.ShowInputPopup(delegate (string s) 
                {
                    ChangeForward(s, contact.ID);
                },

                    MainActivity.GetString(Resource.String.change_forward_number),
                    "",
                    "",
                    MainActivity.Resources.GetString(Resource.String.m_save)
                    );
            }
        }

        /// <summary>
        /// Sends the opposite of MyContact's current FollowPBXStatus. FollowPBXChanged redraws the
        /// row from the stored value.
        /// </summary>
        public override void ChangeFollowPBXButton()
        {
            ChangeFollowPBX(!ProgramManager.ContactHandler.MyContact.FollowPBXStatus);
        }

        public override void FollowPBXChanged()
        {
            var mainHandler = ProgramManager.MainHandler;

            mainHandler.Run(delegate
            {
                // Shows the on or off resource string according to MyContact's FollowPBXStatus.
                var x = ProgramManager.ContactHandler.MyContact.FollowPBXStatus ? MainActivity.Resources.GetString(Resource.String.on) : MainActivity.Resources.GetString(Resource.String.off);
                MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_follow_pbx).Value = x;
            });
        }

        /// <summary>
        /// A null AllMesDirectToExt hides the row entirely. "YES" shows off, and any other value
        /// shows on, matching the inverted toggle in InitAbstract.
        /// </summary>
        public override void MobilesPrivateModeChanged()
        {
            var mainHandler = ProgramManager.MainHandler;

            mainHandler.Run(delegate
            {
                if (ProgramManager.ContactHandler.MyContact.AllMesDirectToExt != null)
                {
                    var x = ProgramManager.ContactHandler.MyContact.AllMesDirectToExt == "YES" ? MainActivity.Resources.GetString(Resource.String.off) : MainActivity.Resources.GetString(Resource.String.on);
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_mobiles_private).Value = x;
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_mobiles_private).Visibility = ViewStates.Visible;
                }
                else
                {
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_mobiles_private).Visibility = ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Redraws the call-info row from UseCallInfo, then the two permission prompt rows.
        /// </summary>
        public override void UseCallInfoChanged()
        {
            ProgramManager.MainHandler.Run(delegate
            {
                var x = ProgramManager.ContactHandler.MyContact.UseCallInfo ? MainActivity.Resources.GetString(Resource.String.on) : MainActivity.Resources.GetString(Resource.String.off);
                MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_use_callinfo).Value = x;
                MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_use_callinfo).Visibility = ViewStates.Visible;

                // The overlay row appears only while call info is on and overlays are not allowed.
                // The phone-state row below follows the same rule using READ_PHONE_STATE.
                if (x == MainActivity.Resources.GetString(Resource.String.on) && !MainActivity.CanDrawOverlays())
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_overlay).Visibility = ViewStates.Visible;
                }
                else
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_overlay).Visibility = ViewStates.Gone;
                }

                if (x == MainActivity.Resources.GetString(Resource.String.on) && ContextCompat.CheckSelfPermission(Main.MainActivity, Android.Manifest.Permission.ReadPhoneState) == Android.Content.PM.Permission.Denied)
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_phonestate_phonenumber).Visibility = ViewStates.Visible;
                }
                else
                {
                    MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_change_phonestate_phonenumber).Visibility = ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Finds the display text for MyContact's outgoing number. If the number is not a key in
        /// OutgoingNumberMap, the row is hidden and its value set to the no_number text.
        /// </summary>
        public override void OutgoingNumberChanged()
        {
            var mainHandler = ProgramManager.MainHandler;

            mainHandler.Run(delegate
            {
                var x = "";
                var elem = MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_outgoing_number);
                if (!ProgramManager.ContactHandler.OutgoingNumberMap.TryGetValue(ProgramManager.ContactHandler.MyContact.OutgoingNumber, out x))
                {
                    x = mainHandler.GetStringByKeyName("no_number");
                    elem.Visibility = ViewStates.Gone;
                }
                else
                {
                    elem.Visibility = ViewStates.Visible;
                }
                elem.Value = x;
            });
        }
        
        /// <summary>
        /// Empties the MEX device container. The header shows only when the given list has entries,
        /// while the rows themselves are added by AddMexDevice.
        /// </summary>
        public override void ClearMEXDevices(List<MEDevice> meDevices)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_mex_devices).RemoveAllViews();
                if (meDevices.Count == 0)
                {
                    MainActivity.FindViewById<StringHeader>(Resource.Id.settings_mex_devices_header).Visibility = ViewStates.Gone;
                }
                else
                {
                    MainActivity.FindViewById<StringHeader>(Resource.Id.settings_mex_devices_header).Visibility = ViewStates.Visible;
                }
            });
        }

        /// <summary>
        /// Adds one MEX device row, with text like "Office (1234)" and an on/off value from
        /// mex_active.
        /// </summary>
        public override void AddMexDevice(string id, string number, string description, bool mex_active)
        {
            ProgramManager.MainHandler.Run(delegate
            {
                var elem = new ListElementHeaderButton(MainActivity);
                elem.Text = description + " (" + number + ")";
                elem.Value = mex_active ? MainActivity.Resources.GetString(Resource.String.on) : MainActivity.Resources.GetString(Resource.String.off);
                elem.Click += delegate
                {
                    // A tap only shows a warning popup. SetMexActive runs from the callback given
                    // to that popup, not from the tap itself.
                    MainActivity.ShowAlertPopup(ProgramManager.MainHandler.GetStringByKeyName("are_you_sure"), ProgramManager.MainHandler.GetStringByKeyName("mex_switch_warning"), null, null, (a, b) =>
                    {
                        SetMexActive(id);
                    }, null, false);
                };
                MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_mex_devices).AddView(elem);
            });
        }

        /// <summary>
        /// Adds a row for the group unless one already exists for its ID, so repeated calls for the
        /// same group add nothing.
        /// </summary>
        public override void AddGroupAbstract(GarneMex.Contacts.Group group)
        {
            try
            {
                Console.WriteLine("AddGroupAbstract");
                ProgramManager.MainHandler.Run(delegate 
                {
                    if(!GroupElements.ContainsKey(group.ID))
                    {
                        Console.WriteLine("Adding group " + group.Name);
                        GroupElements.Add(group.ID, new ListElementSettingsGroup(MainActivity, group));
                        MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_groups_linear).AddView(GroupElements[group.ID]);
                    }
                });
            }
            catch(Exception e)
            {
                Console.WriteLine("AddGroupAbstract failed " + e.Message);
            }
        }

        /// <summary>
        /// Clears the dictionary and the layout in one delegate so they never disagree.
        /// </summary>
        public override void ClearGroupsAbstract()
        {
            Console.WriteLine("MyPageSettings ClearGroupsAbstract");
            ProgramManager.MainHandler.Run(delegate
            {
                GroupElements.Clear();
                Console.WriteLine("Removing group views");
                MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_groups_linear).RemoveAllViews();
            });
            
        }

        /// <summary>
        /// Removes the row from the layout before dropping its entry, because the view is found
        /// through the dictionary. An unknown ID changes nothing.
        /// </summary>
        public override void RemoveGroupAbstract(GarneMex.Contacts.Group group)
        {
            try
            {
                Console.WriteLine("RemoveGroupAbstract");
                ProgramManager.MainHandler.Run(delegate
                {
                    if (GroupElements.ContainsKey(group.ID))
                    {
                        MainActivity.FindViewById<LinearLayout>(Resource.Id.settings_groups_linear).RemoveView(GroupElements[group.ID]);
                        GroupElements.Remove(group.ID);
                    }
                });
            }
            catch (Exception e)
            {
                Console.WriteLine("RemoveGroupAbstract failed " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the group rows in the order of the current UserGroups. It clears first, then
        /// adds each group from a copied list, so changes to the collection during the loop do not
        /// affect it.
        /// </summary>
        public override void ReOrderGroupsAbstract()
        {
            Console.WriteLine("ReOrderGroupsAbstract");
            ClearGroupsAbstract();

            var grouplist = ProgramManager.ContactHandler.UserGroups.ToList();
            foreach (var group in grouplist)
            {
                AddGroupAbstract(group);
            }
        }

        /// <summary>
        /// Chooses the status icon. "away" with a return time uses the return dot, a status with an
        /// entry in statusDic uses that image, and any other status falls back to the offline
        /// image.
        /// </summary>
        public override void UpdateMyContactAbstract()
        {
            var mainHandler = ProgramManager.MainHandler;

            mainHandler.Run(delegate
            {
                if(ProgramManager.ContactHandler.MyContact.Status == "away" && !string.IsNullOrEmpty(ProgramManager.ContactHandler.MyContact.ReturnTime))
                {
                    MainActivity.FindViewById<ImageButton>(Resource.Id.mystatus).SetImageResource(Resource.Drawable.status_dot_return);
                }
                else if (MainActivity.statusDic.ContainsKey(ProgramManager.ContactHandler.MyContact.Status))
                {
                    MainActivity.FindViewById<ImageButton>(Resource.Id.mystatus).SetImageResource(MainActivity.statusDic[ProgramManager.ContactHandler.MyContact.Status]);
                }
                else
                {
                    MainActivity.FindViewById<ImageButton>(Resource.Id.mystatus).SetImageResource(MainActivity.statusDic["offline"]);
                }
            });
        }

        /// <summary>
        /// Fills the application settings rows. dialdir is a string key looked up with
        /// GetStringByKeyName, while softphoneActive and callout are shown as given.
        /// </summary>
        protected override void UpdateSettingsApplicationAbstract(string dialdir, string pickupdevice, string softphoneActive, string callout)
        {
            try
            {
                ProgramManager.MainHandler.Run(delegate
                {
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_dial_direction).Value = ProgramManager.MainHandler.GetStringByKeyName(dialdir);
                    
                    // device stays null unless a non-null pickupdevice was passed and
                    // CallHandler.PickupDevice is found in DevicesMap.
                    Device device = null;
                    if(pickupdevice != null)
                    {
                        ProgramManager.DeviceHandler.DevicesMap.TryGetValue(ProgramManager.CallHandler.PickupDevice, out device);
                    }
                    // No matching device shows the all_phones text. Otherwise the device's display
                    // name replaces the argument.
                    pickupdevice = device == null ? ProgramManager.MainHandler.GetStringByKeyName("all_phones") : device.GetNameToDisplay();
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_pickup_device).Value = pickupdevice;
                    
                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_softphone_active).Value = softphoneActive;

                    MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_callout_setup).Value = callout;
                    // The callout row is visible only while the softphone is active.
                    if (ProgramManager.SoftphoneHandler.GetSoftphoneActive())
                    {
                        MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_callout_setup).Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_callout_setup).Visibility = ViewStates.Gone;
                    }

                    // Runs after the check above. Without a softphone device, both softphone rows
                    // are hidden, even if the callout row was just made visible.
                    if(ProgramManager.SoftphoneHandler.MySoftphoneDevice == null)
                    {
                        MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_softphone_active).Visibility = ViewStates.Gone;
                        MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_callout_setup).Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        MainActivity.FindViewById<ListElementHeaderButton>(Resource.Id.settings_change_softphone_active).Visibility = ViewStates.Visible;
                    }
                });
            }catch(Exception e)
            {
                Console.WriteLine("[EXCEPTION] UpdateSettingsApplicationAbstract " + e.Message);
            }
        }

        public override void SetDeviceLocalStorageValue(string name, string val)
        {
            
        }

        public override string GetDeviceLocalStorageValue(string name)
        {
            return null;
        }
    }
}
