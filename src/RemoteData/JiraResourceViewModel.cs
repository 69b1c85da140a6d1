/*
 * Wraps a JiraResource for display, exposing its id, name, address and an image. The image starts
 * as a shared default drawing and switches to the site avatar. The first read of Image starts the
 * avatar download. When the download completes, a change notification for Image makes bindings
 * read it again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class JiraResourceViewModel : JiraBaseViewModel
    {
        public JiraResourceViewModel(JiraResource resource)
        {
            Data = resource;
        }

        public JiraResource Data { get; private set; }

        public string Id => Data.Id;

        public string Name => Data.Name;

        public string Url => Data.Url;

        public ImageSource Image
        {
            get
            {
                // The result is chosen before any download starts, so the first read returns the
                // default image. Later reads return the avatar bitmap, even while it is still
                // downloading.
                ImageSource rslt = AvatarImage ?? DefaultImage.Value;
                // An empty or relative AvatarUrl keeps the default image.
                if (AvatarImage == null && Uri.TryCreate(Data.AvatarUrl, UriKind.Absolute, out Uri avatarUri))
                {
                    // Created at most once per instance, because later reads find AvatarImage
                    // already set.
                    AvatarImage = new BitmapImage(avatarUri);
                    AvatarImage.DownloadCompleted += OnImageDownloadComplete;
                }
                return rslt;
            }
        }

        /// <summary>
        /// Shared by all instances and loaded from the resource dictionary on first use only.
        /// </summary>
        private static Lazy<ImageSource> DefaultImage { get; } = new Lazy<ImageSource>(LoadDefaultBitmapImage);
        private BitmapImage AvatarImage { get; set; }

        private void OnImageDownloadComplete(object sender, EventArgs e)
        {
            // Unsubscribes first, so the change notification for Image is raised once per
            // download.
            AvatarImage.DownloadCompleted -= OnImageDownloadComplete;
            NotifyPropertyChanged(nameof(Image));
        }

        private static ImageSource LoadDefaultBitmapImage()
        {
            var dictionary = new ResourceDictionary
            {
                Source = new Uri("/Elnerex.Wildcat.RestClient;component/RestClient/Remote Data/Jira/UI/JiraImagesDictionary.xaml", UriKind.RelativeOrAbsolute)
            };

            // Yields null if the key is missing or is not a DrawingImage. That null is cached, and
            // Image returns it until an avatar exists.
            return dictionary["JiraSiteDrawingImage"] as DrawingImage;
        }
    }
}
