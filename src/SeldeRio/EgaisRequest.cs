/*
 * Holds the Rvc, Uws, Employee and ExiseCode values of a request as strings. FromString fills them
 * by splitting the input into elements and assigning each one by its name.
 */
using GALVOTO.WELVAVIO.Utilities;
using System;

namespace SeldeRio
{
    public class EgaisRequest : JsonHelper
    {
        /// <summary>
        /// Every field starts as an empty string, so a value missing from the input stays empty
        /// rather than null.
        /// </summary>
        public string Rvc = "";
        public string Uws = "";
        public string Employee = "";
        public string ExiseCode = "";

        public EgaisRequest() { }
        public EgaisRequest(string req) { FromString(req); }

        public void FromString(string req)
        {
            string[] elements = GetElements(req);
            foreach (string s in elements)
            {
                // A failure on one element is logged and skipped, so the remaining elements are
                // still read.
                try
                {
                    switch (GetName(s))
                    {
                        case "rvc": Rvc = GetString(s); break;
                        case "uws": Uws = GetString(s); break;
                        // Both employee and transempl fill Employee; if both appear, the later
                        // element wins.
                        case "employee":
                        case "transempl": Employee = GetString(s); break;
                        case "excisecode": ExiseCode = GetString(s); break;
                        default: Log.Line(1, "Unknown JSON Element: {0}", s); break;
                    }
                }
                catch (Exception E)
                {
                    Log.Line(1, "JSON Exception at {0}: {1}", s, E.Message);
                }
            }
        }
    }
}
