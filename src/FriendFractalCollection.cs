/*
 * Keeps a capped list of friends' fractal items ordered newest first, and relays like clicks from
 * every item through one collection event. AddFractal builds each item, subscribes OnFractalLiked
 * to it and inserts it by upload time, while FindFractal returns the first item with a matching
 * PhotoID or null.
 */
using System;

using System.Collections.ObjectModel;

namespace FractalZoom
{
    delegate void FractalLikedDelegate(FriendFractalListViewItem item);

    class FriendFractalCollection : ObservableCollection<FriendFractalListViewItem>
    {
        public event FractalLikedDelegate FractalLiked;
        
        private int maxListSize;
        
        public FriendFractalCollection(int maxListSize)
        {
            this.maxListSize = maxListSize;
        }

        public FriendFractalListViewItem FindFractal(String photoID)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].PhotoID == photoID)
                    return this[i];
            }

            return null;
        }

        public void AddFractal(String firstName, String lastName, String photoID, 
            byte[] fractalBitmap, DateTime time, 
            float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter,
            int likedCount, bool fLikedByUser)
        {
            int i = 0;
            // Stops at the first item older than the new time, so the list stays newest first and
            // an equal time goes after existing items. E.g. cap 3, times 10, 8, 5, new 7: i
            // becomes 2, the insert makes four items and 5 is removed.
            for (i = 0; i < this.Count; i++)
            {
                FriendFractalListViewItem currentItem = this[i];
                if (currentItem.Time < time)
                    break;
            }

            // An insert position at or past the cap would be trimmed at once, so the item is never
            // built.
            if (i >= maxListSize)
                return;

            FriendFractalListViewItem item = new FriendFractalListViewItem(fractalBitmap, firstName, lastName, photoID, time, cR, cI, fractalWidth, fractalXCenter, fractalYCenter, likedCount, fLikedByUser);
            item.FractalLiked += new FractalLikedDelegate(OnFractalLiked);

            this.Insert(i, item);

            if (this.Count > maxListSize)
                this.RemoveAt(this.Count - 1);
        }

        private void OnFractalLiked(FriendFractalListViewItem item)
        {
            if (FractalLiked != null)
                FractalLiked(item);
        }
    }
}
