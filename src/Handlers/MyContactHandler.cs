/*
 * Reads the Android phone book through ContentResolver queries on the phone data table, turns the
 * rows into PhoneContact objects, and loads contact photos either from app image folders or from
 * content URIs, scaling them to the profile placeholder size. Number lookups compare the stored
 * number, stripped of dashes, spaces, parentheses and plus signs inside SQL, against both the
 * caller's raw number and its parsed prefix+number form. LoadPhoneContactsAbstract has two modes:
 * a search mode that returns a fresh list of at most 20 contacts, and a full mode that syncs
 * LocalPhoneContactsMap and the page's contact list, clearing both when the row count differs from
 * the previous full load. The by-number lookups and the list load check the read-contacts
 * permission first and return false or null when it is missing.
 */
using System;
using Android.Graphics;
using Android.Content; //Intent
using System.Collections.Generic; //List
using System.IO;
using Android.Widget; //NotifyDataSetChanged();
using Android.Provider;
using Android.Database; //MatrixCursor
using GarneMex;
using GarneMex.Contacts;
using PeldaTro;
using PeldaTro.Pages;
using PeldaTro.misc.permission;
using PeldaTro.CustomViews.Implementations;
using solvelor.PeldaTro;

namespace PeldaTro.Handlers
{
    public class MyContactHandler : ContactHandler
    {
        /// <summary>
        /// Row count seen by the previous full (no search) load; it starts at 0, so the first full
        /// load that finds any rows clears the map and page list before filling them.
        /// </summary>
        private int lastCursorCount = 0;

        /// <summary>
        /// Loads nothing itself; it only raises the ready event.
        /// </summary>
        public override void InitAbstract()
        {
            GarneMex.Contacts.ContactRequestReady.TriggerEvent(); //need this notification since we load contact images later on
        }

        /// <summary>
        /// Looks up the stored photo filename for the extension, builds
        /// ImageFolderPath/userphoto/filename and returns null when there is no filename or the
        /// file does not exist.
        /// </summary>
        public static Bitmap GetUserBitmap(string extension)
        {
            string thumbnailPath = GetUserValueFromDB(extension, "photo_filename"); //filename with extension

            if (String.IsNullOrEmpty(thumbnailPath))
            {
                return null;
            }
            else
            {
                string imagePath = System.IO.Path.Combine(ProgramManager.ImageFolderPath, MainHandler.ImageFolder.userphoto.ToString());
                imagePath = System.IO.Path.Combine(imagePath, thumbnailPath);

                if (File.Exists(imagePath))
                {
                    // 100 density-independent pixels in device pixels, truncated by the cast:
                    // density 2.0 gives 200, density 1.33 gives 133.
                    int imageSize = (int)(Main.MainActivity.Resources.DisplayMetrics.Density * 100);

                    //Load image with correct size
                    return Main.loadBitmap(imagePath, imageSize);
                }
                else
                {
                    return null;
                }
            }
        }


        public override void CacheContactImage(GarneMex.Contacts.Contact contact)
        {
            // Contacts whose ID starts with "extension" take their photo from the userphoto
            // folder, all others from phonebookphoto.
            MainHandler.ImageFolder parentFolder = contact.ID.StartsWith("extension") ? MainHandler.ImageFolder.userphoto : MainHandler.ImageFolder.phonebookphoto;
            string imagePath = ProgramManager.MainHandler.GetImageFullPath(parentFolder, contact.PhotoFileName);

            //get image from disk
            if (File.Exists(imagePath))
            { //Load scaled image if more than two times higher than imageview
                // Loaded with the placeholder width as the size hint, then scaled to exactly the
                // placeholder width and height, which can change the aspect ratio; a missing file
                // or a null load leaves the contact untouched and sends no change notification.
                Bitmap bmp = Main.loadBitmap(imagePath, ContactView.profileImagePlaceholder.Width);
                if (bmp != null)
                {
                    //Resize and save as highres image
                    bmp = Bitmap.CreateScaledBitmap(bmp, ContactView.profileImagePlaceholder.Width, ContactView.profileImagePlaceholder.Height, true);

                    contact.ListImage = bmp;
                    contact.NotifyChange();

                    return;
                }
            }
        }

        /// <summary>
        /// Reads the thumbnail through MediaStore from ThumbUri, scales it to the placeholder size
        /// and stores it as LowResImage; there is no try/catch here, so an exception from GetBitmap
        /// reaches the caller.
        /// </summary>
        public override void CacheContactImage(GarneMex.Contacts.PhoneContact contact)
        {
            if (contact.ThumbUri == null)
                return;
            Android.Net.Uri myUri = Android.Net.Uri.Parse(contact.ThumbUri);
            if (myUri == null)
                return;

            Bitmap bmp = Android.Provider.MediaStore.Images.Media.GetBitmap(Main.MainActivity.ContentResolver, myUri);
            // The null-conditional keeps these logs from throwing; they print an empty value when
            // no bitmap was returned.
            Console.WriteLine("CacheContactImage bmp.Width=" + bmp?.Width);
            Console.WriteLine("CacheContactImage bmp.Height=" + bmp?.Height);

            if (bmp != null)
            {
                bmp = Bitmap.CreateScaledBitmap(bmp, ContactView.profileImagePlaceholder.Width, ContactView.profileImagePlaceholder.Height, true);
                contact.LowResImage = bmp;

                contact.NotifyChange();
            }
        }


        /// <summary>
        /// Opens the system insert-contact screen with the number prefilled under request code 100
        /// and returns at once; saving is done by the contacts app, not here.
        /// </summary>
        public override void SaveNumberToPhoneAbstract(string number)
        {
            //Add to phone
            Intent intent = new Intent(Intent.ActionInsert);
            intent.SetType(ContactsContract.Contacts.ContentType);
            intent.PutExtra(ContactsContract.Intents.Insert.Phone, number);
            Main.MainActivity.StartActivityForResult(intent, 100);
        }


        /// <summary>
        /// Wraps the column in nested SQL REPLACE calls so that "+1 (555) 123-4567" is compared as
        /// "15551234567"; only the column side is stripped, so the bound parameter must already be
        /// in digits-only form to match.
        /// </summary>
        private string FormatNumberReplaceQuery(string column)
        {
            return "REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(" + column + ", '-', ''), ' ', ''), '(', ''), ')', ''), '+', '')";
        }

        //Retrieve all phone numbers from a specified contact
        public override string[] GetPhoneContactNumbersAbstract(string phoneContactID)
        {
            // Each phone number of a contact is its own row in this table, so filtering by contact
            // ID returns one row per number.
            Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
            string[] projection = new string[] { ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1 };

            string where = ContactsContract.Data.InterfaceConsts.ContactId + " = ?";
            string[] whereParameters = new string[] { phoneContactID };

            ICursor c1 = Main.MainActivity.ContentResolver.Query(uri, projection, where, whereParameters, null);
            // The array is sized from the cursor count, so a contact without numbers yields an
            // empty array; dashes become spaces, so "555-1234" is returned as "555 1234".
            string[] numbers = new string[c1.Count];
            int counter = 0;
            if (c1.MoveToFirst())
            {
                do
                {
                    numbers[counter] = c1.GetString(c1.GetColumnIndex(projection[0])).Replace('-', ' ');
                    counter++;
                } while (c1.MoveToNext());
            }
            c1.Close();

            return numbers;
        }


        /// <summary>
        /// Requests the permission, then checks it, so a denied request returns false instead of
        /// querying.
        /// </summary>
        public override bool PhoneContactExistByNumber(string number)
        {
            PermissionRequester.Request(Android.Manifest.Permission.ReadContacts);
            if (!PermissionRequester.hasPermission(Android.Manifest.Permission.ReadContacts))
                return false;

            Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
            string[] projection = new string[] { ContactsContract.CommonDataKinds.Phone.InterfaceConsts.ContactId };
            string where = FormatNumberReplaceQuery(ContactsContract.Data.InterfaceConsts.Data1) + " = ?";
            string[] whereParameters = new string[] { number };

            ICursor c1 = Main.MainActivity.ContentResolver.Query(uri, projection, where, whereParameters, "display_name ASC");

            bool found = false;
            // The loop only sets found, so the result is true as soon as at least one stripped
            // stored number equals the given number exactly; the sort order has no effect on the
            // result.
            if (c1.MoveToFirst())
            {
                do
                {
                    Console.WriteLine("number exists");
                    found = true;
                } while (c1.MoveToNext());
            }
            c1.Close();
            return found;
        }

        public override string GetPhoneContactNameByNumber(string number, string CountryCode)
        {
            PermissionRequester.Request(Android.Manifest.Permission.ReadContacts);
            if (!PermissionRequester.hasPermission(Android.Manifest.Permission.ReadContacts))
                return null;

            Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
            string[] projection = new string[] { ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName };
            string numberReplaceQuery = FormatNumberReplaceQuery(ContactsContract.Data.InterfaceConsts.Data1);
            // The same stripped column is compared twice so that either the parsed prefix+number
            // form or the number exactly as passed can match.
            string where = numberReplaceQuery + " = ? OR " + numberReplaceQuery + " = ?";

            ParsedNumber pnumber = NumberParser.Parse(number, CountryCode);
            string[] whereParameters = new string[] { pnumber.Prefix + pnumber.Number, number };

            ICursor contactCursor = Main.MainActivity.ContentResolver.Query(uri, projection, where, whereParameters, null);
            if (contactCursor == null)
                throw new ArgumentNullException("ContentResolver.Query returned a null cursor");
            // With no sort order, the name returned when several rows match is whichever row the
            // provider lists first.
            if (contactCursor.Count == 0)
                return null;

            contactCursor.MoveToFirst();
            string contactDisplayName = contactCursor.GetString(contactCursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName));
            contactCursor.Close();

            return contactDisplayName;
        }


        /// <summary>
        /// Unlike the name lookup it only checks the permission without requesting it, so without
        /// the permission it returns null without prompting.
        /// </summary>
        public override PhoneContact GetPhoneContactByNumber(string number, string CountryCode)
        {
            if (!PermissionRequester.hasPermission(Android.Manifest.Permission.ReadContacts))
                return null;


            PhoneContact retval = null;

            try
            {
                Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
                string[] projection = new string[] {
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.ContactId,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.HasPhoneNumber,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.PhotoUri,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.PhotoThumbnailUri };

                    string numberReplaceQuery = FormatNumberReplaceQuery(ContactsContract.Data.InterfaceConsts.Data1);
                    string where = numberReplaceQuery + " = ? OR " + numberReplaceQuery + " = ?";
                    ParsedNumber pnumber = NumberParser.Parse(number, CountryCode);
                    string[] whereParameters = new string[] { pnumber.Prefix + pnumber.Number, number };

                    // Same two-form match as GetPhoneContactNameByNumber; only the first matching
                    // row is used, so the contact gets that single number even if it has others.
                    ICursor cursor = Main.MainActivity.ContentResolver.Query(uri, projection, where, whereParameters, null);
                    if (cursor == null || cursor.Count==0)
                        return null;

                    cursor.MoveToFirst();
                    string id = cursor.GetString(cursor.GetColumnIndex(projection[0]));
                    string displayName = cursor.GetString(cursor.GetColumnIndex(projection[1]));
                    string hasPhone = cursor.GetString(cursor.GetColumnIndex(projection[2]));
                    string commonNumber = cursor.GetString(cursor.GetColumnIndex(projection[3])).Replace('-', ' ');
                    string photoUri = cursor.GetString(cursor.GetColumnIndex(projection[4]));
                    string thumbUri = cursor.GetString(cursor.GetColumnIndex(projection[5]));

                    retval = new PhoneContact(id, displayName, new string[] { commonNumber });
                    retval.ImageUri = photoUri;
                    retval.ThumbUri = thumbUri;
                    cursor.Close();
            }
            catch(Exception e)  {
                // Any failure is reported and the method then returns null, because retval is
                // assigned only after every column was read.
                ProgramManager.MainHandler.ReportException("GetPhoneContactByNumber", e);
            }
            return retval;
        }


        public override List<PhoneContact> LoadPhoneContactsAbstract(string search, ProgramManager.PageType toPage)
        {
            PermissionRequester.Request(Android.Manifest.Permission.ReadContacts);
            if (!PermissionRequester.hasPermission(Android.Manifest.Permission.ReadContacts))
                return null;

            List<PhoneContact> retval = null;

            try {
                // True only when a search string is given; then results go into a new returned
                // list, otherwise the load fills LocalPhoneContactsMap and the page list and
                // returns null.
                bool loadAllContacts = !String.IsNullOrEmpty(search);
                MyPageExtensions mpe = (MyPageExtensions)ProgramManager.PageExtensions;

                Android.Net.Uri uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
                string[] projection = new string[] {
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.ContactId,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.HasPhoneNumber,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.PhotoUri,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.PhotoThumbnailUri }; //photo_thumb_uri

                string where = null;
                string limit = "";
                string[] whereParameters = null;

                if(loadAllContacts) {
                    retval = new List<PhoneContact>();
                    // The limit is appended to the sort-order argument, giving "display_name ASC
                    // LIMIT 20".
                    limit = " LIMIT 20";

                    string numberReplaceQuery = FormatNumberReplaceQuery(ContactsContract.Data.InterfaceConsts.Data1);
                    ParsedNumber pnumber = NumberParser.Parse(search, ProgramManager.MainHandler.GetCountryCode());
                    where = "display_name LIKE ? OR display_name LIKE ?";
                    // The first pattern matches names starting with the search text, the second
                    // any later word starting with it: "an" matches both "Anna" and "Mary Ann".
                    List<string> parameters = new List<string> { search + "%", "% " + search + "%" };
                    // Number clauses are added only when the parser finds a number part; they
                    // match stored stripped numbers beginning with the raw search text or with its
                    // prefix+number form.
                    if(!String.IsNullOrEmpty(pnumber.Number))
                    {
                       where += " OR " + numberReplaceQuery + " LIKE ? OR " + numberReplaceQuery + " LIKE ?";
                       parameters.Add(search + "%");
                       parameters.Add(pnumber.Prefix + pnumber.Number + "%");
                    }
                    whereParameters = parameters.ToArray();
               }

                ICursor cursor = Main.MainActivity.ContentResolver.Query(uri, projection, where, whereParameters, "display_name ASC" + limit );
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!! cursor.Count " + cursor.Count);

                // In full mode a changed row count means contacts were added or removed, so the
                // map and page list are cleared and rebuilt from this cursor, and the adapter
                // refresh is passed to MainHandler.Run.
                if (!loadAllContacts && cursor.Count != this.lastCursorCount)
                {
                    this.lastCursorCount = cursor.Count;

                    LocalPhoneContactsMap.Clear();
                    ProgramManager.PageExtensions.ClearPhoneContactsAbstract();

                    ProgramManager.MainHandler.Run(() => { mpe.LocalContactAdapter.NotifyDataSetChanged(); });
                }

                // Rows come sorted by display name, so the number rows of one contact are usually
                // adjacent; skipping a repeat of the previous ID keeps only the first number. Only
                // consecutive repeats are skipped; in full mode a later repeat finds its map entry
                // and updates it.
                string lastContactId = "";
                if (cursor.MoveToFirst())
                {
                    do {
                        string id = cursor.GetString(cursor.GetColumnIndex(projection[0]));
                        if (id == lastContactId) //DISTINCT doesnt work because of double mobile number
                            continue;
                        lastContactId = id;

                        string displayName = cursor.GetString(cursor.GetColumnIndex(projection[1]));
                        string hasPhone = cursor.GetString(cursor.GetColumnIndex(projection[2]));
                        string commonNumber = cursor.GetString(cursor.GetColumnIndex(projection[3])).Replace('-', ' ');
                        string photoUri = cursor.GetString(cursor.GetColumnIndex(projection[4]));
                        string thumbUri = cursor.GetString(cursor.GetColumnIndex(projection[5]));

                        // Rows whose has-phone-number flag is not "1" are skipped in both modes.
                        if(hasPhone == "1"){
                            if(loadAllContacts) //Add all phone contacts matching search criteria
                            {
                                PhoneContact contact = new PhoneContact(id, displayName, new string[] { commonNumber });
                                contact.ImageUri = photoUri;
                                contact.ThumbUri = thumbUri;
                                retval.Add(contact);
                            }
                            else //Add only new phone contacts
                            {
                                PhoneContact contact = null;
                                // An existing entry is updated in place and the adapter is
                                // refreshed once per updated contact; a contact not yet in the map
                                // is added to the map and to the page list.
                                if (LocalPhoneContactsMap.TryGetValue(id, out contact))
                                {
                                    contact.Id = id;
                                    contact.DisplayName = displayName;
                                    contact.Number = commonNumber; //contact must be Update if it has new phone numbers
                                    contact.ImageUri = photoUri;
                                    contact.ThumbUri = thumbUri;

                                    ProgramManager.MainHandler.Run(() => { mpe.LocalContactAdapter.NotifyDataSetChanged(); });
                                }
                                else {
                                    contact = new PhoneContact(id, displayName, new string[] { commonNumber });
                                    contact.ImageUri = photoUri;
                                    contact.ThumbUri = thumbUri;
                                    LocalPhoneContactsMap.Add(contact.Id, contact);
                                    ProgramManager.PageExtensions.AddPhoneContactAbstract(contact);
                                }
                            }
                        }
                    } while (cursor.MoveToNext());
                }
                cursor.Close();
            }
            catch(Exception e) {
                ProgramManager.MainHandler.ReportException("LoadPhoneContactsAbstract", e);
            }

            // Search mode returns the list, which may be empty, or whatever it held before an
            // exception; full mode returns null, as does a missing permission.
            return retval;
        }

    }
}
