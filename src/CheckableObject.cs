/*
 * Holds an id, a type, a title, a checked flag and a linked object of any type, all public fields
 * that the constructor sets.
 */
using System;

namespace PeldaTro
{
    public class CheckableObject
    {
        public String Id;
        public String Type;
        public String Title;
        public bool IsChecked;
        public Object Link;

        public CheckableObject(String id, String type, String title, bool isChecked, Object link)
        {
            this.Id = id;
            this.Type = type;
            this.Title = title;
            this.IsChecked = isChecked;
            this.Link = link;
        }
    }
}
