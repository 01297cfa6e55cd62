/*
 * Overrides the list factory so the base builds an interlock list, then forwards Current and
 * setMode to that list.
 */
using SOLNOTEC.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }
        /// <summary>
        /// Logs the device name, item and count, then builds the list with the owner and the
        /// extension's cover type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {

            onConsole?.Invoke(string.Format(SDK.mj.Text.csMainButtonList, getDevice().Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock((this as ICPLLCType).getOwner(), getExtension().coverType, 100, item, number);

        }
        /// <summary>
        /// Empty string when _list is another type or its Current is null.
        /// </summary>
        public string Current { get=> (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;  }
        public void setMode(string mode)
        {
            // Logs even when _list is not an interlock list; the mode is then dropped.
            onConsole?.Invoke(SDK.mj.Text.csSetMode_ + getDevice().Name + SDK.mj.Text.csTo_mode_ + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
    
}
