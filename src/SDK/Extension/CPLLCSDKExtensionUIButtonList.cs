/*
 * The UI side of an SDK button list: the extension that carries the cover type, and a list of
 * number buttons named after item, numbered from first, for an owner.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtension
    {
        public SOLNOTECCoverCat coverType;
    }

    public class CPLLCSDKExtensionUIButtonList
    {
        protected ICPLLCOwner _owner;
        protected SOLNOTECCoverCat _coverType;
        protected int _first;
        protected string _item;
        protected int _number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int first, string item, int number)
        {
            _owner = owner;
            _coverType = coverType;
            _first = first;
            _item = item;
            _number = number;
        }
    }
}
