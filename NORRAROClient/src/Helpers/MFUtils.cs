/*
 * Asks Media Foundation for the video encoders that output H.264 and collects their friendly
 * names, logging them at debug level.
 */
using System.Collections.Generic;
using MediaFoundation;
using MediaFoundation.Misc;

namespace NORRAROClient.Helpers
{
	internal static class MFUtils
	{
		/// <summary>
		/// Friendly names of the Media Foundation H.264 encoders of this machine, hardware ones only
		/// when asked.
		/// </summary>
		public static List<string> GetAvailableH264MFTs(bool hardwareOnly)
		{
			MFT_EnumFlag flags = MFT_EnumFlag.SyncMFT | MFT_EnumFlag.AsyncMFT | MFT_EnumFlag.Hardware | MFT_EnumFlag.SortAndFilter;
			if (hardwareOnly)
			{
				// Hardware-only drops the Sync and Async flags, leaving only hardware encoders in
				// the enumeration.
				flags = MFT_EnumFlag.Hardware | MFT_EnumFlag.SortAndFilter;
			}
			MFTRegisterTypeInfo outputType = new MFTRegisterTypeInfo
			{
				guidMajorType = MFMediaType.Video,
				guidSubtype = MFMediaType.H264
			};
			IMFActivate[] activates;
			int count;
			// A failing HRESULT throws here, so the caller gets an exception rather than an empty
			// list.
			MFError.ThrowExceptionForHR(MFExtern.MFTEnumEx(MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER, flags, null, outputType, out activates, out count));

			List<string> names = new List<string>();
			for (int i = 0; i < count; i++)
			{
				string name;
				int length;
				// An encoder whose friendly name can't be read is skipped, so the list can be
				// shorter than count.
				if (activates[i].GetAllocatedString(MFAttributesClsid.MFT_FRIENDLY_NAME_Attribute, out name, out length) == HResult.S_OK)
				{
					names.Add(name);
				}
			}
			Logger.Debug("H264 encoders found: " + string.Join(", ", names));
			return names;
		}
	}
}
