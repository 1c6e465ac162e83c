using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.StitchManager
{
    public class StitchParameters
    {
        private Dictionary<string, string> stitchParameters;

        public StitchParameters()
        {
            stitchParameters = new Dictionary<string, string>();
        }

        private string GetParam(string key)
        {
            string param;
            if (stitchParameters.TryGetValue(key, out param))
                return param;
            return null;
        }

        public Dictionary<string, string> Parameters
        {
            get { return stitchParameters; }
        }

        /// <summary>
        /// Builds " -key" per entry, adding " \"value\"" when the value is non-null, with inner
        /// quotes escaped as \" and the backslashes before a quote or at the end doubled. Order
        /// follows dictionary enumeration.
        /// </summary>
        public string CmdArguments
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> keyPair in stitchParameters)
                {
                    sb.Append(" -" + keyPair.Key);
                    if (keyPair.Value != null)
                        sb.Append(" \"" + Regex.Replace(Regex.Replace(keyPair.Value, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"");
                }
                return sb.ToString();
            }
        }
    }
}
