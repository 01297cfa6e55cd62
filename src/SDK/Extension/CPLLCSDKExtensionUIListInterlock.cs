/*
 * An interlocked button list: one mode is current at a time, and setting a mode replaces the one
 * before it.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string _current;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int first, string item, int number) : base(owner, coverType, first, item, number)
        {
        }

        public string Current { get { return _current; } }

        public void setMode(string mode)
        {
            _current = mode;
        }
    }
}
