/*
 * Wraps a library container as one play-list entry. Its identity and media-kind properties are
 * passed straight through, and the entry adds a list position, a per-entry GUID and a playback
 * position.
 */
using System;

namespace MediaController.Models
{
    public class PlayListItem
    {
        private LibraryContainer _LibraryContainer;

        /// <summary>
        /// Exposes the wrapped container itself, for callers that need more than the pass-through
        /// properties.
        /// </summary>
        public LibraryContainer DataItem
        {
            get
            {
                return _LibraryContainer;
            }
        }

        /// <summary>
        /// A fresh GUID is made on each constructor call, so the same container added twice gives
        /// two distinguishable entries.
        /// </summary>
        public string GUID
        {
            get;
            set;
        }

        public int ListIndex
        {
            get;
            set;
        }

        public string ID
        {
            get
            {
                return _LibraryContainer.ID;
            }
        }

        public string Name
        {
            get
            {
                return _LibraryContainer.Name;
            }
        }

        public string ArtUri
        {
            get
            {
                return _LibraryContainer.ArtUri;
            }
        }

        public string Detail
        {
            get
            {
                return _LibraryContainer.Detail;
            }
        }

        public string Artist
        {
            get
            {
                return _LibraryContainer.Artist;
            }
        }

        public bool IsMusicAlbum
        {
            get
            {
                return _LibraryContainer.IsMusicAlbum;
            }
        }

        public bool IsMusicPlayList
        {
            get
            {
                return _LibraryContainer.IsMusicPlayList;
            }
        }

        public bool IsMusicTrack
        {
            get
            {
                return _LibraryContainer.IsMusicTrack;
            }
        }

        public bool IsPictureTrack
        {
            get
            {
                return _LibraryContainer.IsPictureTrack;
            }
        }

        public PlayListItemPosition CurrentPosition
        {
            get
            {
                return _currentPosition;
            }
            set
            {
                _currentPosition = value;
            }
        }

        /// <summary>
        /// Both times start at TimeSpan.MinValue until a position is assigned.
        /// </summary>
        private PlayListItemPosition _currentPosition = new PlayListItemPosition(TimeSpan.MinValue, TimeSpan.MinValue);

        /// <summary>
        /// A null container is accepted here, but ID, Name and the other pass-through properties
        /// then throw NullReferenceException when read.
        /// </summary>
        public PlayListItem(LibraryContainer libraryContainer, int listIndex)
        {
            _LibraryContainer = libraryContainer;
            ListIndex = listIndex;
            GUID = Guid.NewGuid().ToString();
        }
    }
}
