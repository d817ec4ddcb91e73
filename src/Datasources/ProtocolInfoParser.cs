/*
 * Splits comma-separated protocol info text into one ProtocolInfo per piece, in order; an empty
 * string still yields one entry.
 */
using System;
using System.Collections.Generic;

namespace MediaController.Datasources
{
  class ProtocolInfoParser
  {
    #region Methods (1) 

    // Public Methods (1) 

    public static List<ProtocolInfo> GetProtocolInfos(String data)
    {
      var answers = new List<ProtocolInfo>();
      foreach (var line in data.Split(','))
        answers.Add(new ProtocolInfo(line));

      return answers;
    }

    #endregion Methods
  }
}
