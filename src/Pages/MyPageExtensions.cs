/*
 * Builds and drives the Android contacts page: a tabbed view with tabs for extension groups,
 * phonebook, local phone contacts and search, plus the contact card popup. The base PageExtensions
 * calls the overridden hooks, and most of them post their view changes through
 * ProgramManager.MainHandler.Run. Extension contacts go to ExtensionAdapter under group headers,
 * phonebook contacts go to PhoneBookAdapter, and local contacts and search results go to their own
 * list or cells. GroupExpanded is shared state: expand and collapse events write it, and
 * ReOrderGroupsAbstract reads it to restore each header. InitAbstract must run first, because it
 * creates the adapters, views and fixed groups that every other method uses.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using solvelor.PeldaTro;
using PeldaTro.CustomViews;
using PeldaTro.CustomViews.Implementations;
using PeldaTro.misc;
using PeldaTro.misc.permission;
using PeldaTro.Screens;
using GarneMex;
using GarneMex.Contacts;
using GarneMex.Pages;
using Uri = Android.Net.Uri;

namespace PeldaTro.Pages
{
	public class MyPageExtensions : PageExtensions
	{
		/// <summary>
		/// Vertical container that holds the search result cells. It sits inside a ScrollView in
		/// the "search" tab and is emptied by ClearSearchListAbstract.
		/// </summary>
		public LinearLayout slist;
		public DropDownListView FavoriteGroup;
		public DropDownListView AllGroup;

		private EditText searchtext;

		private ExpandableListView extensionlist;
		private ExpandableListView phonebooklist;
		public ContactExpandableAdapter PhoneBookAdapter;
		public PhoneContactAdapter LocalContactAdapter;
		public ContactExpandableAdapter ExtensionAdapter;
		private ListView localcontactlist;
		/// <summary>
		/// Maps a group ID to whether its header is expanded. Handlers on both lists write to this
		/// one dictionary, so a phonebook group and an extension group with the same ID would share
		/// an entry.
		/// </summary>
		private Dictionary<string, bool> GroupExpanded = new Dictionary<string, bool>();

		public wx3TabView contactTabs;

		public Dictionary<String,List<Contact>> GroupViews = new Dictionary<string, List<Contact>>();
		private Main MainActivity;

		private Group allGroup;
		private Group favGroup;
		/// <summary>
		/// Maps a contact status string to a mipmap resource ID. It is filled in InitAbstract and
		/// read through the indexer, so a status that is not a key here throws
		/// KeyNotFoundException.
		/// </summary>
		public Dictionary<string, int> StatusDrawableMap = new Dictionary<string, int>();

		private ImageView favicon;
		private LinearLayout favbtn;
		
		/// <summary>
		/// At most one of these two is non-null at a time, because each UpdateThePopup overload
		/// sets its own field and clears the other. The popup's click handlers act on
		/// ContactInPopup.
		/// </summary>
		private Contact ContactInPopup;
		private PhoneContact PhoneContactInPopup;

		/// <summary>
		/// Set to true while SetThePopup waits for profile status mappings. The time, note, status
		/// and forward click handlers ignore clicks while it is true.
		/// </summary>
		private bool popupLoading = false;

		// Phonebook groups
		private Group privateGroup;
		private Group sharedGroup;

		public MyPageExtensions(Main mainActivity)
		{
			this.MainActivity = mainActivity;
		}

		public override void InitAbstract()
		{
			// Clearing first keeps a repeated InitAbstract call from failing, because
			// Dictionary.Add throws on a duplicate key. The empty-string key maps to the dnd icon.
			StatusDrawableMap.Clear();
			StatusDrawableMap.Add("available", Resource.Mipmap.status_icon_available);
			StatusDrawableMap.Add("busy", Resource.Mipmap.status_icon_busy);
			StatusDrawableMap.Add("offline", Resource.Mipmap.status_icon_offline);
			StatusDrawableMap.Add("ringing", Resource.Mipmap.status_icon_ringing);
			StatusDrawableMap.Add("forward", Resource.Mipmap.status_forward);
			StatusDrawableMap.Add("away", Resource.Mipmap.status_away);
			StatusDrawableMap.Add("away_until", Resource.Mipmap.status_away_until);
			StatusDrawableMap.Add("", Resource.Mipmap.status_dnd);

			// All view construction below is wrapped in one MainHandler.Run call, because Android
			// views must be created and changed on the UI thread.
			ProgramManager.MainHandler.Run(delegate
			{
				slist = new LinearLayout(MainActivity);
				slist.Orientation = Orientation.Vertical;

				FrameLayout.LayoutParams lp = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

				var slistscroll = new ScrollView(MainActivity);
				slistscroll.LayoutParameters = lp;
				slistscroll.AddView(slist);

				contactTabs = new wx3TabView(MainActivity);
				contactTabs.AddTab("extension", Resource.Mipmap.reg_tile, MainActivity.Resources.GetString(Resource.String.label_fav_and_all));
				contactTabs.AddTab("phonebook", Resource.Mipmap.status_dnd, MainActivity.Resources.GetString(Resource.String.label_phonebook));
				contactTabs.AddTab("local_contact", Resource.Mipmap.calltype_outgoing, MainActivity.Resources.GetString(Resource.String.label_local_contacts));
				contactTabs.AddTab("search", Resource.Mipmap.ic_action_search, MainActivity.Resources.GetString(Resource.String.search));

				extensionlist = new ExpandableListView(MainActivity);
				// Passing null removes the default expand/collapse arrow from the group headers.
				extensionlist.SetGroupIndicator(null);

				// These two fixed groups use the IDs "favorite" and "all". AddContactAbstract and
				// ReOrderGroupsAbstract refer to them by these IDs.
				favGroup = new Group(ProgramManager.MainHandler.GetStringByKeyName("favorites")) { ID = "favorite", Priority = -1, Visible = true };
				allGroup = new Group(ProgramManager.MainHandler.GetStringByKeyName("all")) { ID = "all", Priority = -1, Visible = true };

				ExtensionAdapter = new ContactExpandableAdapter(MainActivity, new List<Group>(), new Dictionary<string, List<Contact>>());

				ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
				{
					extensionlist.SetAdapter(ExtensionAdapter);
				}));

				// Records a collapse under the group's ID so that ReOrderGroupsAbstract can
				// restore it after the headers are rebuilt. Any exception is only logged.
				extensionlist.GroupCollapse += (s, e) =>
				{
					try
					{
						Group g = ExtensionAdapter.GetGroupAtPos(e.GroupPosition);
						if (g != null)
						{
							GroupExpanded[g.ID] = false;
						}
					}
					catch (Exception ee)
					{
						Console.WriteLine("Failed to collapse group " + ee.Message);
					}
				};

				extensionlist.GroupExpand += (s, e) =>
				{
					try
					{
						Group g = ExtensionAdapter.GetGroupAtPos(e.GroupPosition);
						if (g != null)
						{
							GroupExpanded[g.ID] = true;
						}
					}
					catch (Exception ee)
					{
						Console.WriteLine("Failed to expand group " + ee.Message);
					}
				};

				// Favorites is added before all, so they start at header positions 0 and 1.
				ExtensionAdapter.AddGroup(favGroup);
				ExtensionAdapter.AddGroup(allGroup);

				localcontactlist = new ListView(MainActivity);
				LocalContactAdapter = new PhoneContactAdapter(MainActivity, new List<PhoneContact>());
				localcontactlist.Adapter = LocalContactAdapter;
				// The Content dictionary is keyed by the tab IDs given to AddTab above.
				contactTabs.Content["local_contact"].AddView(localcontactlist);

				phonebooklist = new ExpandableListView(MainActivity);
				phonebooklist.SetGroupIndicator(null);

				privateGroup = new Group(ProgramManager.MainHandler.GetStringByKeyName("private_pb")) { ID = "private_pb", Priority = -1, Visible = true };
				sharedGroup = new Group(ProgramManager.MainHandler.GetStringByKeyName("shared")) { ID = "shared", Priority = -1, Visible = true };

				PhoneBookAdapter = new ContactExpandableAdapter(MainActivity, new List<Group>(), new Dictionary<string, List<Contact>>());

				ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
				{
					phonebooklist.SetAdapter(PhoneBookAdapter);
				}));

				// Same bookkeeping as the extension list handlers, but the position is resolved
				// against PhoneBookAdapter.
				phonebooklist.GroupCollapse += (s, e) =>
				{
					try
					{
						Group g = PhoneBookAdapter.GetGroupAtPos(e.GroupPosition);
						if (g != null)
						{
							GroupExpanded[g.ID] = false;
						}
					}
					catch (Exception ee)
					{
						Console.WriteLine("Failed to collapse group " + ee.Message);
					}
				};

				phonebooklist.GroupExpand += (s, e) =>
				{
					try
					{
						Group g = PhoneBookAdapter.GetGroupAtPos(e.GroupPosition);
						if (g != null)
						{
							GroupExpanded[g.ID] = true;
						}
					}
					catch (Exception ee)
					{
						Console.WriteLine("Failed to expand group " + ee.Message);
					}
				};

				PhoneBookAdapter.AddGroup(privateGroup);
				PhoneBookAdapter.AddGroup(sharedGroup);

				// These entries are seeded because ReOrderGroupsAbstract reads GroupExpanded[id]
				// with the indexer for both fixed groups.
				GroupExpanded["all"] = true;
				GroupExpanded["favorite"] = true;

				// Expands the private and shared phonebook headers, which are at positions 0 and 1
				// at this point.
				phonebooklist.ExpandGroup(0);
				phonebooklist.ExpandGroup(1);

				contactTabs.Content["extension"].AddView(extensionlist);
				contactTabs.Content["phonebook"].AddView(phonebooklist);

				LinearLayout gll = new LinearLayout(MainActivity);
				gll.SetPadding(5, 4, 4, 0);
				LinearLayout.LayoutParams llparams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

				searchtext = new EditText(MainActivity);
				// Converts 50 dp to pixels. For example, a density of 2.0 gives a height of 100
				// px.
				searchtext.SetHeight((int)(50 * MainActivity.Resources.DisplayMetrics.Density));
				searchtext.Gravity = GravityFlags.Left;
				searchtext.SetHint(Resource.String.search);

				gll.AddView(searchtext, llparams);
				contactTabs.Content["search"].AddView(gll, llparams);
				contactTabs.Content["search"].AddView(slistscroll);

				contactTabs.Tabs["extension"].Click += delegate
				{
					CloseSearchKeyoard();
				};

				contactTabs.Tabs["phonebook"].Click += delegate
				{
					CloseSearchKeyoard();
				};
				contactTabs.Tabs["local_contact"].Click += delegate
				{
					CloseSearchKeyoard();
				};
				// This is a second handler on the same tab, so both run on a click. It asks for
				// ReadContacts only when the permission is missing. The callback reloads even when
				// the request is refused, but ReloadPhoneContactsAbstract checks the permission
				// itself, so a refusal loads nothing.
				contactTabs.Tabs["local_contact"].Click += delegate
				{
					if (!PermissionRequester.hasPermission(Manifest.Permission.ReadContacts))
					{
						PermissionRequester.Request(Manifest.Permission.ReadContacts, new Callback(delegate(bool allowed)
						{
							ProgramManager.PageExtensions.ReloadPhoneContactsAbstract();
						}), true);
					}
				};

				extensionlist.SetFadingEdgeLength(0);
				phonebooklist.SetFadingEdgeLength(0);
				localcontactlist.SetFadingEdgeLength(0);

				extensionlist.DividerHeight = 0;
				phonebooklist.DividerHeight = 0;
				localcontactlist.DividerHeight = 0;

				// Shows or hides the phonebook tab and its private and shared groups according to
				// the user's rights.
				AdjustPhoneBookUIForRights();

				LinearLayout tabsHolder = MainActivity.FindViewById<LinearLayout>(Resource.Id.tabsHolder);
				tabsHolder.AddView(contactTabs);

				// Every edit of the search field starts a search with the full current text.
				searchtext.TextChanged += (sender, e) =>
				{
					SearchTextChangedEvent(e.Text.ToString());
				};

				MainActivity.FindViewById<LinearLayout>(Resource.Id.MainPhotoHolder).Click += OnClickContactPhoto;

				favbtn = MainActivity.FindViewById<LinearLayout>(Resource.Id.FavBtn);
				favicon = MainActivity.FindViewById<ImageView>(Resource.Id.FavIcon);

				var popUpChatBtn = MainActivity.FindViewById<LinearLayout>(Resource.Id.ChatBtn);

				// Opens the message popup only for a contact whose ID starts with "extension".
				popUpChatBtn.Click += delegate (object o, System.EventArgs s)
				{
					if (ContactInPopup != null && ContactInPopup.ID.StartsWith("extension"))
					{
						ProgramManager.PageMessages.SetMessagesPopup(ContactInPopup.Name, ContactInPopup.Extension, false);
					}
				};
				
				LinearLayout timeholder = MainActivity.FindViewById<LinearLayout>(Resource.Id.timeholder);
				// The time, note, status and forward handlers share one guard. A contact must be
				// shown and not loading, and it must be either the user's own contact or the user
				// must hold the contactcard_write_others right.
				timeholder.Click += delegate
				{
					if (ContactInPopup != null && !popupLoading)
					{
						if (ContactInPopup.ID == ProgramManager.ContactHandler.MyContact.ID || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
						{
							ProgramManager.PageSettings.ChangeReturnTimeButton(-1, ContactInPopup);
						}
					}
				};


				LinearLayout note = MainActivity.FindViewById<LinearLayout>(Resource.Id.note);
				note.Click += delegate
				{
					if (ContactInPopup != null && !popupLoading)
					{
						if (ContactInPopup.ID == ProgramManager.ContactHandler.MyContact.ID || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
						{
							ProgramManager.PageSettings.ChangeNoteButton(ContactInPopup);
						}
					}
				};

				LinearLayout smallstatus = MainActivity.FindViewById<LinearLayout>(Resource.Id.smallstatus);
				smallstatus.Click += delegate
				{
					if (ContactInPopup != null && !popupLoading)
					{
						if (ContactInPopup.ID == ProgramManager.ContactHandler.MyContact.ID || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
						{
							ProgramManager.PageSettings.ChangeStatusButton(ContactInPopup);
						}
					}
				};

				LinearLayout forwardholder = MainActivity.FindViewById<LinearLayout>(Resource.Id.forwardholder);
				forwardholder.Click += delegate
				{
					if (ContactInPopup != null && !popupLoading)
					{
						if (ContactInPopup.ID == ProgramManager.ContactHandler.MyContact.ID || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
						{
							ProgramManager.PageSettings.ChangeForwardButton(ContactInPopup);
						}
					}
				};
			});

			// Loads local contacts now if the ReadContacts permission is already granted.
			ReloadPhoneContactsAbstract();
		}

		/// <summary>
		/// Lets the user pick a new photo for the contact in the popup. It returns early unless
		/// HasPbxVersion(3, 4, 3) is true. It acts only for the user's own contact or with the
		/// contactcard_write_others right. It then asks for ReadExternalStorage and opens an image
		/// chooser.
		/// </summary>
		public void OnClickContactPhoto(object sender, System.EventArgs e)
		{
			if (!ProgramManager.WebSession.HasPbxVersion(3, 4, 3))
			{
				return;
			}

			if (ContactInPopup != null)
			{
				if ((ProgramManager.ContactHandler.MyContact != null && ContactInPopup.ID == ProgramManager.ContactHandler.MyContact.ID) || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
				{
					PermissionRequester.Request(Manifest.Permission.ReadExternalStorage, new Callback(delegate(bool allowed)
					{
						if (allowed)
						{
							Bundle b = new Bundle();
							if (ContactInPopup.ID.StartsWith("extension"))
							{
								b.PutString("extension", ContactInPopup.Extension);
							}
							else if (ContactInPopup.ID.StartsWith("phonebook"))
							{
								// Strips the prefix from the ID. For example, "phonebook_42"
								// becomes "42".
								b.PutString("phonebook", ContactInPopup.ID.Replace("phonebook_", ""));
							}
							else
							{
								// A contact with any other ID prefix opens no chooser.
								return;
							}
							Intent i = new Intent();
							i.SetType("image/*");
							i.SetAction(Intent.ActionGetContent);

							// Stores the bundle under the same code 101 that is passed to
							// StartActivityForResult. Any bundle still stored under 101 is
							// replaced.
							if (MainActivity.RequestCodeBundle.ContainsKey(101))
							{
								MainActivity.RequestCodeBundle[101] = b;
							}
							else
							{
								MainActivity.RequestCodeBundle.Add(101, b);
							}
							MainActivity.StartActivityForResult(Intent.CreateChooser(i, ProgramManager.MainHandler.GetStringByKeyName("select_photo")), 101);
						}
					}), true);
				}
			}
		}

		public void CloseSearchKeyoard()
		{
			// Hides the soft keyboard attached to the search field's window.
			InputMethodManager imm = (InputMethodManager)MainActivity.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(searchtext.WindowToken, 0);
		}

		public override void AddPhoneContactAbstract(PhoneContact pContact, bool isSearch)
		{
			// A search hit is added to slist as a cell. Otherwise the contact goes into the local
			// contacts tab adapter.
			if (isSearch)
			{
				ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
				{
					slist.AddView(new PhoneContactCell(MainActivity, pContact));
				}));
			}
			else
			{
				ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
				{
					LocalContactAdapter.AddItem(pContact);
				}));
			}
		}

		public override void AddContactToGroupAbstract(Contact contact, string group)
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				ExtensionAdapter.AddChildToHeader(contact, group);
			}));
		}

		/// <summary>
		/// Looks up the ID in UserContactsMap. If the ID is not found, nothing happens.
		/// </summary>
		public override void AddContactToGroupAbstract(string contact, string group)
		{
			Contact tmpContact;
			if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue(contact, out tmpContact))
			{
				AddContactToGroupAbstract(tmpContact, group);
			}
		}

		public override void ClearPhoneContactsAbstract()
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				LocalContactAdapter.ClearItems();
			}));
		}

		public override void RemoveContactFromGroupAbstract(Contact contact, string group)
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				ExtensionAdapter.RemoveChildFromHeader(contact, group);
			}));
		}

		public override void RemoveContactFromGroupAbstract(string contact, string group)
		{
			Contact tmpContact;
			if (ProgramManager.ContactHandler.UserContactsMap.TryGetValue(contact, out tmpContact))
			{
				RemoveContactFromGroupAbstract(tmpContact, group);
			}
		}

		/// <summary>
		/// The adapter change and the expand-state entry are made together under the lock. A group
		/// that already has an entry keeps it, so a group that is added again keeps its remembered
		/// collapsed state. A new group starts expanded.
		/// </summary>
		protected override void AddGroupAbstract(Group group)
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				lock (GroupExpanded)
				{
					ExtensionAdapter.AddGroup(group);
					if (!GroupExpanded.ContainsKey(group.ID))
					{
						GroupExpanded.Add(group.ID, true);
					}
				}
			}));
		}

		protected override void RemoveGroupAbstract(Group group)
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				lock (GroupExpanded)
				{
					ExtensionAdapter.RemoveGroup(group);
					// Forgets the expand state so that a later AddGroupAbstract starts the group
					// expanded again.
					GroupExpanded.Remove(group.ID);
				}
			}));
		}

		/// <summary>
		/// Rebuilds the header order: favorites first, then the visible user groups in UserGroups
		/// order, then "all" unless hideAllExtensions is set. For example, UserGroups [Sales
		/// visible, Ops hidden] with hideAllExtensions false gives [favorite, Sales, all]. ToList
		/// takes a snapshot of UserGroups, so this loop does not walk the live collection.
		/// </summary>
		public override void ReOrderGroupsAbstract()
		{
			List<Group> copy = new List<Group>();
			copy.Insert(0, favGroup);
			foreach (Group g in ProgramManager.ContactHandler.UserGroups.ToList())
			{
				if (g.Visible)
				{
					copy.Add(g);
				}
			}
			if (!ProgramManager.hideAllExtensions)
			{
				copy.Add(allGroup);
			}

			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				lock (GroupExpanded)
				{
					ExtensionAdapter.UpdateHeaders(copy);
					// Header positions match the indices of copy after UpdateHeaders. Each group
					// is expanded or collapsed by its remembered state, and the indexer throws for
					// a group ID that has no entry.
					for (int i = 0; i < copy.Count; i++)
					{
						Console.WriteLine(copy.Count);
						Console.WriteLine(i);
						if (GroupExpanded[copy[i].ID])
						{
							extensionlist.ExpandGroup(i);
						}
						else
						{
							extensionlist.CollapseGroup(i);
						}
					}
				}
			}));
		}

		protected override void ClearGroupsAbstract()
		{
			// ClearDataSet is passed as a method group and runs on the UI thread.
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(ExtensionAdapter.ClearDataSet));
		}

		public override void ReloadPhoneContactsAbstract()
		{
			if (PermissionRequester.hasPermission(Manifest.Permission.ReadContacts))
			{
				// An empty filter string loads every local contact for the Contacts page.
				ProgramManager.ContactHandler.LoadLocalContacts("", ProgramManager.PageType.Contacts);
			}
		}

		protected override void ClearSearchListAbstract()
		{
			// Unlike most hooks here, this method and HideSearchList change views directly without
			// MainHandler.Run.
			slist.RemoveAllViews();
		}

		protected override void HideSearchList(bool hide)
		{
			if (hide)
			{
				slist.Visibility = ViewStates.Gone;
			}
			else
			{
				slist.Visibility = ViewStates.Visible;
			}
		}

		public override bool IsContactInPopup(string id)
		{
			// Requires the base check and that the popup card view is actually visible.
			return base.IsContactInPopup(id) && MainActivity.FindViewById<ScrollView>(Resource.Id.popupContactCard).Visibility == ViewStates.Visible;
		}

		protected override void UpdateThePopup(PhoneContact pContact)
		{
			// Fills the card for a local phone contact. It resets the photo to the placeholder,
			// hides the controls that apply only to extensions, shows the name and a "local
			// contact" label, adds one field per phone number, and then loads the photo from
			// ImageUri if there is one.
			var popupview = MainActivity.FindViewById<ScrollView>(Resource.Id.popupContactCard);


			//Clear the user image
			Bitmap bitmap = BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Mipmap.photoholder);
			popupview.FindViewById<ImageView>(Resource.Id.Photo).SetImageBitmap(bitmap);
			popupview.FindViewById<TextView>(Resource.Id.poptext).SetTextColor(ContactView.StatusColors[""]);

			ContactInPopup = null;
			PhoneContactInPopup = pContact;
			if (pContact != null)
			{
				hideFieldsBeforePopup();
				popupview.FindViewById<ImageView>(Resource.Id.statusid).SetImageBitmap(PhoneContactView.Icon);


				// Name

				popupview.FindViewById<TextView>(Resource.Id.popupcontactname).Text = pContact.DisplayName;

				// Status

				popupview.FindViewById<TextView>(Resource.Id.popstatustext).Text = popupview.Resources.GetString(Resource.String.local_contact);

				//Numbers
				string[] numbers = ProgramManager.ContactHandler.GetPhoneContactNumbersAbstract(pContact.Id);
				LinearLayout FieldHolder = popupview.FindViewById<LinearLayout>(Resource.Id.FieldHolder);
				FieldHolder.RemoveAllViews();
				// FieldHolder is hidden when the contact has no numbers, so the card shows no
				// empty section.
				int fieldcount = 0;
				foreach (string number in numbers)
				{
					ContactFieldView cv = new ContactFieldView(MainActivity, new Field("number", "", number));
					LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(cv.LayoutParameters);
					int margin = (int)(MainActivity.Resources.DisplayMetrics.Density * 5);
					lp.SetMargins(margin, 0, margin, margin);
					cv.LayoutParameters = lp;
					FieldHolder.AddView(cv);
					++fieldcount;
				}
				if (fieldcount < 1)
				{
					FieldHolder.Visibility = ViewStates.Gone;
				}
				else
				{
					FieldHolder.Visibility = ViewStates.Visible;
				}

				// Photo
				if (!string.IsNullOrEmpty(pContact.ImageUri))
				{
					// The image is read through the content resolver from the stored URI string.
					// The placeholder stays unless a bitmap comes back.
					bitmap = MediaStore.Images.Media.GetBitmap(Main.MainActivity.ContentResolver, Uri.Parse(pContact.ImageUri));
					if (bitmap != null)
					{
						popupview.FindViewById<ImageView>(Resource.Id.Photo).SetImageBitmap(bitmap);
					}
				}
			}
			else
			{
				Console.WriteLine("WARNING: Missing PhoneContact object in UpdateThePopup function");
			}
		}

		/// <summary>
		/// Hides the favourite, note, return time, forward, groups and chat controls and the status
		/// settings icon. It is used for contacts that cannot be edited from the card.
		/// </summary>
		private void hideFieldsBeforePopup()
		{
			var popupview = MainActivity.FindViewById<ScrollView>(Resource.Id.popupContactCard);

			favbtn.Visibility = ViewStates.Gone;
			popupview.FindViewById<ImageView>(Resource.Id.FavIcon).Visibility = ViewStates.Gone;

			popupview.FindViewById<LinearLayout>(Resource.Id.note).Visibility = ViewStates.Gone;
			popupview.FindViewById<LinearLayout>(Resource.Id.timeholder).Visibility = ViewStates.Gone;
			popupview.FindViewById<LinearLayout>(Resource.Id.forwardholder).Visibility = ViewStates.Gone;
			popupview.FindViewById<LinearLayout>(Resource.Id.GroupsHolder).Visibility = ViewStates.Gone;
			popupview.FindViewById<LinearLayout>(Resource.Id.ChatBtn).Visibility = ViewStates.Gone;

			LinearLayout smallstatus = popupview.FindViewById<LinearLayout>(Resource.Id.smallstatus);
			smallstatus.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Fills the card for an extension or phonebook contact. Phonebook contacts get the reduced
		/// layout. Extension contacts get the status text, buttons shown according to rights, note,
		/// forward, return time and favourite state. Both kinds then get their field list, tags and
		/// photo.
		/// </summary>
		protected override void UpdateThePopup(Contact contact)
		{
			Console.WriteLine("UpdateThePopup");


			PhoneContactInPopup = null;
			ContactInPopup = contact;

			var popupview = MainActivity.FindViewById<ScrollView>(Resource.Id.popupContactCard);

			//Clear the user image
			Bitmap bitmap = BitmapFactory.DecodeResource(MainActivity.Resources, Resource.Mipmap.photoholder);
			popupview.FindViewById<ImageView>(Resource.Id.Photo).SetImageBitmap(bitmap);

			if (contact != null)
			{
				// Status image
				popupview.FindViewById<ImageView>(Resource.Id.statusid).SetImageResource(StatusDrawableMap[contact.Status]);

				// Name
				popupview.FindViewById<TextView>(Resource.Id.popupcontactname).Text = contact.Name;

				// Works on a copy so that inserting the direct line below does not change
				// contact.Fields.
				List<Field> fields = contact.Fields.ToList();
				// Status variables
				if (contact.ID.StartsWith("phonebook"))
				{
					hideFieldsBeforePopup();
					popupview.FindViewById<TextView>(Resource.Id.popstatustext).Text = MainActivity.Resources.GetString(Resource.String.external);
				}
				else
				{
					bool isMyContact = contact.ID == ProgramManager.ContactHandler.MyContact.ID;
					// Edit controls are shown for the user's own contact, or for anyone when the
					// user holds contactcard_write_others.
					bool hasModifyMyStatusRight = isMyContact || ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others);

					LinearLayout smallstatus = popupview.FindViewById<LinearLayout>(Resource.Id.smallstatus);
					LinearLayout forwardholder = popupview.FindViewById<LinearLayout>(Resource.Id.forwardholder);
					LinearLayout note = popupview.FindViewById<LinearLayout>(Resource.Id.note);
					LinearLayout timeholder = popupview.FindViewById<LinearLayout>(Resource.Id.timeholder);
					

					// Buttons
					if (hasModifyMyStatusRight)
					{
						smallstatus.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Visible;
						timeholder.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Visible;
						forwardholder.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Visible;
						note.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Visible;
					}
					else
					{
						smallstatus.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Gone;
						timeholder.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Gone;
						forwardholder.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Gone;
						note.FindViewById<ImageView>(Resource.Id.smallstatus_settings).Visibility = ViewStates.Gone;
					}

                    // Chat is offered only for other contacts and only with the chat right.
                    if (!isMyContact && ProgramManager.UserRights.GetRight(UserRights.Right.chat))
                    {
                        popupview.FindViewById<LinearLayout>(Resource.Id.ChatBtn).Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        popupview.FindViewById<LinearLayout>(Resource.Id.ChatBtn).Visibility = ViewStates.Gone;
                    }
					popupview.FindViewById<ImageView>(Resource.Id.FavIcon).Visibility = ViewStates.Visible;
					favbtn.Visibility = ViewStates.Visible;

					// Status text precedence is: "forward" uses f_text, then a non-empty
					// StatusText, then for "available" the StatusMap entry for StatusRaw, and
					// otherwise the localized string keyed by the status. A non-empty profile name
					// is appended, for example "Lunch (Office)".
					string tmpStatus = "";

					if (contact.Status == "forward")
					{
						tmpStatus = MainActivity.Resources.GetString(Resource.String.f_text);
					}
					else if (contact.StatusText != "")
					{
						tmpStatus = contact.StatusText;
					}
					else if (contact.Status == "available")
					{
						// StatusMap is read while holding the lock on PageSettings.Statuses.
						lock (ProgramManager.PageSettings.Statuses)
						{
							tmpStatus = ProgramManager.PageSettings.StatusMap[contact.StatusRaw];
						}
					}
					else
					{
						tmpStatus = ProgramManager.MainHandler.GetStringByKeyName(contact.Status);
					}

					Console.WriteLine("contact.SettingsProfile " + contact.SettingsProfile);
					Console.WriteLine("contact.ProfileName " + contact.ProfileName);
					if (contact.ProfileName != "")
					{
						tmpStatus += " (" + contact.ProfileName + ")";
					}
					smallstatus.FindViewById<TextView>(Resource.Id.popstatustext).Text = tmpStatus;

					// The note is hidden only when it is empty and cannot be edited. An editable
					// empty note shows the f_note placeholder in grey #CCCCCC, and a real note is
					// shown in #6A6A6A.
					bool noticeEmpty = string.IsNullOrEmpty(contact.Notice);


					//first, note is shown if modify right || notice text is not empty
					if (!hasModifyMyStatusRight & noticeEmpty)
					{
						note.Visibility = ViewStates.Gone;
					}
					else
					{
						note.Visibility = ViewStates.Visible;
						if (noticeEmpty)
						{
							note.FindViewById<TextView>(Resource.Id.note_text).Text = MainActivity.Resources.GetString(Resource.String.f_note);
							note.FindViewById<TextView>(Resource.Id.note_text).SetTextColor(Color.ParseColor("#CCCCCC"));
						}
						else
						{
							note.FindViewById<TextView>(Resource.Id.note_text).Text = contact.Notice;
							note.FindViewById<TextView>(Resource.Id.note_text).SetTextColor(Color.ParseColor("#6A6A6A"));
						}
					}

					//second forward
					//forward is shown if not empty
					if (string.IsNullOrEmpty(contact.ForwardNumber))
					{
						forwardholder.Visibility = ViewStates.Gone;
					}
					else
					{
						forwardholder.Visibility = ViewStates.Visible;
						forwardholder.FindViewById<TextView>(Resource.Id.forward_text).Text = contact.ForwardNumber;
					}

					//third return time
					//time is shown if set, or with modify right when away or on a profile other than 0
					if (!string.IsNullOrEmpty(contact.ReturnTime))
					{
						// change status icon to away_until
						smallstatus.FindViewById<ImageView>(Resource.Id.statusid).SetImageResource(StatusDrawableMap["away_until"]);

						// show
						timeholder.Visibility = ViewStates.Visible;
						//add text
						timeholder.FindViewById<TextView>(Resource.Id.return_time_text).Text = contact.ReturnTime;
						timeholder.FindViewById<TextView>(Resource.Id.return_time_text).SetTextColor(Color.ParseColor("#6A6A6A"));
					}
					else if (((contact.Status == "away" || (contact.Status == "available" && contact.SettingsProfile != "0"))) & hasModifyMyStatusRight)
					{
						//show
						timeholder.Visibility = ViewStates.Visible;
						timeholder.FindViewById<TextView>(Resource.Id.return_time_text).Text = MainActivity.Resources.GetString(Resource.String.f_time);
						timeholder.FindViewById<TextView>(Resource.Id.return_time_text).SetTextColor(Color.ParseColor("#CCCCCC"));
					}
					else
					{
						timeholder.Visibility = ViewStates.Gone;
					}


					// Favorites button
					favbtn.Click -= addFavorite;
					favbtn.Click -= unFavorite;

					if (contact.Favorite)
					{
						favicon.SetImageResource(Resource.Mipmap.fav_remove);
						favbtn.Click += unFavorite;
					}
					else
					{
						favicon.SetImageResource(Resource.Mipmap.fav_add);
						favbtn.Click += addFavorite;
					}

					// Add direct line number to fields
					fields.Insert(0, new Field("number", ((Context)MainActivity).GetString(Resource.String.direct_line), contact.Extension));
				}

				// StatusColors is read with the indexer, so the contact's status must be one of
				// its keys.
				popupview.FindViewById<TextView>(Resource.Id.popstatustext).SetTextColor(ContactView.StatusColors[contact.Status]);

				// Contact details
				LinearLayout FieldHolder = popupview.FindViewById<LinearLayout>(Resource.Id.FieldHolder);
				TextView TagText = popupview.FindViewById<TextView>(Resource.Id.TagText);
				LinearLayout GroupsHolder = popupview.FindViewById<LinearLayout>(Resource.Id.GroupsHolder);

				FieldHolder.RemoveAllViews();
				TagText.Text = "";

				int tagcount = 0;
				int fieldcount = 0;
				// Tagword fields are joined with commas into TagText, so tags "a" and "b" give "a,
				// b". Other fields are shown only when their Data is non-empty.
				foreach (Field field in fields)
				{
					if (field.Type == "tagword")
					{
						TagText.Text = TagText.Text + (tagcount == 0 ? "" : ", ") + field.Data;
						++tagcount;
					}
					else
					{
						if (!string.IsNullOrEmpty(field.Data))
						{
							ContactFieldView cv = new ContactFieldView(MainActivity, field);
							LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(cv.LayoutParameters);
							int margin = (int)(MainActivity.Resources.DisplayMetrics.Density * 5);
							lp.SetMargins(margin, 0, margin, margin);
							cv.LayoutParameters = lp;
							FieldHolder.AddView(cv);
							++fieldcount;
						}
					}

				}
				if (fieldcount < 1)
				{
					FieldHolder.Visibility = ViewStates.Gone;
				}
				else
				{
					FieldHolder.Visibility = ViewStates.Visible;
				}
				if (tagcount < 1)
				{
					GroupsHolder.Visibility = ViewStates.Gone;
				}
				else
				{
					GroupsHolder.Visibility = ViewStates.Visible;
				}

				// Photo

				if (!string.IsNullOrEmpty(contact.PhotoFileName))
				{
					// The folder is chosen by ID prefix. If the file is not on disk, a download is
					// queued and the placeholder stays for now.
					MainHandler.ImageFolder imgFolder = contact.ID.StartsWith("extension") ? MainHandler.ImageFolder.userphoto : MainHandler.ImageFolder.phonebookphoto;
					if (!ProgramManager.MainHandler.ImageExists(imgFolder, contact.PhotoFileName))
					{
						ProgramManager.ImageWorker.QueueImageDownload(contact.PhotoFileName);
					}
					else
					{

						bitmap = BitmapFactory.DecodeFile(ProgramManager.MainHandler.GetImageFullPath(imgFolder, contact.PhotoFileName));
						if (bitmap != null)
						{
							popupview.FindViewById<ImageView>(Resource.Id.Photo).SetImageBitmap(bitmap);
						}
					}
				}
			}
			else
			{
				Console.WriteLine("WARNING: Missing Contact object in UpdateThePopup function");
			}
		}

		/// <summary>
		/// Acts on ContactHandler.contactInPopup, not on this class's ContactInPopup field.
		/// </summary>
		void addFavorite(object sender, System.EventArgs args)
		{
			ProgramManager.PageExtensions.SetContactFavorite(ProgramManager.ContactHandler.contactInPopup.ID, true);
		}

		void unFavorite(object sender, System.EventArgs args)
		{
			ProgramManager.PageExtensions.SetContactFavorite(ProgramManager.ContactHandler.contactInPopup.ID, false);
		}

		/// <summary>
		/// For another contact, when the user holds contactcard_write_others, this fetches the
		/// contact's profile status mappings asynchronously. It sets popupLoading and shows the
		/// loading bar during the fetch. The screen is pushed at once without waiting for the
		/// reply.
		/// </summary>
		protected override void SetThePopup(Contact contact)
		{
			// Beginget_profile_status_mappings
			bool IsMyContact = ProgramManager.ContactHandler.MyContact != null && contact.ID == ProgramManager.ContactHandler.MyContact.ID;
			if (!IsMyContact && ProgramManager.UserRights.GetRight(UserRights.Right.contactcard_write_others))
			{
				popupLoading = true;
				ProgramManager.MainHandler.HideLoadingBar(false, false);
				ProgramManager.WebService.Beginget_profile_status_mappings(contact.Extension, ProgramManager.ContactHandler.MyContact.Extension, delegate (IAsyncResult ar)
				{
					try
					{
						ProgramManager.MainHandler.HideLoadingBar(true, false);
						string result = ProgramManager.WebService.Endget_profile_status_mappings(ar);
						if (!string.IsNullOrEmpty(result))
						{
							JsonValue j = System.Json.JsonValue.Parse(result);
							if (j.ContainsKey("profile_status_mappings"))
							{
								// The value under "profile_status_mappings" is turned back into
								// text by ParseJsonValue and parsed again before it is turned into
								// key/value pairs.
								JsonValue statusArray = System.Json.JsonValue.Parse(ProgramManager.ParseJsonValue(j["profile_status_mappings"]));
								contact.StatusMappings = new List<KeyValuePair<string, string>>();
								ProgramManager.ContactHandler.CreateStatusArray(statusArray, contact.StatusMappings);
							}
						}
					}
					catch (Exception e)
					{
						ProgramManager.ReportException("get_profile_status_mappingsCompleted", e, true);
					}
					finally
					{
						// Runs even when parsing throws, so the popup buttons never stay blocked.
						popupLoading = false;
					}
				}, null);
			}

			MainActivity.NavigationController.PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PopupContactCard, contact.Name, contact)
			{
				ShowToolBar = false,
				ShowMyStatusButton = false
			}, true, true);
		}

		protected override void SetThePopup(PhoneContact pContact)
		{
			// Hides the keyboard only when the search tab on the Contacts page is open.
			if(MainActivity.NavigationController.CurrentPage == ProgramManager.PageType.Contacts && contactTabs.CurrentTabId == "search")
			{
				CloseSearchKeyoard();
			}
			MainActivity.NavigationController.PushScreen(new ScreenSolvelor(MainActivity, MainActivity.PopupContactCard, pContact.DisplayName, pContact)
			{
				ShowToolBar = false,
				ShowMyStatusButton = false
			}, true, true);
		}

		protected override string CurrentSearchStringAbstract()
		{
			return searchtext.Text.ToString();
		}

		protected override void AddSearchResultAbstract(string contactID, string typeOfMatch)
		{

			// The new dictionary is always replaced by one of the two maps below. An ID that is in
			// neither map adds nothing.
			Dictionary<string, Contact> map = new Dictionary<string, Contact>();
			if (contactID.StartsWith("phonebook"))
			{
				map = ProgramManager.ContactHandler.PhonebookContactsMap;
			}
			else
			{
				map = ProgramManager.ContactHandler.UserContactsMap;
			}

			Contact tmpContact = null;
			if (map.TryGetValue(contactID, out tmpContact))
			{
				// The cell is created here, and only adding it to slist is posted to the UI
				// thread.
				ContactCell tmpFieldWrapp = new ContactCell(MainActivity, tmpContact);
				ProgramManager.MainHandler.Run(new MainHandlerDelegate(() =>
				{
					slist.AddView(tmpFieldWrapp);
				}));
			}
		}

		protected override void AddContactAbstract(Contact contact)
		{
			// An extension contact always goes under "all", and also under "favorite" when it is
			// marked favourite. A phonebook contact goes under "private_pb" when Owner is
			// non-empty, and under "shared" otherwise. IDs with other prefixes are ignored.
			if (contact.ID.StartsWith("extension"))
			{
				ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
				{
					if (contact.Favorite)
					{
						ExtensionAdapter.AddChildToHeader(contact, "favorite");
					}
					ExtensionAdapter.AddChildToHeader(contact, "all");
				}));
			}
			else if (contact.ID.StartsWith("phonebook"))
			{
				ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
				{
					if (contact.Owner != "")
					{
						PhoneBookAdapter.AddChildToHeader(contact, "private_pb");
					}
					else
					{
						PhoneBookAdapter.AddChildToHeader(contact, "shared");
					}
				}));
			}
		}

		public override void ReOrderGroup(string group)
		{
			// The work hops from the UI thread to the thread queue and back to the UI thread
			// before sorting. It sorts the list returned by GetChildrenFromGroup in place and then
			// tells the adapter to redraw.
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				ProgramManager.ThreadHandler.QueueAction(delegate
				{
					ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
					{
						List<Contact> children = ExtensionAdapter.GetChildrenFromGroup(group);
						children.Sort(new SortContactsOnStatus());
						ExtensionAdapter.NotifyDataSetChanged();
					}));
				});
			}));
		}

		protected override void ClearAllContactsAbstract(ContactHandler.ContactType type)
		{
			// All clears both adapters, User clears only the extension adapter, and every other
			// type clears only the phonebook adapter. The search results are cleared in every
			// case.
			if (type == ContactHandler.ContactType.All)
			{
				ExtensionAdapter.ClearChildren();
				PhoneBookAdapter.ClearChildren();
			}
			else if (type == ContactHandler.ContactType.User)
			{
				ExtensionAdapter.ClearChildren();
			}
			else
			{
				PhoneBookAdapter.ClearChildren();
			}

			ClearSearchListAbstract();
		}

		protected override void RemoveContactAbstract(Contact contact)
		{
			// Null contacts or IDs are skipped. The ID prefix picks the adapter, and other
			// prefixes are ignored.
			if (contact != null && contact.ID != null)
			{
				if (contact.ID.StartsWith("extension"))
				{
					ExtensionAdapter.RemoveChild(contact);
				}
				else if (contact.ID.StartsWith("phonebook"))
				{
					PhoneBookAdapter.RemoveChild(contact);
				}
			}
		}

		protected override void DrawAllContactsAbstract()
		{
			Console.WriteLine("DrawAllContactsAbstract. Function NOT supported!");
		}

		/// <summary>
		/// Uses the same UI, queue, UI hop as ReOrderGroup. Every child list in ExtensionAdapter is
		/// sorted by status, followed by one redraw.
		/// </summary>
		public override void SortUsersAbstract()
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				ProgramManager.ThreadHandler.QueueAction(delegate
				{
					ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
					{
						foreach (var entry in ExtensionAdapter._listDataChild)
						{
							entry.Value.Sort(new SortContactsOnStatus());
						}
						ExtensionAdapter.NotifyDataSetChanged();
					}));
				});
			}));
		}

		/// <summary>
		/// Same as SortUsersAbstract, but applied to every phonebook group.
		/// </summary>
		public override void SortPhonebookAbstract()
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				ProgramManager.ThreadHandler.QueueAction(delegate
				{
					ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
					{
						foreach (var entry in PhoneBookAdapter._listDataChild)
						{
							entry.Value.Sort(new SortContactsOnStatus());
						}
						PhoneBookAdapter.NotifyDataSetChanged();
					}));
				});
			}));
		}

		private void setupPhoneBookTab()
		{

		}

		/// <summary>
		/// The phonebook tab is shown if the user may use their own phonebook or view the PBX one.
		/// When it is hidden while it is open, the extension tab is opened instead. The private
		/// group is put at position 0 under phonebook_use_own. The shared group goes to position 1
		/// if a group is already present, and to 0 otherwise. For example, with only
		/// phonebook_view_pbx, private is removed, GroupCount is 0 and shared lands at 0. Positions
		/// 0 and 1 are then expanded.
		/// </summary>
		public override void AdjustPhoneBookUIForRights()
		{
			ProgramManager.MainHandler.Run(new MainHandlerDelegate(delegate
			{
				try
				{
					if (ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_use_own) || ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_view_pbx))
					{
						contactTabs.ShowTab("phonebook");
					}
					else
					{
						contactTabs.HideTab("phonebook");
						if (contactTabs.CurrentTabId == "phonebook")
						{
							contactTabs.OpenTab("extension");
						}
					}
					if (!ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_use_own))
					{
						PhoneBookAdapter.RemoveGroup(privateGroup);
					}
					else
					{
						PhoneBookAdapter.ReInsertGroup(privateGroup, 0);
					}

					if (!ProgramManager.UserRights.GetRight(UserRights.Right.phonebook_view_pbx))
					{
						PhoneBookAdapter.RemoveGroup(sharedGroup);
					}
					else
					{
						if (PhoneBookAdapter.GroupCount > 0)
						{
							PhoneBookAdapter.ReInsertGroup(sharedGroup, 1);
						}
						else
						{
							PhoneBookAdapter.ReInsertGroup(sharedGroup, 0);
						}
					}

                    lock (GroupExpanded)
                    {
                        phonebooklist.ExpandGroup(0);
                        phonebooklist.ExpandGroup(1);
                    }
				}
				catch (Exception e)
				{
					// Any failure is reported and logged, so a rights change never stops the UI
					// thread.
					ProgramManager.ReportException("AdjustPhoneBookUIForRights", e, true);
					Console.WriteLine("AdjustPhoneBookUIForRights error: " + e.StackTrace);
				}
			}));
		}
	}
}
