/*
 * Backs an expandable list of contact groups: each Group is a header row and its contacts are its
 * child rows. Groups sit in an ordered list that sets group positions, while children sit in a
 * dictionary keyed by group ID, so a group shows children only when its ID has an entry there.
 * AddGroup and UpdateHeaders keep the two structures in step, but other methods edit them
 * separately; for example, RemoveGroup and ClearHeaders leave the child lists in place. Every
 * mutator ends with NotifyDataSetChanged to redraw.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using GarneMex.Contacts;
using PeldaTro.CustomViews.Implementations;
namespace PeldaTro.CustomViews
{
	
    public class ContactExpandableAdapter : BaseExpandableListAdapter
    {
        
        Activity context;


         List<Group> _listDataHeader = new List<Group>();
        public Dictionary<string, List<Contact>> _listDataChild = new Dictionary<string, List<Contact>>();

        /// <summary>
        /// Used when the runtime wraps an existing Java object; context stays null and both
        /// collections keep their empty initial values.
        /// </summary>
        public ContactExpandableAdapter(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle,transfer)
        {

        }
        public ContactExpandableAdapter(Activity context, List<Group> listDataHeader, Dictionary<string, List<Contact>> listChildData)
        {
			this.context = context;
			_listDataHeader = listDataHeader;
            _listDataChild = listChildData;
        }

        public Dictionary<string, List<Contact>> GetGroupDictionary
        {
            get { return _listDataChild; }
        }

        public void AddChildToHeader(Contact item, string group)
        {
            // The contact is added only when the group already has a child list that lacks it; an
            // unknown group adds nothing but still triggers a redraw.
            if(_listDataChild.ContainsKey(group) && !_listDataChild[group].Contains(item))
                _listDataChild[group].Add(item);

            NotifyDataSetChanged();
        }


        public void RemoveChildFromHeader(Contact item, string group)
        {
            if (_listDataChild.ContainsKey(group))
                _listDataChild[group].Remove(item);

            NotifyDataSetChanged();
        }
        public void RemoveChild(Contact item)
        {
            // List.Remove drops only the first match, so this takes out one copy of the contact
            // from every group's list.
            foreach(var pair in _listDataChild)
            {
                pair.Value.Remove(item);
            }
            NotifyDataSetChanged();
        }
        public void ClearHeaders()
        {
            _listDataHeader.Clear();
            NotifyDataSetChanged();
        }
        public void ClearChildren()
        {
            // Keys stay in the map, so every group keeps an empty child list and still counts as
            // known to AddGroup and InsertGroup.
            foreach (var pair in _listDataChild)
            {
                pair.Value.Clear();
            }
            NotifyDataSetChanged();
        }
        public void ClearDataSet()
        {
            _listDataHeader.Clear();
            // Clears the keys as well, so AddGroup and AddChildList accept the same IDs again
            // afterwards.
            _listDataChild.Clear();
            NotifyDataSetChanged();
        }

        public void AddGroup(Group g)
        {
            // The duplicate check uses the child map, not the header list, so a group whose ID
            // already has a child list is skipped even if it is absent from the header list.
            if(_listDataChild.ContainsKey(g.ID))
            {
                return;
            }
            _listDataHeader.Add(g);
            _listDataChild.Add(g.ID, new List<Contact>());

            NotifyDataSetChanged();
        }
        public void RemoveGroup(Group g)
        {
            // The group's child list stays under its ID, so a later AddGroup or InsertGroup of
            // that group returns early; ReInsertGroup checks the header list instead and can put
            // it back.
            _listDataHeader.Remove(g);
            NotifyDataSetChanged();
        }
        public void AddChildList(string id)
        {
            if (_listDataChild.ContainsKey(id))
                return;

            _listDataChild.Add(id, new List<Contact>());
            NotifyDataSetChanged();
        }
        public void AddChildList(string id, List<Contact> list)
        {
            if (_listDataChild.ContainsKey(id))
                return;

            _listDataChild.Add(id, list);
            NotifyDataSetChanged();
        }
        public void UpdateChildList(string id, List<Contact> list)
        {
            // Only a known id gets the new list; an unknown id is ignored, but the redraw still
            // runs.
            if(_listDataChild.ContainsKey(id))
            {
                _listDataChild[id] = list;
            }
            NotifyDataSetChanged();
        }

        public void InsertGroup(Group g, int index)
        {
            // Unlike AddGroup, no child list is created, and a group whose ID already has one is
            // skipped, so groups inserted here report zero children until AddChildList gives them
            // a list.
            if (_listDataChild.ContainsKey(g.ID))
            {
                return;
            }
            _listDataHeader.Insert(index, g);

            NotifyDataSetChanged();
        }

        public void ReInsertGroup(Group g, int index)
        {
            // The check uses Group equality on the header list and ignores the child map.
            if (!_listDataHeader.Contains(g))
                _listDataHeader.Insert(index, g);

            NotifyDataSetChanged();
        }

        public void UpdateHeaders(List<Group> gs)
        {
            // Adopts the caller's list as the header list. Groups missing from the map get empty
            // child lists, and child lists of groups absent from gs are kept.
            _listDataHeader = gs;
            foreach(Group g in gs)
            {
                if (!_listDataChild.ContainsKey(g.ID))
                    _listDataChild.Add(g.ID, new List<Contact>());
            }

            NotifyDataSetChanged();
        }

        public Group GetGroupAtPos(int position)
        {
            // A position past the end returns null; a negative position makes the list indexer
            // throw.
            if(_listDataHeader.Count > position)
                return _listDataHeader[position];
            return null;
        }

        public List<Contact> GetChildrenFromGroup(string group)
        {
            List<Contact> children;
            if (_listDataChild.TryGetValue(group, out children))
            {
                return children;
            }
            // For an unknown group the empty list returned is not stored, so adding to it does not
            // change the adapter.
            return new List<Contact>();
        }

        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            return null;
        }
        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            return null;
        }
        public override int GroupCount
        {
            get { return _listDataHeader.Count; }
        }
        public override long GetChildId(int groupPosition, int childPosition)
        {
            return childPosition;
        }
        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }
        public override int GetChildrenCount(int groupPosition)
        {
            // Returns zero for a position past the end and for a group with no child list.
            if(_listDataHeader.Count > groupPosition)
            {
                List<Contact> contacts = null;

                if(_listDataChild.TryGetValue(_listDataHeader[groupPosition].ID, out contacts))
                {
                    return contacts.Count;
                }
            }
            return 0;
        }
        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
        {
            // Unlike GetChildrenCount, this reads the map directly, so it relies on the group
            // having a child list.
            Contact c = _listDataChild[_listDataHeader[groupPosition].ID][childPosition];

            ContactCell cell;
            if (convertView == null)
                cell= new ContactCell(context,c);
            else
            {
                cell = (ContactCell)convertView;
                cell.Update(c);
            }

           
            return cell;
           
        }
        public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
        {
            // Any exception is written to the console and null is returned instead of a view.
            try
            {
                Group g = _listDataHeader[groupPosition];

                StringHeader view = convertView as StringHeader;
                if (view == null)
                {
                    view = new StringHeader(context, g.Name);
                }
                else
                    view.Text = g.Name;
                return view;
            }
            catch(Exception e)
            {
                Console.WriteLine("Error in GetGroupView " + e.Message);
            }
            return null;
        }

		/// <summary>
		/// Ids here are positions, which change as groups and children move, so they are reported
		/// as unstable.
		/// </summary>
		public override bool HasStableIds
		{
			get { return false; }
		}

		public override bool IsChildSelectable(int groupPosition, int childPosition)
		{
			return true;
		}

	}
}
