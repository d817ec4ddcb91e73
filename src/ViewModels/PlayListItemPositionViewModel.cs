/*
 * Wraps a PlayListItemPosition model and exposes its Duration and Position as bindable properties,
 * plus a derived percentage, PositionView. Setting Duration or Position writes through to the
 * model, recomputes the percentage and raises change notices for both. PositionView can also be
 * set directly without touching the model. ApplyPositionChange then hands that percentage to
 * SeekPosition subscribers.
 */
using MediaController.Models;
using System;

namespace MediaController.ViewModels
{
    public class PlayListItemPositionViewModel : ViewModelBase
    {
        /// <summary>
        /// Handlers receive the current PositionView value.
        /// </summary>
        public delegate void SeekPositionEventHandler(double position);

        public event SeekPositionEventHandler SeekPosition;

        private PlayListItemPosition _PlayListItemPosition;

        /// <summary>
        /// Holds the percentage, written either by CalculatePosition or by the PositionView setter.
        /// </summary>
        private double _position;

        public TimeSpan Duration
        {
            get
            {
                return _PlayListItemPosition.Duration;
            }
            set
            {
                if (_PlayListItemPosition.Duration != value)
                {
                    _PlayListItemPosition.Duration = value;
                    // The percentage is recomputed before the notices are raised, so bindings read
                    // the new value.
                    CalculatePosition();
                    OnPropertyChanged(nameof(Duration));
                    OnPropertyChanged(nameof(PositionView));
                }
            }
        }

        public TimeSpan Position
        {
            get
            {
                return _PlayListItemPosition.Position;
            }
            set
            {
                if (_PlayListItemPosition.Position != value)
                {
                    _PlayListItemPosition.Position = value;
                    CalculatePosition();
                    OnPropertyChanged(nameof(Position));
                    OnPropertyChanged(nameof(PositionView));
                }
            }
        }

        public double PositionView
        {
            get
            {
                return _position;
            }
            set
            {
                // This setter leaves Position unchanged, and a seek happens only when
                // ApplyPositionChange is called.
                if (_position != value)
                {
                    _position = value;
                    OnPropertyChanged(nameof(PositionView));
                }
            }
        }

        public PlayListItemPositionViewModel(Models.PlayListItemPosition playListItemPosition)
        {
            _PlayListItemPosition = playListItemPosition;
        }

        public void ApplyPositionChange()
        {
            // If nothing has subscribed, the seek request is dropped.
            if (null != SeekPosition)
            {
                SeekPosition(PositionView);
            }
        }

        private void CalculatePosition()
        {
            // The result is forced to 0 only when both values equal TimeSpan.MinValue.
            if (Duration == TimeSpan.MinValue && Position == TimeSpan.MinValue)
            {
                _position = 0;
            }
            else
            {
                var duration = Duration.TotalSeconds;
                var position = Position.TotalSeconds;

                // For example, 30 s into a 120 s item gives (30 / 120) * 100 = 25.
                _position = (position / duration) * 100;
            }
        }
    }
}
