/*
 * Builds one list entry for a friend's shared fractal: a canvas holding the 120 by 80 fractal
 * thumbnail, the name and upload time, and the like controls. The constructor stores the fractal
 * parameters as read-only properties and lays out the children at fixed margins with every like
 * control hidden. It then calls SetLikeState to reveal the right ones, and that method can be
 * called again later to update them. A click on the like button raises FractalLiked with this
 * item, which FriendFractalCollection forwards through its own event.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace FractalZoom
{
    class FriendFractalListViewItem : System.Windows.Controls.Canvas
    {
        public const int FRIEND_FRACTAL_DISPLAY_WIDTH = 120;
        public const int FRIEND_FRACTAL_DISPLAY_HEIGHT = 80;

        public event FractalLikedDelegate FractalLiked;
        
        public DateTime Time { get; private set; }
        public float FractalCR { get; private set; }
        public float FractalCI { get; private set; }
        public double FractalWidth { get; private set; }
        public double FractalXCenter { get; private set; }
        public double FractalYCenter { get; private set; }

        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string PhotoID { get; private set; }
        
        /// <summary>
        /// Shared by every item and loaded once, from relative paths to the three like pictures.
        /// </summary>
        static BitmapImage likeBitmap = new BitmapImage(new Uri("LikePicture.bmp", UriKind.Relative));
        static BitmapImage likeCountBitmap = new BitmapImage(new Uri("LikeCountPicture.bmp", UriKind.Relative));
        static BitmapImage alreadylikedBitmap = new BitmapImage(new Uri("AlreadyLikedPicture.bmp", UriKind.Relative));
        
        /// <summary>
        /// Kept as fields so SetLikeState can switch their visibility and text after construction.
        /// </summary>
        System.Windows.Controls.Image likeButtonImage;
        System.Windows.Controls.Image likeCountImage;
        System.Windows.Controls.Label likeCountLabel;
        System.Windows.Controls.Image alreadyLikedImage;
        System.Windows.Controls.Label alreadyLikedCountLabel;

        public FriendFractalListViewItem(byte[] fractalBitmap, string firstName, string lastName, string photoID,
                                         DateTime uploadTime, float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter, 
                                         int likedCount, bool fLikedByUser)
        {
            Time = uploadTime;
            FractalCR = cR;
            FractalCI = cI;
            FractalWidth = fractalWidth;
            FractalXCenter = fractalXCenter;
            FractalYCenter = fractalYCenter;

            FirstName = firstName;
            LastName = lastName;
            PhotoID = photoID;

            //Create a new image, fill in the fractal
            WriteableBitmap bitmap = new WriteableBitmap(FRIEND_FRACTAL_DISPLAY_WIDTH, FRIEND_FRACTAL_DISPLAY_HEIGHT, 0, 0, System.Windows.Media.PixelFormats.Bgra32, null);
            // The source bytes are read as Bgra32 rows of 480 bytes, which is 120 pixels at 4
            // bytes each, so fractalBitmap must hold at least 480 × 80 = 38,400 bytes.
            bitmap.WritePixels(new Int32Rect(0, 0, FRIEND_FRACTAL_DISPLAY_WIDTH, FRIEND_FRACTAL_DISPLAY_HEIGHT), fractalBitmap, 480, 0);
           
            var fractalImage = new System.Windows.Controls.Image();
            fractalImage.Source = bitmap;
            fractalImage.Margin = new Thickness(0, 3, 0, 0);

            //Text block with the name & date
            var nameText = new TextBlock();
            nameText.Text = firstName + "\n" + lastName + "\n" + uploadTime.ToString("MMM dd HH:mm");
            // A left margin of 126 places the text just right of the 120-pixel-wide thumbnail.
            nameText.Margin = new Thickness(126, 3, 0, 0);

            //Like button
            likeButtonImage = new System.Windows.Controls.Image();
            likeButtonImage.Source = likeBitmap;
            likeButtonImage.Margin = new Thickness(124, 56, 0, 0);
            likeButtonImage.MouseLeftButtonDown += new MouseButtonEventHandler(likeImage_MouseLeftButtonDown);
            likeButtonImage.Visibility = Visibility.Hidden;

            //Like count button & label
            likeCountImage = new System.Windows.Controls.Image();
            likeCountImage.Source = likeCountBitmap;
            likeCountImage.Margin = new Thickness(176, 57, 0, 0);
            likeCountImage.Visibility = Visibility.Hidden;

            likeCountLabel = new System.Windows.Controls.Label();
            likeCountLabel.Margin = new Thickness(180, 54, 0, 0);
            likeCountLabel.Visibility = Visibility.Hidden;

            //Already liked
            alreadyLikedImage = new System.Windows.Controls.Image();
            alreadyLikedImage.Source = alreadylikedBitmap;
            alreadyLikedImage.Margin = new Thickness(124, 56, 0, 0);
            alreadyLikedImage.Visibility = Visibility.Hidden;

            alreadyLikedCountLabel = new System.Windows.Controls.Label();
            alreadyLikedCountLabel.Margin = new Thickness(140, 54, 0, 0);
            alreadyLikedCountLabel.Visibility = Visibility.Hidden;

            this.Children.Add(fractalImage);
            this.Children.Add(nameText);
            this.Children.Add(likeButtonImage);
            this.Children.Add(likeCountImage);
            this.Children.Add(likeCountLabel);
            this.Children.Add(alreadyLikedImage);
            this.Children.Add(alreadyLikedCountLabel);

            // Runs only after the children exist, since SetLikeState changes only the visibility
            // and content of controls created above.
            this.SetLikeState(likedCount, fLikedByUser);

            // The extra 80 pixels of width leave room for the text and like controls beside the
            // thumbnail, and the extra 4 of height cover the thumbnail's 3-pixel top margin.
            this.Width = FRIEND_FRACTAL_DISPLAY_WIDTH + 80;
            this.Height = FRIEND_FRACTAL_DISPLAY_HEIGHT + 4;
        }

        /// <summary>
        /// Sets every like control for the state given. Liked by the user: the already-liked image
        /// and its label, in the like button's place. Not liked: the like button, with the count
        /// image and likeCountLabel beside it. Either count shows only when it is not zero.
        /// </summary>
        public void SetLikeState(int likedCount, bool fLikedByUser)
        {
            // Only alreadyLikedCountLabel gets this wording, while likeCountLabel below gets the
            // bare number. E.g. 1 gives "1 person", 42 gives "42 people", and 1000 or more gives a
            // fixed capped text.
            Boolean fShowLikeCount = true;
            
            if (likedCount == 0)
                fShowLikeCount = false;
            else if (likedCount == 1)
                alreadyLikedCountLabel.Content = "1 person";
            else if (likedCount < 1000)
                alreadyLikedCountLabel.Content = likedCount + " people";
            else if (likedCount >= 1000)
                alreadyLikedCountLabel.Content = "999+people";

            // Both flags must hold here, so with a count of zero the already-liked image is hidden
            // even when the user likes the fractal.
            Visibility likedVisibility = fLikedByUser && fShowLikeCount ? Visibility.Visible : Visibility.Hidden;
            alreadyLikedImage.Visibility = likedVisibility;
            alreadyLikedCountLabel.Visibility = likedVisibility;

            //Show the like button unless the user already likes the fractal
            likeButtonImage.Visibility = fLikedByUser ? Visibility.Hidden : Visibility.Visible;

            //Show the like count image and label beside it
            likeCountLabel.Content = likedCount;
            // The count picture and number show only beside the like button, that is when the user
            // has not liked the fractal and the count is non-zero. E.g. 0 likes and not liked
            // shows the button alone.
            Visibility countVisibility = !fLikedByUser && fShowLikeCount ? Visibility.Visible : Visibility.Hidden;
            likeCountImage.Visibility = countVisibility;
            likeCountLabel.Visibility = countVisibility;
        }

        /// <summary>
        /// Wired only to likeButtonImage, which SetLikeState shows only while the user has not
        /// liked the fractal. The handler checks no state and changes no controls itself.
        /// </summary>
        private void likeImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (FractalLiked != null)
                FractalLiked(this);
        }
    }
}
