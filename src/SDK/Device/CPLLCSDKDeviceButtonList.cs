/*
 * Joins a list-buttons device to a UI button list. The constructor builds the list through the
 * newList factory, which derived lists override to build their own kind of list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : ICPLLCType
    {
        public Action<string> onConsole;

        protected CPLLCSDKExtensionUIButtonList _list;
        private ICPLLCOwner _owner;
        private SOLNOTECListButtonsDevice _device;
        private CPLLCSDKExtension _extension = new CPLLCSDKExtension();

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        ICPLLCOwner ICPLLCType.getOwner()
        {
            return _owner;
        }

        public SOLNOTECListButtonsDevice getDevice()
        {
            return _device;
        }

        public CPLLCSDKExtension getExtension()
        {
            return _extension;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(_owner, _extension.coverType, 100, item, number);
        }
    }
}
