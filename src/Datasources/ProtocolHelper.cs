/*
 * Selects which of a content item's resources (Resolution entries, each carrying a protocolInfo
 * string) match the protocol info entries parsed from the string given to the constructor.
 * GetPossibleMatches first reads a registry setting. That setting decides whether resources
 * lacking DLNA.ORG_PN are dropped and whether the loosest native pass runs. Resources without CI=1
 * then go through up to five passes of falling strictness, and the method stops at the first pass
 * that yields anything; if all of them yield nothing, it falls back to CI=1 resources with two
 * passes. Each comparison splits the strings into the four colon-separated UPnP protocolInfo
 * fields and compares chosen fields, the DLNA.ORG_PN value or, in one broadcast case, the MIME
 * type and CONTENTFORMAT of the third field. The result is sorted with one of two comparers,
 * chosen by whether the play list item is a music track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaController.Models;
using System.Drawing;

using UPNPAVTOOLKITlib;
using UPNPLib;

namespace MediaController.Datasources
{
    class ProtocolHelper
    {
        /// <summary>
        /// Entries parsed from the constructor's data; every pass reads them through the
        /// ProtocolInfos property, so a list assigned through the setter changes what later calls
        /// match against.
        /// </summary>
        private List<ProtocolInfo> _protocolInfos;
        internal List<ProtocolInfo> ProtocolInfos
        {
            get { return _protocolInfos; }
            set { _protocolInfos = value; }
        }

        /// <summary>
        /// Only read to choose the sort order; when null or not a music track, BestMatch is used.
        /// </summary>
        private MediaController.Models.PlayListItem _playListItem = null;

        public ProtocolHelper(string data, MediaController.Models.PlayListItem item)
        {
            _protocolInfos = ProtocolInfoParser.GetProtocolInfos(data);
            _playListItem = item;
        }

        /// <summary>
        /// Returns a new list, never null, possibly empty. When the setting is "0", resources
        /// without DLNA.ORG_PN are removed from the list passed in, so the caller's list shrinks
        /// too. The registry is read again on every call.
        /// </summary>
        public List<Resolution> GetPossibleMatches(List<Resolution> resolutions)
        {
            var admitNativeInfo = getAdmitNativeInfo();
            if (admitNativeInfo == "0")
            {
                RemoveIncompleteProtoInfo(resolutions);
            }

            List<Resolution> matchedList = null;
            // CI=1 resources are tried only when every native pass found nothing, so any native
            // match shadows every transcoded resource.
            matchedList = getNativeMatchedList(resolutions, admitNativeInfo);

            if (matchedList.Count == 0 )
            {
                matchedList = getTranscodeMatchedList(resolutions);
            }

            // List.Sort is unstable, so resources the comparer reports as equal may come out in
            // any order.
            if (_playListItem != null && _playListItem.IsMusicTrack)
            {
                matchedList.Sort(BestMatchMusicTrack);
            }
            else
            {
                matchedList.Sort(BestMatch);
            }
            return matchedList;
        }

        //DLNA.ORG_PNが無い場合は機種依存(再生できないコンテンツ)排除
        private void RemoveIncompleteProtoInfo(List<Resolution> resolutions)
        {
            // RemoveAt shifts the next entry into index iii, so the index steps back to examine
            // it; for [A, B, C] where A and B lack DLNA.ORG_PN, A is removed, iii returns to 0,
            // and B is checked and removed next.
            for (int iii = 0; iii < resolutions.Count; iii++)
            {
                if (!resolutions[iii].Protocol.Contains("DLNA.ORG_PN"))
                {
                    resolutions.RemoveAt(iii);
                    iii--;
                }
            }
        }

        /// <summary>
        /// Native配信用リストを作る
        /// </summary>
        private List<Resolution> getNativeMatchedList(List<Resolution> resolutions, string str_ADMIT_NATIVE_INFO)
        {
            // Only resources whose protocol lacks "CI=1" take part. Each pass adds a resource
            // once, however many entries match it, keeps the resources' original order, and
            // returns as soon as it found anything, so looser passes run only after all stricter
            // ones came up empty.
            List<Resolution> matchedList = new List<Resolution>();

            //プロトコルマッチリストを作る
            List<Resolution> recoursListForSearchMatch = resolutions.FindAll(rs => rs.Protocol.Contains("CI=1") == false);

            //1st パス IF=1:CDS送出用protocolinfo全体マッチング
            bool isMatch = false;
            foreach (var elem in recoursListForSearchMatch)
            {
                foreach (var info in ProtocolInfos)
                {
                    // Pass 1: the resource string must equal an entry's OriginalString exactly.
                    isMatch = isMatchWhole(elem.Protocol, info.OriginalString);
                    if (isMatch && !matchedList.Contains(elem))
                    {
                        matchedList.Add(elem);
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //2nd パス 上位3ヶ所一致
            foreach (var elem in recoursListForSearchMatch)
            {
                foreach (var info in ProtocolInfos)
                {
                    // Pass 2: first three fields agree, with a "*" field on either side matching
                    // anything; then a "*" fourth field on either side suffices, otherwise both
                    // DLNA.ORG_PN values must be present and equal.
                    isMatch = isMatchPreviousThreeAnd_PN(elem.Protocol, info.OriginalString);
                    if (isMatch && !matchedList.Contains(elem))
                    {
                        matchedList.Add(elem);
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //3rd パス 上位2ヶ所一致
            foreach (var elem in recoursListForSearchMatch)
            {
                foreach (var info in ProtocolInfos)
                {
                    // Pass 3: only the first field, the transport, must agree, plus equal
                    // non-empty DLNA.ORG_PN values; network and MIME type are not compared.
                    isMatch = isMatchPreviousOneAnd_PN(elem.Protocol, info.OriginalString);
                    if (isMatch && !matchedList.Contains(elem))
                    {
                        matchedList.Add(elem);
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //4th パス 上位3ヶ所一致 地デジユニーク対応
            foreach (var elem in recoursListForSearchMatch)
            {
                // Pass 4 looks only at pairs where both strings contain ARIB.OR.JP_PN=MPEG_TTS_CP;
                // the fourth field is not compared for them.
                if (elem.Protocol.Contains("ARIB.OR.JP_PN=MPEG_TTS_CP"))
                {
                    foreach (var info in ProtocolInfos)
                    {
                        if (info.OriginalString.Contains("ARIB.OR.JP_PN=MPEG_TTS_CP"))
                        {
                            isMatch = isMatchPreviousThreeForDTCP_IP(elem.Protocol, info.OriginalString);
                            if (isMatch && !matchedList.Contains(elem))
                            {
                                matchedList.Add(elem);
                            }
                        }
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //ここから先は認定モドキ
            if (str_ADMIT_NATIVE_INFO == "0")
            {
                // With the setting at "0" pass 5 is skipped; it could find nothing anyway, since
                // it only examines resources without DLNA.ORG_PN, which GetPossibleMatches has
                // already removed in that mode.
                return matchedList;
            }

            //5th パス 上位3ヶ所不一致 ただし、DLNA.ORG_PNは含まれていない
            foreach (var elem in recoursListForSearchMatch)
            {
                // Pass 5 accepts a resource without DLNA.ORG_PN when its first three fields agree
                // with an entry whose fourth field is exactly "*"; any other fourth field rejects
                // the pair.
                if (!elem.Protocol.Contains("DLNA.ORG_PN"))
                {
                    foreach (var info in ProtocolInfos)
                    {
                        //4th値は、'*'以外のパターンの場合除外
                        isMatch = isMatchPreviousThree(elem.Protocol, info.OriginalString) && get_Fourth_value(info.OriginalString).Equals("*");
                        if (isMatch && !matchedList.Contains(elem))
                        {
                            matchedList.Add(elem);
                        }
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            return matchedList;
        }

        /// <summary>
        /// Transcode配信用リストを作る
        /// </summary>
        private List<Resolution> getTranscodeMatchedList(List<Resolution> resolutions)
        {
            // Only resources containing "CI=1". The registry setting is not consulted here, and
            // there is no counterpart to native passes 2, 4 and 5.
            var matchedList = new List<Resolution>();

            //プロトコルマッチリストを作る
            var recoursListForSearchMatch = resolutions.FindAll(rs => rs.Protocol.Contains("CI=1"));

            //1st パス IF=1:CDS送出用protocolinfo全体マッチング
            bool isMatch = false;
            foreach (var elem in recoursListForSearchMatch)
            {
                foreach (var info in ProtocolInfos)
                {
                    isMatch = isMatchWhole(elem.Protocol, info.OriginalString);
                    if (isMatch && !matchedList.Contains(elem))
                    {
                        matchedList.Add(elem);
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //2st パス 上位2ヶ所 & DLNA.ORG_PN一致
            foreach (var elem in recoursListForSearchMatch)
            {
                foreach (var info in ProtocolInfos)
                {
                    // Pass 2: first field plus equal non-empty DLNA.ORG_PN values, as in native
                    // pass 3.
                    isMatch = isMatchPreviousOneAnd_PN(elem.Protocol, info.OriginalString);
                    if (isMatch && !matchedList.Contains(elem))
                    {
                        matchedList.Add(elem);
                    }
                }
            }
            if (matchedList.Count != 0)
            {
                return matchedList;
            }

            //3rd パスは作らない！ MCEを無視
            return matchedList;
        }

        ///レジストリから機種依存設定を取得する関数
        private static string getAdmitNativeInfo()
        {
            string admitNativeInfo;

            // The plain path is tried first, then the Wow6432Node path, both under LocalMachine. A
            // missing key or value makes OpenSubKey or GetValue return null and the next call
            // throw, which moves on to the next path; when both fail the result is "1". Callers
            // test only for "0", so any other value acts like "1": nothing is removed and pass 5
            // runs.
            var rk = Microsoft.Win32.Registry.LocalMachine;
            var myKeyName32 = @"SOFTWARE\SOLVIMEX CORPORATION\SOLVIMEX Media Controller";
            var myKeyName64 = @"SOFTWARE\Wow6432Node\SOLVIMEX CORPORATION\SOLVIMEX Media Controller";
            string myVal = @"ADMIT_NATIVE_INFO";

            try
            {
                using (var myKey = rk.OpenSubKey(myKeyName32))
                {
                    admitNativeInfo = myKey.GetValue(myVal).ToString();
                }
            }
            catch
            {
                try
                {
                    using (var myKey = rk.OpenSubKey(myKeyName64))
                    {
                        admitNativeInfo = myKey.GetValue(myVal).ToString();
                    }
                }
                catch
                {
                    admitNativeInfo = "1";
                }
            }
            return admitNativeInfo;
        }

        // resourceLine:ResourceLineに記載されたProtocol
        // protocolLine:InstanceTable    に記載されたProtocol
        private bool isMatchWhole(string protocolLine, string resourceLine )
        {
            // In every call here protocolLine receives the resource's Protocol and resourceLine an
            // entry's OriginalString, whatever the comment above says. The comparison is ordinal
            // and case-sensitive.
            return protocolLine == resourceLine;
        }
        private bool isMatchPreviousOneAnd_PN(string protocolLine, string resourceLine)
        {
            var val = isMatchPreviousOne(protocolLine, resourceLine);
            if ( ! val )
            {
                return false;
            }

            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');

            // isMatchPreviousOne has already required exactly four fields on both sides, so index
            // 3 is in range.
            var fourthStringForProtocol = splitArrayForProtocol[3];
            var fourthStringForMatch = splitArrayForMatch[3];


            var str1 = get_PN_value ( protocolLine );
            var str2 = get_PN_value ( resourceLine );

            //どちらかが未設定（空文字列）、もしくはnullはマッチしない
            if ( str1 == "" || str2 == "" )
            {
                // An empty PN value means the key is missing from the fourth field, so two strings
                // that both lack it never match here.
                return false;
            }


            if (str1 == str2)
            {
                return true;
            }
            return false;
        }

        private bool isMatchPreviousThreeAnd_PN(string protocolLine, string resourceLine)
        {
            // Example: resource "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3" against entry
            // "http-get:*:audio/mpeg:*" passes the three-field test, and the entry's "*" fourth
            // field then accepts it without comparing PN values.
            var isMatchThree = isMatchPreviousThree(protocolLine, resourceLine);
            if (!isMatchThree)
            {
                return false;
            }
            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');
            var fourthStringForProtocol = splitArrayForProtocol[3];
            var fourthStringForMatch = splitArrayForMatch[3];

            //逆マッチングをとる場合には、fourthはチェック対象外とする(TVTS-5996対応)
            if(fourthStringForProtocol == "*" || fourthStringForMatch == "*"){
                return true;
            }

            var str1 = get_PN_value(protocolLine);
            var str2 = get_PN_value(resourceLine);

            //どちらかが未設定（空文字列）、もしくはnullはマッチしない
            if (str1 == "" || str2 == "")
            {
                return false;
            }

            if (str1 == str2)
            {
                return true;
            }
            return false;
        }

        private bool isMatchPreviousOne(string protocolLine, string resourceLine)
        {
            if (!protocolLine.Contains(":") || !resourceLine.Contains(":"))
            {
                return false;
            }

            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');

            // A fourth field that itself contains a colon splits into more than four parts and is
            // rejected here.
            if (splitArrayForProtocol.Length != 4 || splitArrayForMatch.Length != 4)
            {
                return false;
            }

            // 1stパートが*の場合は対象外とする
            if ( splitArrayForProtocol[0] == "*" || splitArrayForMatch[0] == "*" )
            {
                // A "*" first field on either side accepts any transport.
                return true;
            }

            if (splitArrayForProtocol[0] != splitArrayForMatch[0])
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same field test as isMatchPreviousThree, over the first two fields only.
        /// </summary>
        private bool isMatchPreviousTwo( string protocolLine, string resourceLine)
        {
            if(!protocolLine.Contains(":") || !resourceLine.Contains(":"))
            {
                return false;
            }

            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');

            if(splitArrayForProtocol.Length != 4 || splitArrayForMatch.Length != 4)
            {
                return false;
            }
            
            //リストを崩して、とりあえずマッチングとる
            for (int i = 0; i < 2; i++)
            {
                if (splitArrayForProtocol[i] != "*" && splitArrayForMatch[i] != "*" && splitArrayForProtocol[i] != splitArrayForMatch[i])
                {
                    return false;
                }
            }
            return true;
        }

        private bool isMatchPreviousThree(string protocolLine, string resourceLine)
        {
            if (!protocolLine.Contains(":") || !resourceLine.Contains(":"))
            {
                return false;
            }

            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');

            if (splitArrayForProtocol.Length != 4 || splitArrayForMatch.Length != 4)
            {
                return false;
            }

            //リストを崩して、とりあえずマッチングとる
            for (int i = 0; i < 3; i++)
            {
                if (splitArrayForProtocol[i] != "*" && splitArrayForMatch[i] != "*" && splitArrayForProtocol[i] != splitArrayForMatch[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// After the first two fields, the third field on both sides must carry the same MIME type
        /// and CONTENTFORMAT; its other parameters and the whole fourth field do not affect the
        /// result.
        /// </summary>
        private bool isMatchPreviousThreeForDTCP_IP(string protocolLine, string resourceLine)
        {
            if (!protocolLine.Contains(":") || !resourceLine.Contains(":"))
            {
                return false;
            }

            var splitArrayForProtocol = protocolLine.Split(':');
            var splitArrayForMatch = resourceLine.Split(':');

            if (splitArrayForProtocol.Length != 4 || splitArrayForMatch.Length != 4)
            {
                return false;
            }

            //リストを崩して、とりあえずマッチングとる
            for (int i = 0; i < 2; i++)
            {
                if (splitArrayForProtocol[i] != "*" && splitArrayForMatch[i] != "*" && splitArrayForProtocol[i] != splitArrayForMatch[i])
                {
                    return false;
                }
            }

            //3rd partsからMimeTypeとContent Formatを取り出す
            var protocolMimeType_   = (String)null;
            var protocolContentFormat_ = (String)null;

            var matchMimeType_        = (String)null;
            var matchContentFormat_  = (String)null;

            // Both parses run before either result is checked; a failed parse leaves its values
            // null, but the method returns before using them.
            var ret1 = getInfoFromThirdPartForDTCP(splitArrayForProtocol[2], ref protocolMimeType_ , ref protocolContentFormat_ );
            var ret2 = getInfoFromThirdPartForDTCP(splitArrayForMatch[2]   , ref matchMimeType_       , ref matchContentFormat_ );

            //getInfoFromThirdPart失敗はマッチしない
            if (!ret1 || !ret2)
            {
                return false;
            }

            //MimeTypeとContent Formatが一致しない場合には、マッチング失敗とする
            if (! protocolMimeType_.Equals(matchMimeType_) || !protocolContentFormat_.Equals(matchContentFormat_))
            {
                return false;
            }

            return true;
        }

        //protocolLine :  protocolinfo
        //resourceLine :  resourceline
        private bool isMatch_PN_Part (string protocolLine, string resourceLine)
        {
            // The same PN comparison that ends isMatchPreviousOneAnd_PN and
            // isMatchPreviousThreeAnd_PN, with no field checks.
            var str1 = get_PN_value(protocolLine);
            var str2 = get_PN_value(resourceLine);
            //どちらかが未設定（空文字列）、もしくはnullはマッチしない
            if (str1 == "" || str2 == "")
            {
                return false;
            }

            if (str1 == str2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 指定した文字列の 4th値 を返す
        /// </summary>
        private string get_Fourth_value(string s)
        { 
            string[] str = null;
            try
            {
                // A null s makes Split throw, which yields an empty string.
                str = s.Split(':');
            }
            catch
            {
                return "";
            }

            // Fewer than four fields yields an empty string; with more, only the piece between the
            // third and fourth colon is returned.
            if ( str.Length < 4 )
            {
                return "";
            }
            // For "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC;DLNA.ORG_OP=01" the result is
            // "DLNA.ORG_PN=MPEG_PS_NTSC;DLNA.ORG_OP=01".
            string str4 = str[3];

            return str4;
        }


        /// <summary>
        /// 指定した文字列の DLNA.PN 値を返す
        /// </summary>
        private string get_PN_value(string s)
        {
            // The substring test covers the whole string, but the value is read only from the
            // fourth field, so the key appearing elsewhere still yields an empty result.
            if (!s.Contains("DLNA.ORG_PN"))
            {
                return "";
            }

            string str4 = get_Fourth_value(s);

            string[] stp4 = null;
            try
            {
                stp4 = str4.Split(';');
            }
            catch
            {
                stp4 = new string[1];
                stp4[0] = str4;
            }

            //4th partをDictionary化
            Dictionary<string, string> st4_dict = new Dictionary<string, string>();
            foreach (var info in stp4)
            {
                var splitArray = info.Split('=');
                // Only pieces that split into exactly two parts are kept, so a value containing
                // '=' is dropped; a key occurring twice makes Dictionary.Add throw, and nothing in
                // this method catches it.
                if (splitArray.Length == 2)
                {
                    st4_dict.Add(splitArray[0], splitArray[1]);
                }
            }

            string pnValue = "";
            try
            {
                // For the example above this yields "MPEG_PS_NTSC"; a missing key throws
                // KeyNotFoundException, which becomes an empty string.
                pnValue = st4_dict["DLNA.ORG_PN"];
            }
            catch
            {
                pnValue = "";
            }
            return pnValue;
        }

        /// <summary>
        /// 指定した文字列から、MimeTypeとContent Format を取り出す
        /// </summary>
        private bool getInfoFromThirdPartForDTCP(string thirdPart, ref string mimeType, ref string contentFormat)
        {
            string[] str = null;
            if(!thirdPart.Contains(";"))
            {
                // Without ';' there is no CONTENTFORMAT parameter to read.
                return false;
            }

            str = thirdPart.Split(';');

            //3rd partをDictionary化
            Dictionary<string, string> thirdPart_dict = new Dictionary<string,string>();
            foreach (var info in str)
            {
                if (info.Contains("="))
                {
                    var splitArray = info.Split('=');
                    if (splitArray.Length == 2)
                    {
                        thirdPart_dict.Add(splitArray[0], splitArray[1]);
                    }
                }
            }

            try
            {
                // The lookup is exact and case-sensitive; a missing CONTENTFORMAT returns false
                // before either ref value is written.
                contentFormat = thirdPart_dict["CONTENTFORMAT"];
            }
            catch
            {
                return false;
            }
            // The MIME type is everything before the first ';';
            // "application/x-dtcp1;CONTENTFORMAT=video/mpeg" gives mimeType "application/x-dtcp1"
            // and contentFormat "video/mpeg".
            mimeType = str[0];

            return true;
        }
        /// <summary>
        /// A negative result puts a first. http resources precede rtsp ones regardless of size;
        /// other prefixes skip that rule and are ordered by size alone.
        /// </summary>
        private int BestMatch(Resolution a, Resolution b)
        {

            if ((a.Protocol.StartsWith("rtsp"))
                && (b.Protocol.StartsWith("http")))
            {
                return 1;
            }
            else if ((a.Protocol.StartsWith("http"))
                && (b.Protocol.StartsWith("rtsp")))
            {
                return -1;
            }
            if (a.Size == b.Size)
            {
                return 0;
            }

            // The ratio is truncated to one decimal. 1920x1080 and 1280x720 both give 1.7, so the
            // larger area wins. 720x480 gives 1.5 and sorts after both. The division is in double,
            // so a zero height gives Infinity or NaN instead of throwing. NaN comes only from a
            // resource with no size (0x0), which sorts after every sized one.
            var aRatio = Math.Truncate((double)a.Size.Width / a.Size.Height * 10) / 10;
            var bRatio = Math.Truncate((double)b.Size.Width / b.Size.Height * 10) / 10;
            if (double.IsNaN(aRatio))
            {
                aRatio = -1;
            }
            if (double.IsNaN(bRatio))
            {
                bRatio = -1;
            }
            if (aRatio == bRatio)
            {
                // Equal truncated ratios put the larger area first, so 1920x1080 precedes
                // 1280x720.
                if (a.Size.Height * a.Size.Width >= b.Size.Height * b.Size.Width)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else if (aRatio < bRatio)
            {
                // Higher ratio first: 1280x720 (1.7) precedes 640x480 (1.3), and a positive width
                // over zero height gives Infinity, which sorts ahead of every finite ratio.
                return 1;
            }
            else
            {
                return -1;
            }

        }
        /// <summary>
        /// A resource whose protocol contains audio/L16 sorts after one without it; otherwise
        /// higher bitrate first, so 320000 precedes 128000, and equal bitrates tie.
        /// </summary>
        private int BestMatchMusicTrack(Resolution a, Resolution b)
        {
            if (a.Protocol.Contains("audio/L16") && b.Protocol.Contains("audio/L16") == false)
            {
                return 1;
            }

            if (a.Protocol.Contains("audio/L16") == false && b.Protocol.Contains("audio/L16"))
            {
                return -1;
            }

            if (a.Bitrate == b.Bitrate)
            {
                return 0;
            }

            if (a.Bitrate < b.Bitrate)
            {
                return 1;
            }

            return -1;
        }
    }
}
