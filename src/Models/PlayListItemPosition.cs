/*
 * Holds a play list item's total duration and current playback position as two separately settable
 * TimeSpan values given at construction.
 */
using System;

namespace MediaController.Models
{
    public class PlayListItemPosition
    {
		private TimeSpan _Duration;
		private TimeSpan _Position;

		public TimeSpan Duration
		{
			get
			{
				return _Duration;
			}
			set
			{
				_Duration = value;
			}
		}
        public TimeSpan Position
        {
            get 
			{
				return _Position;
			}
			set
			{
				_Position = value;
			}
        }

		public PlayListItemPosition(TimeSpan duration, TimeSpan position)
		{
			_Duration = duration;
			_Position = position;
		}
    }
}
