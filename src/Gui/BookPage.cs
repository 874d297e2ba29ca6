using UnityEngine;

namespace MELVINEX.Village.Gui
{
    // One page of the traveller's book. A page writes its own rows into the content area and
    // decides whether it is live.
    internal abstract class BookPage
    {
        public abstract string Key { get; }          // the page's key
        public abstract string Title { get; }        // the tab's label

        // Fill the content area with this page's rows.
        public abstract void Build(RectTransform content, Book book);

        /// <summary>
        /// A page is live unless it overrides this.
        /// </summary>
        public virtual bool Live { get { return true; } }

        // Called when the book shows this page, with whatever it was asked to select.
        public virtual void OnShow(object select) { }

        // For a page that lays something over the book itself rather than in the reading column.
        public virtual void BuildOverlay(RectTransform book, Book b) { }
    }
}
