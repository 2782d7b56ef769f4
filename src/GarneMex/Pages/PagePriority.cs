/*
 * Abstract page base exposing a priority list handler and a method that shows the lists.
 */
using GarneMex.Priority;

namespace GarneMex.Pages
{
    abstract public class PagePriority
    {
        public abstract PriorityListHandler PriorityHandler
        {
            get;set;
        }
        public abstract void ShowPriorityLists();

        protected PagePriority()
        {
        }
    }
}
