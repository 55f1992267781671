using System.Collections.Generic;

namespace CurveEngine
{
    // State of the runner loop.
    internal class LoopState
    {
        public bool Running;
        public bool Hiding;
        public string HideError;
        public string Source;
        public string Target;
        public bool   PadSeen;
        public string SlotFix;
        public bool   Bypass;
        public List<string> HiddenDevices = new List<string>();
        /// <summary>
        /// -1 means no slot has been found. The XInput scan only yields slots 0 to 3.
        /// </summary>
        public int RealSlot = -1;
        public int VisibleCount = -1; // how many pads the games can see; -1 = never checked
        public List<int> VisibleSlots = new List<int>();
    }
}
