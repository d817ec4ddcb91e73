/*
 * Data holder for one media resource: pixel size, URL, protocol string, duration, bitrate and
 * which protocol-info part matched. Its ToString joins these into one line.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
namespace MediaController.Models
{
    public class Resolution
    {
        /// <summary>
        /// NONE is the first member, so a new Resolution's MatchPart starts as NONE.
        /// </summary>
        public enum ProtocolInfoSubstring
        {
            NONE,
            ONE,
            TWO,
            THREE,
            FOUR
        }
        public Size Size { get; set; }
        public Uri Url { get; set; }
        public string Protocol { get; set; }
        public TimeSpan Duration { get; set; }
        public int Bitrate { get; set; }
        public ProtocolInfoSubstring MatchPart { get; set; }

        public override string ToString()
        {
            // A null Protocol or Url prints as empty text, since concatenating null with a string
            // yields the string alone.
            var str = new StringBuilder();
            str.Append("Protocol: " + Protocol);
            str.Append(", Bitrate  : " + Bitrate);
            str.Append(", Duration : " + Duration);
            str.Append(", Url: " + Url);
            str.Append(", Size: " + Size);
            return str.ToString();
        }
    }
}
