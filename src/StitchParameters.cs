using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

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
        /// quotes escaped as \". Order follows dictionary enumeration.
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
                        sb.Append(" \"" + keyPair.Value.Replace("\"", "\\\"") + "\"");
                }
                return sb.ToString();
            }
        }
    }
}
