using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaController.Models;

namespace MediaController
{
    /// <summary>
    /// Application-wide state shared by the views, view models and data layer.
    /// </summary>
    public class Global : GenericSingleton<Global>
    {
        private UserSettings userSettings;
        private BitmapImage noArtImg;
        private RendererMapping rendererMapping;
        private ILog logProvider;

        /// <summary>
        /// The application's resources, set first thing at startup.
        /// </summary>
        public ResourceDictionary Resources { get; set; }

        public UserSettings UserSettings
        {
            get
            {
                if (userSettings == null)
                {
                    userSettings = UserSettings.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MediaController"));
                }
                return userSettings;
            }
        }

        /// <summary>
        /// This machine's IPv4 address on the network, which renderers can reach; loopback when
        /// there is none.
        /// </summary>
        public IPAddress PublicAddress
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .Select(ua => ua.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
            }
        }

        /// <summary>
        /// Blank picture shown until album art arrives.
        /// </summary>
        public BitmapImage NoArtImg
        {
            get
            {
                if (noArtImg == null)
                {
                    noArtImg = new BitmapImage(new Uri("pack://application:,,,/Resources/NoArt.png"));
                    noArtImg.Freeze();
                }
                return noArtImg;
            }
        }

        public RendererMapping RendererMapping
        {
            get
            {
                if (rendererMapping == null)
                {
                    rendererMapping = new RendererMapping();
                }
                return rendererMapping;
            }
        }

        public ILog LogProvider
        {
            get
            {
                if (logProvider == null)
                {
                    logProvider = new FileLogger(UserSettings);
                }
                return logProvider;
            }
        }

        /// <summary>
        /// While set, renderers skip their play state poll.
        /// </summary>
        public bool IsProcessS3S4 { get; set; }

        /// <summary>
        /// The library item being dragged to a renderer.
        /// </summary>
        public LibraryContainer DragAndDropSource { get; set; }

        /// <summary>
        /// True where the graphics hardware can't render effects cheaply.
        /// </summary>
        public bool RunAtReducedUiComplexity
        {
            get { return (RenderCapability.Tier >> 16) < 2; }
        }
    }
}
