/*
 * Holds a section title and its list of elements, which starts empty.
 */
using System;
using System.Collections.Generic;

namespace PeldaTro.CustomViews
{
	public class CellSection
	{
		public String Title;
		public List<Object> Elements;

		public CellSection(String title)
		{
			Title = title;
			Elements = new List<Object>();
		}
	}
}
