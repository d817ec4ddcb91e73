/*
 * Wraps a playlist item for data binding. Most properties pass straight through to the item, while
 * Number, CurrentTrack, MinusButtonEnabled and Icon raise change notices. Icon is loaded lazily
 * from the item's art URI and falls back to a shared no-art image. A static loader thread, woken
 * by evtImageUpdate, pops weak references to view models off a shared stack. For each one still
 * alive it creates a content-directory object on the UI thread whenever the server device changes,
 * then reloads the bitmap under a counter-based query suffix.
 */
namespace MediaController.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Media.Imaging;
	using System.Threading;
	using System.Windows;

	using MediaController.Models;
	using UPNPLib;
	using UPNPAVTOOLKITlib;


	public class PlayListItemViewModel : ViewModelBase
	{
		PlayListItem _PlayListItem;
		/// <summary>
		/// Null until Icon is first read or a background load sets it; after that, Icon returns it
		/// unchanged.
		/// </summary>
		BitmapImage img;
		bool _CurrentTrack;
		string _number;
		PlayListItemPositionViewModel _currentPosition;

		#region Properties
		public PlayListItem DataItem
		{
			get { return _PlayListItem; }
		}

		public int ListIndex
		{
			get { return _PlayListItem.ListIndex; }
		}

		public string Number
		{
			get
			{
				return _number;
			}
			set
			{
				if (_number != value)
				{
					_number = value;
					OnPropertyChanged("Number");
				}
			}
		}

		public string Name
		{
			get
			{
				return _PlayListItem.Name;
			}
		}

		public string Detail
		{
			get
			{
				return _PlayListItem.Detail;
			}
		}

		public string Artist
		{
			get
			{
				return _PlayListItem.Artist;
			}
		}

		public bool IsMusicAlbum
		{
			get
			{
				return _PlayListItem.IsMusicAlbum;
			}
		}

		public bool IsMusicPlayList
		{
			get
			{
				return _PlayListItem.IsMusicPlayList;
			}
		}

		public bool IsMusicTrack
		{
			get
			{
				return _PlayListItem.IsMusicTrack;
			}
		}

		public bool IsPictureTrack
		{
			get
			{
				return _PlayListItem.IsPictureTrack;
			}
		}

		public PlayListItemPositionViewModel CurrentPosition
		{
			get { return _currentPosition; }
			set { _currentPosition = value; }
		}

		public bool CurrentTrack
		{
			get
			{
				return _CurrentTrack;
			}
			set
			{
				_CurrentTrack = value;
				OnPropertyChanged("CurrentTrack");
			}
		}

		public BitmapImage Icon 
		{
			get
			{
				if (img == null)
				{
					if (!String.IsNullOrEmpty(_PlayListItem.ArtUri))
					{
						// A server-relative path is completed as the loader below does it.
						string uri = _PlayListItem.ArtUri;
						if (!(uri.StartsWith(Uri.UriSchemeHttp)))
						{
							uri = Uri.UriSchemeHttp + "://" + _PlayListItem.DataItem.Server.IPAddress.ToString() + uri;
						}
						return img = new BitmapImage(new Uri(uri));
					}
					else
					{
						return img = Global.Current.NoArtImg;
					}
				}
				else
				{
					return img;
				}
			}
		}
		#endregion

		//Construct a PlayListItemViewModel with a specified PlayListItem
		public PlayListItemViewModel(PlayListItem item)
		{
			_PlayListItem = item;
			_currentPosition = new PlayListItemPositionViewModel(item.CurrentPosition);	
		}

		/// <summary>
		/// Backs MinusButtonEnabled and starts as true.
		/// </summary>
		bool _isEnable = true;
		//Construct a PlayListItemViewModel with a specified PlayListItem and number
		public PlayListItemViewModel(int number,PlayListItem item)
		{
			Number = number.ToString();
			_PlayListItem = item;
			_currentPosition = new PlayListItemPositionViewModel(item.CurrentPosition);
		}

		#region Image Thumbnail loading
		//Static constructor for PlayListItemViewModel
		static PlayListItemViewModel()
		{
			// The static constructor runs once, before the type is first used, and starts one
			// loader thread shared by all instances.
			pendingImageUpdates = new Stack<TypedWeakReference<PlayListItemViewModel>>();
			dummyCnt = 0;
			evtImageLoaded = new AutoResetEvent(false);
			evtImageUpdate = new AutoResetEvent(false);
			thImageUpdate = new Thread(new ThreadStart(ImageUpdateProcessingThread));
			thImageUpdate.Start();
		}
		static Stack<TypedWeakReference<PlayListItemViewModel>> pendingImageUpdates;
		static AutoResetEvent evtImageUpdate;
		static Thread thImageUpdate;

		public Boolean MinusButtonEnabled
		{
			get
			{
				return _isEnable;
			} 
			set
			{
				
					_isEnable = value;
					OnPropertyChanged("MinusButtonEnabled");
			}
		}

		//Load a Single Bitmap
		static void LoadSingleBitmap(object plObj)
		{
			Thread.CurrentThread.IsBackground = true;
			PlayListItemViewModel pl = plObj as PlayListItemViewModel;
			string uri = pl._PlayListItem.ArtUri;
			// Each load gets a distinct URI: with the counter at 3, "a.jpg?x=1" becomes
			// "a.jpg?x=1&dummy=3" and "a.jpg" becomes "a.jpg?dummy=3".
			if (uri.Contains("?"))
			{
				uri += "&dummy=" + dummyCnt;
			}
			else
			{
				uri += "?dummy=" + dummyCnt;
			}
			dummyCnt = dummyCnt + 1;
			// The server prefix is added after the suffix, in the same way as in Icon.
			if (!(uri.StartsWith(Uri.UriSchemeHttp)))
			{
				uri = Uri.UriSchemeHttp + "://" + pl._PlayListItem.DataItem.Server.IPAddress.ToString() + uri;
			}

			// The bitmap is created and assigned on the UI thread, because WPF objects belong to
			// the thread that made them; Invoke blocks the loader until this is done.
			Application.Current.Dispatcher.Invoke(delegate()
			{
				BitmapImage bitmap = new BitmapImage(new Uri(uri));
				pl.img = bitmap;

				pl.OnPropertyChanged("Icon");
				pl.OnPropertyChanged("CurrentTrack.Icon");

			}, System.Windows.Threading.DispatcherPriority.DataBind);
		}
		static int dummyCnt = 0;

		static AutoResetEvent evtImageLoaded;
		//Event handler for image updated event
		void OnImageUpdated(object sender, EventArgs e)
		{
			BitmapImage image = sender as BitmapImage;
			// Freezing the bitmap lets the UI thread use it.
			image.Freeze();
			Application.Current.Dispatcher.Invoke(delegate()
			{
				img = image;

				OnPropertyChanged("Icon");
				OnPropertyChanged("CurrentTrack.Icon");

			}, System.Windows.Threading.DispatcherPriority.DataBind);

			// CurrentDispatcher here belongs to the thread that raised the event, not to the UI
			// thread.
			System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
			evtImageLoaded.Set();
		}
		//thread loop and processing
		static void ImageUpdateProcessingThread()
		{
			Thread.CurrentThread.IsBackground = true;
			Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
			ContentDirectoryClass dir = null;
			UPNPAVTOOLKITlib.IUPnPDevice internalDevice = null;
			while (true)
			{
				try
				{
					if (!evtImageUpdate.WaitOne())
					{
						break;
					}
					lock (pendingImageUpdates)
					{
						// A wake with an empty stack goes back to waiting.
						if (pendingImageUpdates.Count == 0)
						{
							continue;
						}
					}
					// Items are served newest first, because the stack is last in, first out,
					// until it is empty.
					while (true)
					{
						Action createDirectory = null;
						PlayListItemViewModel pl = null;
						TypedWeakReference<PlayListItemViewModel> weakReference;
						lock (pendingImageUpdates)
						{
							if (pendingImageUpdates.Count == 0)
							{
								break;
							}
							weakReference = pendingImageUpdates.Pop();
							if (!weakReference.IsAlive)
							{
								// A collected view model is skipped, and the next entry is popped.
								continue;
							}
							pl = weakReference.Target;
						}
						// The directory object is rebuilt on the UI thread only when this item's
						// server device differs from the last one served.
						if (internalDevice != pl._PlayListItem.DataItem.Server.InternalDevice)
						{
							Application.Current.Dispatcher.Invoke(createDirectory ?? (createDirectory = delegate()
							{
								dir = new ContentDirectoryClass();
								dir.Init(pl._PlayListItem.DataItem.Server.InternalDevice);
							}));
							internalDevice = pl._PlayListItem.DataItem.Server.InternalDevice;
						}

						// Items with no art URI are skipped.
						if (!String.IsNullOrEmpty(pl._PlayListItem.ArtUri))
						{
							LoadSingleBitmap(pl);
						}

					}
				}
				catch
				{
					// The failed item is off the stack; waking again serves the rest.
					evtImageUpdate.Set();
				}
			}
		}
		#endregion
	}


}
