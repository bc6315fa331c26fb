/*
 * Runs an interactive Julia-set viewer and a shared gallery of fractals posted to Facebook photo
 * albums. On load the window builds either a GPU-backed image, which is redrawn every composition
 * frame through OnRendering and UpdateScene, or a CPU-backed image, which is redrawn only when its
 * settings change. The text boxes mirror the current width, centre and C, and the update button
 * parses them back into the image. After logon a background thread polls the user's and friends'
 * albums every five minutes, parses the photo captions written by BuildCaptionString, renders
 * thumbnails, and hands list changes to the UI thread through the Dispatcher.
 */
using System;
using System.Windows;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Facebook;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using System.Globalization;


namespace FractalZoom
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// Initialized in the constructor; Window_Loaded asks it whether DirectCompute is available
        /// to choose between the GPU and CPU rendering paths.
        /// </summary>
        private GPU gpu = new GPU();

        /// <summary>
        /// Passed as the size limit when the constructor creates the friends' fractal collection.
        /// </summary>
        const int FRIEND_FRACTAL_LIST_MAX_SIZE = 50;

        /// <summary>
        /// Step added to or taken from a C component on each UpdateScene call while it is
        /// animating, so the speed follows the frame rate: at 60 fps a component moves by 0.006 per
        /// second.
        /// </summary>
        const float ANIMATION_DELTA = 0.0001f;

        /// <summary>
        /// Starting view: 4.0 fractal units wide, centred at the origin, with C = -0.8 + 0.156i.
        /// </summary>
        const double defaultFractalWidth = 4.0;
        const double defaultFractalXCenter = 0.0;
        const double defaultFractalYCenter = 0.0;
        const float defaultCR = -0.8f;
        const float defaultCI = +0.156f;

        /// <summary>
        /// Set to true on the UI thread by the updater thread's Dispatcher.Invoke; the polling loop
        /// refreshes the friends' list only once it is true.
        /// </summary>
        bool loggedInToFacebook = false;
        FacebookApp fbApp = new FacebookApp();
        /// <summary>
        /// Null until Window_Loaded runs, which is why image_SizeChanged tests it; the other
        /// handlers assume it is already set.
        /// </summary>
        FractalImage fractalImage;

        /// <summary>
        /// Bound as the list view's ItemsSource, so every addition and like-state change is made on
        /// the UI thread through Dispatcher.Invoke.
        /// </summary>
        FriendFractalCollection friendsFractalList;

        // Logon info
        String facebookUserFirstName;
        String facebookUserLastName;
        /// <summary>
        /// Filled by the updater thread from the "me" request; used to fetch friends, to spot the
        /// user's own likes and to find the user's albums on upload.
        /// </summary>
        String facebookUserID;

        /// <summary>
        /// Marked as a background thread, so its endless polling loop does not keep the process
        /// alive after the window closes.
        /// </summary>
        Thread friendFractalUpdaterThread;

        // FPS computation
        Stopwatch fpsTimer = new Stopwatch();
        /// <summary>
        /// Frames drawn since the last FPS readout; reset together with fpsTimer.
        /// </summary>
        long frameCount = 0;

        /// <summary>
        /// True only on the GPU path; when false, each settings change must call
        /// UpdateStaticFractal itself, because nothing redraws the image otherwise.
        /// </summary>
        bool fRenderingContinuously = false;

        /// <summary>
        /// Per-component animation state: the buttons set it and UpdateScene reads it each frame.
        /// </summary>
        enum CAnimationDirection
        {
            None,
            Up,
            Down
        };
        CAnimationDirection cRealAnimation = CAnimationDirection.None;
        CAnimationDirection cImaginaryAnimation = CAnimationDirection.None;

        #endregion

        #region Constructor
        /// <summary>
        /// InitializeComponent must run first so that friendsFractalListView exists, and
        /// gpu.Initialize must run before Window_Loaded queries DirectCompute support.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            gpu.Initialize();

            friendsFractalList = new FriendFractalCollection(FRIEND_FRACTAL_LIST_MAX_SIZE);
            friendsFractalListView.ItemsSource = friendsFractalList;

            friendsFractalList.FractalLiked += friendsFractalList_FractalLiked;
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Truncates the new size to whole pixels, so 640.7 becomes 640; the event can fire before
        /// Window_Loaded has created the image.
        /// </summary>
        private void image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int width, height;
            width = (int)e.NewSize.Width;
            height = (int)e.NewSize.Height;
            if(fractalImage != null) {
                fractalImage.SetDisplaySize(width, height);
            }
        }

        /// <summary>
        /// Sizes the image from imageContainer's laid-out size at load time. Only the GPU path
        /// wires the mouse-capture handlers, enables the C animation buttons and starts per-frame
        /// rendering; the CPU path renders a single frame. Both paths then add the image to the
        /// container and fill the settings boxes.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (gpu.SupportsDirectCompute())
            {
                fractalImage = new GPUFractalImage(
                    gpu,
                    this,
                    (int)imageContainer.ActualWidth,
                    (int)imageContainer.ActualHeight,
                    defaultCR,
                    defaultCI,
                    defaultFractalWidth,
                    defaultFractalXCenter,
                    defaultFractalYCenter
                    );

                // Capturing on press and releasing on release keeps button-up events going to the
                // image even after the pointer leaves it.
                fractalImage.MouseLeftButtonDown += image_MouseLeftButtonDown;
                fractalImage.MouseLeftButtonUp += image_MouseLeftButtonUp;
                fractalImage.MouseRightButtonDown += image_MouseRightButtonDown;
                fractalImage.MouseRightButtonUp += image_MouseRightButtonUp;

                // The animation buttons are enabled only here, because only continuous rendering
                // calls UpdateScene, which applies the animation steps.
                cRPlusButton.IsEnabled = true;
                cRMinusButton.IsEnabled = true;
                cRStopButton.IsEnabled = true;

                cIPlusButton.IsEnabled = true;
                cIMinusButton.IsEnabled = true;
                cIStopButton.IsEnabled = true;

                renderingModeTextBox.Text = "GPU";

                fRenderingContinuously = true;
                BeginRenderingScene();
            }
            else
            {
                fractalImage = new CPUFractalImage(
                    (int)imageContainer.ActualWidth,
                    (int)imageContainer.ActualHeight,
                    defaultCR,
                    defaultCI,
                    defaultFractalWidth,
                    defaultFractalXCenter,
                    defaultFractalYCenter
                );

                renderingModeTextBox.Text = "CPU";
                UpdateStaticFractal();
            }

            imageContainer.Children.Add(fractalImage);
            UpdateFractalSettingsView();
        }

        void UpdateFractalSettingsView()
        {
            // The round-trip format shows the exact values, so the update button reads back the
            // same view however deep it is.
            widthTextBox.Text = fractalImage.FractalWidth.ToString("R");
            xCenterTextBox.Text = fractalImage.FractalXCenter.ToString("R");
            yCenterTextBox.Text = fractalImage.FractalYCenter.ToString("R");
            cRealTextBox.Text = fractalImage.FractalCR.ToString();
            cImaginaryTextBox.Text = fractalImage.FractalCI.ToString();
        }

        /// <summary>
        /// Subscribing to CompositionTarget.Rendering makes OnRendering run once per WPF frame on
        /// the UI thread; the counter and the timer start together so that the first readout covers
        /// one interval.
        /// </summary>
        internal void BeginRenderingScene()
        {
            CompositionTarget.Rendering += OnRendering;
            frameCount = 0;
            fpsTimer.Start();
        }

        void OnRendering(object sender, EventArgs e)
        {
            // Zoom and C changes are applied before drawing, so each frame shows the state as of
            // that frame.
            UpdateScene();
            fractalImage.RenderFractal();

            // update FPS
            frameCount++;
            // The readout is frames per elapsed second, refreshed about every half second: 31
            // frames in 517 ms gives 31 * 1000 / 517 = 59.96, shown as "60.0".
            if (fpsTimer.ElapsedMilliseconds >= 500)
            {
                fpsValueTextBox.Text = (frameCount * 1000.0f / fpsTimer.ElapsedMilliseconds).ToString("F1");
                frameCount = 0;
                fpsTimer.Reset();
                fpsTimer.Start();
            }
        }

        /// <summary>
        /// Times one synchronous render and shows its rate, so a 250 ms render displays "4.0".
        /// </summary>
        void UpdateStaticFractal()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            fractalImage.RenderFractal();
            sw.Stop();
            fpsValueTextBox.Text = (1000.0 / sw.ElapsedMilliseconds).ToString("F1");
        }

        /// <summary>
        /// Zooms only while the pointer is directly over the image and a button is held. The left
        /// button zooms in toward the pointer, and the right button zooms out without a point. If
        /// both are held, both steps run in the same frame.
        /// </summary>
        public void UpdateScene()
        {
            // update zoom value
            if (Mouse.DirectlyOver == fractalImage)
            {

                if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed)
                {
                    double mouseXCenter = 1.0;
                    double mouseYCenter = 1.0;
                    // Re-read every frame, so edits take effect immediately; text that does not
                    // parse in the current culture throws a FormatException here.
                    double zoomSpeed = double.Parse(zoomSpeedTextBox.Text);

                    if (Mouse.LeftButton == MouseButtonState.Pressed) {
                        Point currentPos = Mouse.GetPosition(fractalImage);
                        // Converts the pointer to an offset from the image centre in the range
                        // -0.5 to 0.5, so x = 480 on a 640-pixel-wide display gives 480 / 640 -
                        // 0.5 = 0.25.
                        mouseXCenter = currentPos.X / fractalImage.DisplayWidth - 0.5;
                        mouseYCenter = currentPos.Y / fractalImage.DisplayHeight - 0.5;
                        fractalImage.ZoomIn(zoomSpeed, mouseXCenter, mouseYCenter);
                    }

                    if (Mouse.RightButton == MouseButtonState.Pressed) {
                        fractalImage.ZoomOut(zoomSpeed);
                    }

                    // The round-trip format keeps every digit, so pressing the update button after a
                    // deep zoom keeps the width and centre as they are.
                    widthTextBox.Text = fractalImage.FractalWidth.ToString("R");
                    xCenterTextBox.Text = fractalImage.FractalXCenter.ToString("R");
                    yCenterTextBox.Text = fractalImage.FractalYCenter.ToString("R");

                }
            }
            
            // update C
            if (cRealAnimation != CAnimationDirection.None || cImaginaryAnimation != CAnimationDirection.None)
            {
                // Both components can animate at once; each one writes its own box with the
                // round-trip format after every step.
                if (cRealAnimation != CAnimationDirection.None)
                {
                    fractalImage.AnimateCR(cRealAnimation == CAnimationDirection.Up ? ANIMATION_DELTA : -ANIMATION_DELTA);
                    cRealTextBox.Text = fractalImage.FractalCR.ToString("R");
                }

                if (cImaginaryAnimation != CAnimationDirection.None)
                {
                    fractalImage.AnimateCI(cImaginaryAnimation == CAnimationDirection.Up ? ANIMATION_DELTA : -ANIMATION_DELTA);
                    cImaginaryTextBox.Text = fractalImage.FractalCI.ToString("R");
                }
            }
        }

        /// <summary>
        /// Used when a friend's fractal is picked: it pushes the settings, refreshes the boxes from
        /// the image, and redraws at once on the CPU path.
        /// </summary>
        void UpdateFractalSettings(float cR, float cI, double width, double xCenter, double yCenter)
        {
            fractalImage.SetFractalSettings(cR, cI, width, xCenter, yCenter);
            UpdateFractalSettingsView();
            if (!fRenderingContinuously)
            {
                UpdateStaticFractal();
            }
        }

        /// <summary>
        /// All five boxes are parsed in the current culture before SetFractalSettings runs, so one
        /// bad value throws and leaves the view unchanged. The boxes are not rewritten here because
        /// they are the source of the new values.
        /// </summary>
        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            fractalImage.SetFractalSettings(
                float.Parse(cRealTextBox.Text),
                float.Parse(cImaginaryTextBox.Text),
                double.Parse(widthTextBox.Text),
                double.Parse(xCenterTextBox.Text),
                double.Parse(yCenterTextBox.Text)
                );

            if (!fRenderingContinuously)
            {
                UpdateStaticFractal();
            }
        }

        /// <summary>
        /// Capture lets the release event arrive even if the pointer is dragged off the image.
        /// </summary>
        private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            fractalImage.CaptureMouse();
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            fractalImage.ReleaseMouseCapture();
        }

        private void image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            fractalImage.CaptureMouse();
        }

        private void image_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            fractalImage.ReleaseMouseCapture();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// These handlers only record a direction; UpdateScene applies a step of ANIMATION_DELTA on
        /// each frame until the matching stop button resets it to None.
        /// </summary>
        private void AnimateCRealUp_Click(object sender, RoutedEventArgs e)
        {
            cRealAnimation = CAnimationDirection.Up;
        }

        private void AnimateCRealDown_Click(object sender, RoutedEventArgs e)
        {
            cRealAnimation = CAnimationDirection.Down;
        }

        private void StopAnimateCReal_Click(object sender, RoutedEventArgs e)
        {
            cRealAnimation = CAnimationDirection.None;
        }

        private void AnimateCImaginaryUp_Click(object sender, RoutedEventArgs e)
        {
            cImaginaryAnimation = CAnimationDirection.Up;
        }

        private void AnimateCImaginaryDown_Click(object sender, RoutedEventArgs e)
        {
            cImaginaryAnimation = CAnimationDirection.Down;
        }

        private void StopAnimateCImaginary_Click(object sender, RoutedEventArgs e)
        {
            cImaginaryAnimation = CAnimationDirection.None;
        }

        /// <summary>
        /// The filter offers only .jpg names, and SaveFractalToFile writes JPEG data whatever the
        /// chosen name is.
        /// </summary>
        private void saveImageButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.DefaultExt = ".jpg";
            saveDlg.Filter = "JPEG fractalImage (.jpg)|*.jpg";

            if (saveDlg.ShowDialog() == true)
            {
                SaveFractalToFile(saveDlg.FileName);
            }
        }

        #region Friend's Fractal List Management
        /// <summary>
        /// ShowDialog blocks until the logon window closes, and only a successful logon starts the
        /// updater thread.
        /// </summary>
        private void connectToFacebookButton_Click(object sender, RoutedEventArgs e)
        {
            // log into facebook.
            FacebookLogon logon = new FacebookLogon(fbApp);
            logon.ShowDialog();

            if (logon.LoggedIn)
                OnFacebookLogOn();
        }

        /// <summary>
        /// Applies the first added item and then clears the selection, so clicking the same entry
        /// again raises a new change. UnselectAll raises the event again with no added items, which
        /// the Count test ignores.
        /// </summary>
        private void friendsFractalListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if(e.AddedItems.Count > 0) {
                FriendFractalListViewItem friendFractal = (FriendFractalListViewItem)e.AddedItems[0];
                UpdateFractalSettings(friendFractal.FractalCR, friendFractal.FractalCI, friendFractal.FractalWidth, friendFractal.FractalXCenter, friendFractal.FractalYCenter);
                friendsFractalListView.UnselectAll();
            }
        }

        /// <summary>
        /// Posting to the photo's likes edge records the like. The callback then re-reads the count
        /// and the user's own like rather than adding one locally, so the item shows what the
        /// service reports.
        /// </summary>
        void friendsFractalList_FractalLiked(FriendFractalListViewItem item)
        {
            fbApp.PostAsync(item.PhotoID + "/likes", null, (val) => {
                int likesCount;
                bool fLikedByUser;
                GetLikesInfo(item.PhotoID, out likesCount, out fLikedByUser);

                // run it on the UI thread.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => {
                    item.SetLikeState(likesCount, fLikedByUser);
                }));
            });
        }
        #endregion

        #endregion

        #region Facebook Management

        // Save current fractal image to a file (must be a jpeg file)
        private void SaveFractalToFile(String fileName)
        {
            // FileMode.Create overwrites an existing file. The image element is rendered at its
            // laid-out pixel size into a Pbgra32 bitmap, which is the pixel format
            // RenderTargetBitmap accepts, and that bitmap is encoded as a single JPEG frame.
            FileStream stream = new FileStream(fileName, FileMode.Create);
            RenderTargetBitmap bmp = new RenderTargetBitmap(
                (int)fractalImage.ActualWidth,
                (int)fractalImage.ActualHeight,
                0.0,
                0.0,
                PixelFormats.Pbgra32);
            bmp.Render(fractalImage);
            BitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(stream);
            stream.Close();
        }

        /// <summary>
        /// Disabling the connect button stops a second logon from starting another updater thread.
        /// </summary>
        private void OnFacebookLogOn()
        {
            connectToFacebookButton.IsEnabled = false;

            // spawn thread to start communicating with facebook
            friendFractalUpdaterThread = new Thread(new ThreadStart(FriendFractalUpdaterThreadProc));
            friendFractalUpdaterThread.IsBackground = true;
            friendFractalUpdaterThread.Start();
        }

        /// <summary>
        /// Reads the profile once, and then enables uploading through a synchronous Invoke, so
        /// loggedInToFacebook is already true when the loop starts. The loop refreshes the list and
        /// then sleeps 300,000 ms, and it runs until the process exits.
        /// </summary>
        private void FriendFractalUpdaterThreadProc()
        {
            dynamic me = fbApp.Get("me");
            facebookUserFirstName = me["first_name"];
            facebookUserLastName = me["last_name"];
            facebookUserID = me["id"];

            // let UI know we are logged on
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    uploadFractalButton.IsEnabled = true;
                    loggedInToFacebook = true;
                }));

            for (;;) {
                // display current friends fractal images.
                if (loggedInToFacebook)
                    UpdateFriendsFractalList();

                // sleep for 5 minutes.
                Thread.Sleep(5 * 60 * 1000);
            }
        }

        /// <summary>
        /// The user's own photos are processed first, followed by each friend in the returned
        /// "data" list, so the same user's photos are requested on every poll.
        /// </summary>
        void UpdateFriendsFractalList()
        {
            // first check our own list
            ProcessFacebookUser(facebookUserID);

            // for each friend look for the album.
            dynamic friends = fbApp.Get(facebookUserID + "/friends");
            foreach (var friend in friends["data"]) {
                String friendID = friend["id"];
                ProcessFacebookUser(friendID);
            }
        }

        /// <summary>
        /// The user's name is fetched once and attached to each of that user's photos. Only albums
        /// named exactly "FractalZoom Photos" are read, with the page limit set to the album's
        /// reported photo count. Each photo then costs one more request for its likes.
        /// </summary>
        void ProcessFacebookUser(String id)
        {
            dynamic user = fbApp.Get(id);
            String firstName = user["first_name"];
            String lastName = user["last_name"];

            // get user's albums and look for "FractalZoom Photos"
            dynamic albums = fbApp.Get(id + "/albums");
            foreach (var album in albums["data"]) {
                if (album["name"] == "FractalZoom Photos") {
                    String albumID = album["id"];

                    // get album photos.
                    Dictionary<String, object> photosArgs = new Dictionary<string, object>();
                    photosArgs["limit"] = album["count"];
                    dynamic photos = fbApp.Get(albumID + "/photos", photosArgs);

                    // process each photo
                    foreach (var photo in photos["data"]) {
                        // first parse the caption to determine the fractal settings
                        // caption format is: FractalZoom cR=-0.8533333,cI=-0.1666677,width=1.25,xCenter=0,yCenter=0
                        String photoID = photo["id"];
                        String caption = photo["name"];
                        DateTime createdTime = Convert.ToDateTime(photo["created_time"]);

                        // get number of likes
                        int likesCount;
                        bool fLikedByUser;
                        GetLikesInfo(photoID, out likesCount, out fLikedByUser);

                        ProcessPhoto(firstName, lastName, photoID, caption, createdTime, likesCount, fLikedByUser);
                    }
                }
            }
        }

        /// <summary>
        /// The count is the number of entries returned with a limit of 1000, so a photo with 1200
        /// likes reports 1000. The scan for the user's own like stops at the first match.
        /// </summary>
        void GetLikesInfo(String photoID, out int likesCount, out bool fLikedByUser)
        {
            Dictionary<String, object> args = new Dictionary<string, object>();
            args["limit"] = 1000; // our count heuristic wont work if we have more than 1000 likes.
            dynamic likes = fbApp.Get(photoID + "/likes", args);

            fLikedByUser = false;
            foreach (var like in likes["data"]) {
                if (like["id"] == facebookUserID) {
                    fLikedByUser = true;
                    break;
                }
            }

            likesCount = likes["data"].Count;
        }

        void ProcessPhoto(String firstName, String lastName, String photoID, String caption, DateTime time, int likedCount, bool fLikedByUser)
        {
            // the caption must start with 'FractalZoom'
            if (caption != null && caption.StartsWith("FractalZoom")) {
                //  caption looks like: FractalZoom cR=-0.8533333,cI=-0.1666677,width=1.25,xCenter=0,yCenter=0
                //  meaning = 'FractalZoom' cR=cRValue,cI=cIValue,width=widthValue,xCenter=xCenterValue,yCenter=yCenterValue
                String[] splitParts = caption.Split(new char[] { ' ', '=', ',' });
                double fractalWidth = 0.0, fractalXCenter = 0.0, fractalYCenter = 0.0;
                float cR = 0.0f, cI = 0.0f;

                // check if the image has the format of our generated caption
                if (splitParts.Length < 11 || splitParts[1] != "cR")
                    return;
                cR = (float)Convert.ToDouble(splitParts[2], CultureInfo.InvariantCulture);

                if (splitParts[3] != "cI")
                    return;
                cI = (float)Convert.ToDouble(splitParts[4], CultureInfo.InvariantCulture);

                if (splitParts[5] != "width")
                    return;
                fractalWidth = Convert.ToDouble(splitParts[6], CultureInfo.InvariantCulture);

                if (splitParts[7] != "xCenter")
                    return;
                fractalXCenter = Convert.ToDouble(splitParts[8], CultureInfo.InvariantCulture);

                if (splitParts[9] != "yCenter")
                    return;
                fractalYCenter = Convert.ToDouble(splitParts[10], CultureInfo.InvariantCulture);

                 // Check if we already include the fractal
                FriendFractalListViewItem listedFractal = friendsFractalList.FindFractal(photoID);
                if (listedFractal != null) {
                    // update the like-count state.
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() => listedFractal.SetLikeState(likedCount, fLikedByUser))
                    );

                    return;
                }

                // render a thumbnail of the fractal.
                CPUFractalGenerator generator = new CPUFractalGenerator();
                byte[] fractalBitmap = generator.RenderFractalToArray(FriendFractalListViewItem.FRIEND_FRACTAL_DISPLAY_WIDTH, FriendFractalListViewItem.FRIEND_FRACTAL_DISPLAY_HEIGHT, cR, cI, fractalWidth, fractalXCenter, fractalYCenter);

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    (Action)(() => friendsFractalList.AddFractal(firstName, lastName, photoID, fractalBitmap, time, cR, cI, fractalWidth, fractalXCenter, fractalYCenter, likedCount, fLikedByUser))
                );
            }
        }

        /// <summary>
        /// Disables the button, saves the current image to a randomly named temp JPEG, and then
        /// fetches the albums asynchronously. The callback finds or creates the album, posts the
        /// photo with its caption, deletes the temp file, and fetches the photo again for its
        /// creation time. Back on the UI thread it restores the button and lists the new photo
        /// through ProcessPhoto with zero likes.
        /// </summary>
        private void uploadFractalButton_Click(object sender, RoutedEventArgs e)
        {
            uploadFractalButton.Content = "Uploading ...";
            uploadFractalButton.IsEnabled = false;

            // Save the fractalImage to a temporary file
            String tempPhotoFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".jpg");
            SaveFractalToFile(tempPhotoFile);

            // Get the albums.
            fbApp.GetAsync(facebookUserID + "/albums", (val) => {
                // look for the "FractalZoom Photos" album 
                String albumID = null;
                // Takes the first album with the matching name; if there is none, one is created
                // and its returned id is used.
                foreach (var album in val.Result["data"]) {
                    if (album["name"] == "FractalZoom Photos") {
                        albumID = album["id"];
                        break;
                    }
                }

                // create the album if it is not found.
                if (albumID == null) {
                    var param = new Dictionary<string, object>();
                    param["name"] = "FractalZoom Photos";
                    param["message"] = "FractalZoom is a fun little application that allows people to explore the fractal landscape of Julia sets. Try it out - http://fractals.example/group";
                    dynamic result = fbApp.Post("me/albums", param);
                    albumID = result["id"];
                }

                // post the picture
                FacebookMediaObject obj = new FacebookMediaObject()
                {
                    FileName = tempPhotoFile,
                    ContentType = "multipart/form-data"
                };
                obj.SetValue(File.ReadAllBytes(tempPhotoFile));

                Dictionary<String, object> photoParams = new Dictionary<string, object>();
                photoParams["source"] = obj;
                String caption = BuildCaptionString();
                photoParams["message"] = caption;

                // post a photo back to facebook.
                dynamic postedPhoto = fbApp.Post(albumID + "/photos", photoParams);
                // The photo bytes were already read into the media object before posting, so the
                // temp file can be deleted once the post returns.
                File.Delete(tempPhotoFile);

                // the post action does not include the time added.. so we need a get anyway.
                dynamic photo = fbApp.Get(postedPhoto["id"]);
                DateTime time = Convert.ToDateTime(photo["created_time"]);

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    uploadFractalButton.Content = "Upload Fractal";
                    uploadFractalButton.IsEnabled = true;
                    ProcessPhoto(
                        facebookUserFirstName,
                        facebookUserLastName,
                        photo["id"],
                        caption,
                        time,
                        0,
                        false
                        );
                }));
            });
        }

        #endregion

        /// <summary>
        /// With the default settings this produces "FractalZoom
        /// cR=-0.8,cI=0.156,width=4,xCenter=0,yCenter=0", which ProcessPhoto splits into 11 parts.
        /// </summary>
        String BuildCaptionString()
        {
            // This format must stay in step with the parser in ProcessPhoto, which expects this
            // exact key order and the separators ' ', '=' and ','. Changing a key name, the order
            // or a separator means friends' uploads are no longer recognised. Numbers are written
            // in the invariant culture, which the parser also reads, so a decimal comma never
            // splits them.
            return String.Format(CultureInfo.InvariantCulture, "FractalZoom cR={0:G},cI={1:G},width={2:G},xCenter={3:G},yCenter={4:G}",
                        fractalImage.FractalCR,
                        fractalImage.FractalCI,
                        fractalImage.FractalWidth,
                        fractalImage.FractalXCenter,
                        fractalImage.FractalYCenter);
                    
        }
    }
}
