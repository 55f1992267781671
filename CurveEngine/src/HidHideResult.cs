/*
 * Plain result record for the hiding calls: an ok flag with error text, status flags, and app and
 * device lists.
 */
using System.Collections.Generic;

namespace CurveEngine
{
    class HidHideResult
    {
        public bool Ok;
        public string Error;
        public bool Exclusive;
        public bool NotRunning;
        public bool Active;
        public bool Inverse;
        public List<string> Apps = new List<string>();
        public List<string> Devices = new List<string>();
    }
}
